# Installs Wrangler, Cloudflare's command-line tool, which the publisher runs through Node.js to
# upload to Cloudflare Pages, and prints the path to enter as the Wrangler path (--wrangler, or
# "Путь к Wrangler" in the publisher window).
$ErrorActionPreference = 'Stop'

if (-not (Get-Command node -ErrorAction SilentlyContinue)) {
    Write-Host 'Node.js не найден. Установите Node.js LTS с https://nodejs.org и запустите скрипт снова.'
    exit 1
}

# Wrangler gets a folder of its own beside the publisher's settings.
$folder = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'MinecraftEnginePublisher/wrangler'
New-Item -ItemType Directory -Force -Path $folder | Out-Null
& npm install --prefix $folder wrangler
if ($LASTEXITCODE -ne 0) {
    Write-Host 'Не удалось установить wrangler через npm.'
    exit 1
}

$package = Join-Path $folder 'node_modules/wrangler'
$entry = Join-Path $package (Get-Content (Join-Path $package 'package.json') -Raw | ConvertFrom-Json).bin.wrangler
Write-Host 'Wrangler установлен. Путь к Wrangler:'
(Resolve-Path $entry).Path
