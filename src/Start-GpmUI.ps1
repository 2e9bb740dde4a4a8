# Background audit server of Gaming Posture Manager: serves index.html on http://127.0.0.1:8765/
# until its process is ended. -NoBrowser leaves opening the page to the caller.
param([switch]$NoBrowser)
$ErrorActionPreference = 'Stop'
$page = Join-Path $PSScriptRoot 'index.html'
$listener = New-Object System.Net.HttpListener
$listener.Prefixes.Add('http://127.0.0.1:8765/')
$listener.Start()
if (-not $NoBrowser) { Start-Process 'http://127.0.0.1:8765/' }
while ($listener.IsListening) {
    $context = $listener.GetContext()
    $response = $context.Response
    if ($context.Request.Url.AbsolutePath -eq '/') {
        $bytes = [System.IO.File]::ReadAllBytes($page)
        $response.ContentType = 'text/html; charset=utf-8'
        $response.OutputStream.Write($bytes, 0, $bytes.Length)
    } else {
        $response.StatusCode = 404
    }
    $response.Close()
}
