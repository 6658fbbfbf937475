'use strict';
const test = require('node:test');
const assert = require('node:assert');
const fs = require('fs');
const os = require('os');
const path = require('path');
const { spawnSync } = require('child_process');

const migrate = (...args) => spawnSync(process.execPath, [path.join(__dirname, 'migrate.js'), ...args], { encoding: 'utf8' });

test('converts the 速达 tables and prints the lines MainForm reads', () => {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'sd-migrate-'));
  const input = path.join(dir, 'suda-raw.json');
  fs.writeFileSync(input, JSON.stringify({
    db: 'SD_TEST', company: '', tables: {
      GOODS: [{ GOODSID: 'G1', NAME: '螺丝', UNIT: '盒', PRICE: '2.50' }, { GOODSID: 'G2', NAME: '合页', UNIT: '个', PRICE: null }],
      CLIENT: [{ CLIENTID: 'C1', NAME: '甲', ARAMOUNT: '0.005', APAMOUNT: '-20' }, { CLIENTID: 'C2', NAME: '乙', ARAMOUNT: '10.004', APAMOUNT: null }],
      BILL: [{ BILLID: 'B1', BILLTYPE: '销售单', BILLDATE: '2026-01-02', CLIENTID: 'C1', TOTAL: '25' }],
      BILLDETAIL: [{ BILLID: 'B1', GOODSID: 'G1', AMOUNT: '10', PRICE: '2.5' }, { BILLID: 'B9', GOODSID: 'G2', AMOUNT: '1', PRICE: '1' }],
      STOCK: [{ GOODSID: 'G1', AMOUNT: '4' }, { GOODSID: 'G1', AMOUNT: '6.5' }, { GOODSID: 'GX', AMOUNT: '3' }],
    },
  }));
  const run = migrate('--in', input, '--out', dir, '--company', '测试公司');
  assert.strictEqual(run.status, 0, run.stderr);
  const set = JSON.parse(fs.readFileSync(path.join(dir, 'account-set.json'), 'utf8'));
  assert.strictEqual(set.company, '测试公司');
  assert.deepStrictEqual(set.partners.map((p) => [p.receivable, p.payable]), [[0.01, -20], [10, 0]]);
  assert.deepStrictEqual(set.bills[0].lines, [{ goods: 'G1', qty: 10, price: 2.5 }]);
  assert.deepStrictEqual(set.stock, [{ goods: 'G1', qty: 10.5 }]);
  // The same patterns as MainForm's regular expressions.
  assert.match(run.stdout, /商品\s+2\s*\/\s*往来\s+2\s*\/\s*单据\s+1\s*\/\s*库存不一致\s+1/);
  assert.match(run.stdout, /应收\s+速达\s+10\.01\s*→\s*速录\s+10\.01[；;]\s*应付\s+速达\s+-20\.00\s*→\s*速录\s+-20\.00/);
});

test('a missing input file is a message and exit 1', () => {
  const run = migrate('--in', path.join(os.tmpdir(), 'no-such-suda-raw.json'), '--out', os.tmpdir(), '--company', 'x');
  assert.strictEqual(run.status, 1);
  assert.match(run.stderr, /no-such-suda-raw\.json/);
});
