#!/usr/bin/env bash
# The README's test command: installs what is missing (as root), builds app/, links the Node runtime
# and runs every test: node's for sd-migrate/, xunit's for the window under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
missing=""
for package in mono-complete xvfb xauth fonts-wqy-microhei; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi
[ -x "$HOME/.dotnet/tools/pwsh" ] || dotnet tool install --global PowerShell --version 7.6.10
dotnet build tests/SuluMigrate.Tests.csproj -nologo -v q
mkdir -p app/runtime
ln -sf "$(command -v node)" app/runtime/node.exe
export PATH="$PWD/stubs:$HOME/.dotnet/tools:$PATH"
node --test sd-migrate/migrate.test.js
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" app/SuluMigrate.Tests.dll
