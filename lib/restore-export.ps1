# Step ②: restores a 速达 backup into a new database <backup base name>_MIG (or opens a restored database),
# exports the tables below to suda-raw.json and reports by the line protocol of ../shared/DESIGN.md.
param(
    [string]$OutDir,
    [string]$SqlInstance,
    [string]$User,
    [string]$Password,
    [string]$CompanyName = '',
    [string]$BakFile = '',
    [string]$DbName = ''
)
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false
$ErrorActionPreference = 'Stop'

# The 速达 tables exported, with their columns.
$Tables = [ordered]@{
    GOODS      = 'GOODSID, NAME, UNIT, PRICE'
    CLIENT     = 'CLIENTID, NAME, ARAMOUNT, APAMOUNT'
    BILL       = 'BILLID, BILLTYPE, BILLDATE, CLIENTID, TOTAL'
    BILLDETAIL = 'BILLID, GOODSID, AMOUNT, PRICE'
    STOCK      = 'GOODSID, AMOUNT'
}

# Runs one query through sqlcmd; values go in as scripting variables ("name=value"), used as $(name).
function Invoke-Sql([string]$Query, [string]$Database, [string[]]$Variables) {
    $sqlArgs = @('-S', $SqlInstance, '-U', $User, '-P', $Password)
    if ($Database) { $sqlArgs += @('-d', $Database) }
    $sqlArgs += @('-b', '-W', '-h', '-1', '-s', '|', '-f', '65001')
    if ($Variables) { $sqlArgs += '-v'; $sqlArgs += $Variables }
    $out = & sqlcmd $sqlArgs -Q ('SET NOCOUNT ON; ' + $Query) 2>&1
    if ($LASTEXITCODE -ne 0) { throw (($out | ForEach-Object { "$_" }) -join ' ') }
    $out | ForEach-Object { "$_" } | Where-Object { $_ -ne '' }
}

try {
    if ($BakFile) {
        $db = [System.IO.Path]::GetFileNameWithoutExtension($BakFile) + '_MIG'
        'STEP|② 正在还原备份到临时库 ' + $db + '…'
        $files = @(Invoke-Sql 'RESTORE FILELISTONLY FROM DISK = N''$(bak)''' '' @('bak=' + $BakFile))
        $dataPath = @(Invoke-Sql 'SELECT SERVERPROPERTY(''InstanceDefaultDataPath'')' '' $null)[0]
        $vars = @(('db=' + $db), ('bak=' + $BakFile))
        $query = 'RESTORE DATABASE [$(db)] FROM DISK = N''$(bak)'' WITH REPLACE'
        for ($i = 0; $i -lt $files.Count; $i++) {
            $cols = $files[$i].Split('|')
            $ext = '.mdf'
            if ($cols[2] -eq 'L') { $ext = '.ldf' }
            $vars += @(('logical' + $i + '=' + $cols[0]), ('physical' + $i + '=' + (Join-Path $dataPath ($db + '_' + $i + $ext))))
            $query += ', MOVE N''$(logical' + $i + ')'' TO N''$(physical' + $i + ')'''
        }
        Invoke-Sql $query '' $vars | Out-Null
        'LOG|已还原为 ' + $db
    } else {
        $db = $DbName
        'LOG|使用已还原的数据库 ' + $db
    }

    'STEP|② 正在取数…'
    $export = [ordered]@{}
    foreach ($table in $Tables.Keys) {
        $columns = $Tables[$table].Split(',') | ForEach-Object { $_.Trim() }
        $rows = New-Object System.Collections.Generic.List[object]
        foreach ($line in (Invoke-Sql ('SELECT ' + $Tables[$table] + ' FROM ' + $table) $db $null)) {
            $values = $line.Split('|')
            $row = [ordered]@{}
            for ($c = 0; $c -lt $columns.Count; $c++) {
                $row[$columns[$c]] = $values[$c]
                if ($values[$c] -eq 'NULL') { $row[$columns[$c]] = $null }
            }
            $rows.Add($row)
        }
        $export[$table] = $rows
        'TABLE|' + $db + '|' + $table + '|' + $rows.Count
    }
    $json = ConvertTo-Json -InputObject ([ordered]@{ db = $db; company = $CompanyName; tables = $export }) -Depth 5 -Compress
    [System.IO.File]::WriteAllText((Join-Path $OutDir 'suda-raw.json'), $json, (New-Object System.Text.UTF8Encoding $false))
    'LOG|已导出 suda-raw.json'
    '__RESULT__' + (ConvertTo-Json -InputObject ([ordered]@{ ok = $true; db = $db }) -Compress)
} catch {
    'LOG|' + $_.Exception.Message
    exit 1
}
