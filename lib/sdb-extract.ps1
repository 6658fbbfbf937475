# Step ①: a .SDB is a SuperData header followed by a standard SQL Server backup, which starts at its first
# TAPE block. Copies from there to the end into <OutDir>/<sdb base name>.bak and reports by the line protocol.
param([string]$SdbFile, [string]$OutDir)
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false
$ErrorActionPreference = 'Stop'
try {
    $bak = Join-Path $OutDir ([System.IO.Path]::GetFileNameWithoutExtension($SdbFile) + '.bak')
    'LOG|读取 ' + $SdbFile
    $in = [System.IO.File]::OpenRead($SdbFile)
    try {
        # Searched chunk by chunk as Latin-1 text (one char per byte); the last 3 bytes are carried over
        # so that a TAPE split between two chunks is found too.
        $latin1 = [System.Text.Encoding]::GetEncoding(28591)
        $buffer = New-Object byte[] 1048576
        $start = -1
        $offset = 0
        $carry = ''
        while ($start -lt 0) {
            $read = $in.Read($buffer, 0, $buffer.Length)
            if ($read -le 0) { break }
            $text = $carry + $latin1.GetString($buffer, 0, $read)
            $index = $text.IndexOf('TAPE', [System.StringComparison]::Ordinal)
            if ($index -ge 0) { $start = $offset - $carry.Length + $index }
            $offset += $read
            $carry = $text.Substring([Math]::Max(0, $text.Length - 3))
        }
        if ($start -lt 0) { throw '文件中没有 SQL Server 备份（未找到 TAPE 块）' }
        'LOG|速达文件头 ' + $start + ' 字节，其后为 SQL Server 备份'
        $in.Position = $start
        $out = [System.IO.File]::Create($bak)
        try { $in.CopyTo($out) } finally { $out.Close() }
    } finally { $in.Close() }
    'BAK|' + $bak
} catch {
    'ERR|' + $_.Exception.Message
    exit 1
}
