# Fetches the Xray engine and the Wintun driver for Windows into core\ beside the program:
# xray.exe (with its geo files) from the Xray-core releases, wintun.dll (amd64) from wintun.net.
#   powershell -ExecutionPolicy Bypass -File scripts\get-core.ps1 [-ProgramDir <folder of MELSALIX.exe>]
param(
    [string]$ProgramDir = (Join-Path $PSScriptRoot "..\MelsaLix.App\bin\Debug\net48"),
    [string]$XrayUrl = "https://github.com/XTLS/Xray-core/releases/latest/download/Xray-windows-64.zip",
    [string]$WintunUrl = "https://www.wintun.net/builds/wintun-0.14.1.zip"
)
$ErrorActionPreference = "Stop"
[Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12

$core = Join-Path $ProgramDir "core"
New-Item -ItemType Directory -Force -Path $core | Out-Null
$temp = Join-Path ([IO.Path]::GetTempPath()) ("melsalix-core-" + [Guid]::NewGuid().ToString("N"))
New-Item -ItemType Directory -Path $temp | Out-Null
try {
    Invoke-WebRequest -Uri $XrayUrl -OutFile (Join-Path $temp "xray.zip") -UseBasicParsing
    Expand-Archive -Path (Join-Path $temp "xray.zip") -DestinationPath $core -Force

    Invoke-WebRequest -Uri $WintunUrl -OutFile (Join-Path $temp "wintun.zip") -UseBasicParsing
    Expand-Archive -Path (Join-Path $temp "wintun.zip") -DestinationPath $temp -Force
    Copy-Item (Join-Path $temp "wintun\bin\amd64\wintun.dll") (Join-Path $core "wintun.dll") -Force

    Write-Host "Xray and Wintun are in $core"
}
finally {
    Remove-Item -Recurse -Force $temp
}
