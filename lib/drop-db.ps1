# After a backup-mode migration: drops the temporary database that restore-export.ps1 restored.
param([string]$DbName, [string]$SqlInstance, [string]$User, [string]$Password)
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false
& sqlcmd -S $SqlInstance -U $User -P $Password -b -W -h -1 -s '|' -f 65001 -v ('db=' + $DbName) -Q 'DROP DATABASE [$(db)]'
exit $LASTEXITCODE
