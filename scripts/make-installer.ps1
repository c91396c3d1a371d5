# Builds the app, then the setup program with the built app inside it as payload.zip.
# Runs under pwsh: pwsh scripts/make-installer.ps1   (the setup program lands in out/setup)
$ErrorActionPreference = 'Stop'
$root = Split-Path -Parent $PSScriptRoot
$app = Join-Path $root 'out/app'
$setup = Join-Path $root 'out/setup'
if (Test-Path $app) { Remove-Item -Recurse -Force $app }
dotnet build (Join-Path $root 'EvviRio/Bratania.csproj') -c Release -o $app -nologo -v q
if ($LASTEXITCODE) { exit $LASTEXITCODE }
dotnet build (Join-Path $root 'ZalvoTec/AlleVel.csproj') -c Release -o $setup -nologo -v q "-p:AppDir=$app"
if ($LASTEXITCODE) { exit $LASTEXITCODE }
Write-Host "Setup program: $(Join-Path $setup 'AlleVel.exe')"
