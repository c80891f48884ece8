# Fetches a shared FFmpeg 7.1 build for win64 (LGPL) into src/ffmpeg. The client project copies its
# DLLs to ffmpeg\ beside the executable, where FfmpegRuntime loads them. Run it once, then rebuild.
$ErrorActionPreference = 'Stop'

$url = 'https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-n7.1-latest-win64-lgpl-shared-7.1.zip'
$target = Join-Path $PSScriptRoot '..\src\ffmpeg'
$archive = Join-Path ([IO.Path]::GetTempPath()) 'zalvanex-ffmpeg-7.1.zip'
$extracted = Join-Path ([IO.Path]::GetTempPath()) 'zalvanex-ffmpeg-7.1'

Invoke-WebRequest -Uri $url -OutFile $archive
Remove-Item $extracted -Recurse -Force -ErrorAction SilentlyContinue
Expand-Archive -Path $archive -DestinationPath $extracted
New-Item -ItemType Directory -Force -Path $target | Out-Null
Get-ChildItem -Path $extracted -Recurse -Filter '*.dll' | Copy-Item -Destination $target -Force
Remove-Item $archive, $extracted -Recurse -Force

foreach ($library in 'avutil-59.dll', 'swresample-5.dll', 'swscale-8.dll', 'avcodec-61.dll', 'avformat-61.dll') {
    if (-not (Test-Path (Join-Path $target $library))) {
        throw "$library is missing from the FFmpeg build."
    }
}
Write-Host "FFmpeg 7.1 is in $target. Rebuild the client to copy it beside the executable."
