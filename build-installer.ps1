# Builds the installer on Windows: publishes the launcher, zips it into the setup's payload and then
# publishes the setup as one exe (the uninstaller is a copy of that exe, so it must stay one file).
# Both are framework-dependent: the PC needs the .NET 10 Desktop Runtime, as the launcher does.
$ErrorActionPreference = 'Stop'
$root = $PSScriptRoot
$launcherOut = Join-Path $root 'RalleVex.Launcher/bin/publish'
$setupOut = Join-Path $root 'RalleVex.Setup/bin/publish'
$payload = Join-Path $root 'RalleVex.Setup/Assets/client-payload.zip'

# A fresh folder keeps files of an older publish out of the payload.
if (Test-Path $launcherOut) { Remove-Item $launcherOut -Recurse -Force }
dotnet publish (Join-Path $root 'RalleVex.Launcher/RalleVex.Launcher.csproj') -c Release -r win-x64 --self-contained false -o $launcherOut
if ($LASTEXITCODE -ne 0) { throw 'Launcher publish failed.' }

# The update files are kept at the repository root; a build without them still works.
foreach ($name in 'lp-update.auth', 'lp-release.dat') {
    $file = Join-Path $root $name
    if (Test-Path $file) { Copy-Item $file $launcherOut }
}

# ZipFile writes '/' separators and puts RalleVex.Launcher.exe at the zip's root.
New-Item -ItemType Directory -Force (Split-Path $payload) | Out-Null
if (Test-Path $payload) { Remove-Item $payload -Force }
Add-Type -AssemblyName System.IO.Compression.FileSystem
[System.IO.Compression.ZipFile]::CreateFromDirectory($launcherOut, $payload)

dotnet publish (Join-Path $root 'RalleVex.Setup/RalleVex.Setup.csproj') -c Release -r win-x64 --self-contained false -p:PublishSingleFile=true -o $setupOut
if ($LASTEXITCODE -ne 0) { throw 'Setup publish failed.' }
Write-Host "Installer: $(Join-Path $setupOut 'RalleVex.Setup.exe')"
