#!/usr/bin/env node
// Step ③: turns the 速达 tables that restore-export.ps1 wrote (suda-raw.json) into a 速录 account set
// (account-set.json) and prints the counts and balance checks that MainForm shows.
// Usage: node migrate.js --in suda-raw.json --out <folder> --company <name>
'use strict';
const fs = require('fs');
const path = require('path');

function option(name) {
  const i = process.argv.indexOf('--' + name);
  return i >= 0 ? process.argv[i + 1] : undefined;
}

function number(value) {
  return Number(value) || 0;
}

// 速录 keeps money in cents, rounded half away from zero on the decimal value (1.005 → 1.01).
function toCents(value) {
  const n = number(value);
  return Math.sign(n) * Math.round(Number(Math.abs(n).toFixed(8) + 'e2')) / 100;
}

function sum(values) {
  return values.reduce((total, v) => total + v, 0);
}

function migrate(raw, company) {
  const t = raw.tables || {};
  const rows = (name) => t[name] || [];
  const goods = rows('GOODS').map((g) => ({ code: g.GOODSID, name: g.NAME, unit: g.UNIT, price: number(g.PRICE) }));
  const partners = rows('CLIENT').map((c) => ({
    code: c.CLIENTID, name: c.NAME, receivable: toCents(c.ARAMOUNT), payable: toCents(c.APAMOUNT),
  }));
  // Detail lines are grouped by bill once, not searched again for every bill.
  const linesByBill = new Map();
  for (const d of rows('BILLDETAIL')) {
    if (!linesByBill.has(d.BILLID)) linesByBill.set(d.BILLID, []);
    linesByBill.get(d.BILLID).push({ goods: d.GOODSID, qty: number(d.AMOUNT), price: number(d.PRICE) });
  }
  const bills = rows('BILL').map((b) => ({
    no: b.BILLID, type: b.BILLTYPE, date: b.BILLDATE, partner: b.CLIENTID, total: number(b.TOTAL),
    lines: linesByBill.get(b.BILLID) || [],
  }));
  // Stock is summed per goods; a row whose goods is not among GOODS cannot be carried over.
  const known = new Set(goods.map((g) => g.code));
  const stockByGoods = new Map();
  let stockMismatch = 0;
  for (const s of rows('STOCK')) {
    if (!known.has(s.GOODSID)) { stockMismatch++; continue; }
    stockByGoods.set(s.GOODSID, (stockByGoods.get(s.GOODSID) || 0) + number(s.AMOUNT));
  }
  const stock = [...stockByGoods].map(([code, qty]) => ({ goods: code, qty }));
  const checks = {
    stockMismatch,
    receivable: [sum(rows('CLIENT').map((c) => number(c.ARAMOUNT))), sum(partners.map((p) => p.receivable))],
    payable: [sum(rows('CLIENT').map((c) => number(c.APAMOUNT))), sum(partners.map((p) => p.payable))],
  };
  return { accountSet: { company, source: raw.db, goods, partners, bills, stock }, checks };
}

function main() {
  const input = option('in');
  const out = option('out') || '.';
  let raw;
  try {
    raw = JSON.parse(fs.readFileSync(input, 'utf8'));
  } catch (e) {
    console.error('无法读取速达数据 ' + input + '：' + e.message);
    process.exit(1);
  }
  const { accountSet, checks } = migrate(raw, option('company'));
  fs.mkdirSync(out, { recursive: true });
  const file = path.resolve(out, 'account-set.json');
  fs.writeFileSync(file, JSON.stringify(accountSet, null, 2));
  const money = (v) => v.toFixed(2);
  console.log('速录账套已生成：' + file);
  console.log(`商品 ${accountSet.goods.length} / 往来 ${accountSet.partners.length} / 单据 ${accountSet.bills.length} / 库存不一致 ${checks.stockMismatch}`);
  console.log(`应收 速达 ${money(checks.receivable[0])} → 速录 ${money(checks.receivable[1])}；应付 速达 ${money(checks.payable[0])} → 速录 ${money(checks.payable[1])}`);
}

main();
