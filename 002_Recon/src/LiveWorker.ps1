# RECON's persistent live worker. It loads the RECON exe given as -AssemblyPath (LiveNative, RowReader,
# FeedReader), compiles src/RuntimeBridge.cs for Windows Graphics Capture, writes one ready line and
# then answers each request line on standard input with one single-line JSON LiveReply:
#   capture worker (-CaptureOnly): "frame" with Window, Pid, Display, Gameplay, Feed, B, F
#   recognition worker: "regions" with Width, Height, BoardImage, FeedImage, B, F, Stamp, Utc, Name, Columns
#   self-test (-SelfTest): "image" with Path, and "frame" with Hwnd, Pid, IncludeImage, Area
# It exits on {"Cmd":"quit"}, when standard input closes, or when the parent process is gone.
param(
    [Parameter(Mandatory = $true)][string]$AssemblyPath,
    [Parameter(Mandatory = $true)][int]$ParentId,
    [switch]$SelfTest,
    [switch]$CaptureOnly
)
$ErrorActionPreference = 'Stop'
$utf8 = New-Object System.Text.UTF8Encoding($false)
$stdout = New-Object System.IO.StreamWriter([Console]::OpenStandardOutput(), $utf8)
$stdin = New-Object System.IO.StreamReader([Console]::OpenStandardInput(), $utf8)
Add-Type -AssemblyName System.Drawing, System.Web.Extensions, System.Runtime.WindowsRuntime
$json = New-Object System.Web.Script.Serialization.JavaScriptSerializer
$json.MaxJsonLength = 64MB

function Send-Reply($reply) { $stdout.WriteLine($json.Serialize($reply)); $stdout.Flush() }

function New-Reply([bool]$ok, [string]$status) {
    $reply = New-Object Recon.LiveReply
    $reply.Ok = $ok; $reply.Status = $status
    $reply
}

function Wait-Operation($operation, [Type]$type) {
    $task = $asTask.MakeGenericMethod($type).Invoke($null, @($operation))
    $null = $task.Wait(-1)
    $task.Result
}

# Reads PNG or JPEG bytes with the Windows text reader; word boxes are in image pixels.
function Read-Text([byte[]]$bytes) {
    $result = New-Object Recon.OcrResult
    try {
        $stream = [System.IO.WindowsRuntimeStreamExtensions]::AsRandomAccessStream((New-Object System.IO.MemoryStream(, $bytes)))
        $decoder = Wait-Operation ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
        $bitmap = Wait-Operation ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])
        $ocr = Wait-Operation ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])
        foreach ($line in $ocr.Lines) {
            foreach ($word in $line.Words) {
                $box = $word.BoundingRect
                $w = New-Object Recon.Word
                $w.Text = $word.Text; $w.X = $box.X; $w.Y = $box.Y; $w.W = $box.Width; $w.H = $box.Height
                $result.Words.Add($w)
            }
        }
        $result.Text = (@($ocr.Lines | ForEach-Object { $_.Text }) -join "`r`n")
        $result.Language = $engine.RecognizerLanguage.LanguageTag
        $result.Ok = $true
    }
    catch { $result.Error = $_.Exception.Message }
    $result
}

function Get-Area($value) {
    if ($null -eq $value) { $value = @{} }
    $area = New-Object Recon.ReadArea
    foreach ($key in 'X', 'Y', 'W', 'H') { if ($value.ContainsKey($key)) { $area.$key = [double]$value[$key] } }
    $area
}

function Get-Columns($value) {
    $columns = New-Object 'System.Collections.Generic.Dictionary[string,double]'
    if ($null -ne $value) { foreach ($key in $value.Keys) { $columns[$key] = [double]$value[$key] } }
    $columns
}

function Get-Bitmap([string]$base64) {
    $stream = New-Object System.IO.MemoryStream(, [Convert]::FromBase64String($base64))
    $image = [System.Drawing.Image]::FromStream($stream)
    try { New-Object System.Drawing.Bitmap($image) } finally { $image.Dispose(); $stream.Dispose() }
}

function Get-Crop($bitmap, $area, [int]$maxWidth, [bool]$jpeg) {
    [Convert]::ToBase64String([Recon.LiveNative]::ImageBytes($bitmap, $area.X, $area.Y, $area.W, $area.H, $maxWidth, $jpeg))
}

$script:capture = $null
function Close-Capture {
    if ($null -ne $script:capture) { $script:capture.Session.Dispose(); $script:capture.Pool.Dispose(); $script:capture = $null }
}

# Returns the next captured frame of the window as a Bitmap with its stamp and UTC time, or $null
# when no new frame has arrived yet.
function Get-Frame([long]$window) {
    if ($null -eq $script:capture -or $script:capture.Window -ne $window) {
        Close-Capture
        $factory = [System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeMarshal]::GetActivationFactory([Windows.Graphics.Capture.GraphicsCaptureItem])
        $item = [Windows.Graphics.Capture.GraphicsCaptureItem][Recon.LiveNative]::CreateItem($factory, [IntPtr]$window)
        $pool = [Windows.Graphics.Capture.Direct3D11CaptureFramePool][Recon.RuntimeBridge]::MakePool($device, $item.Size)
        $session = $pool.CreateCaptureSession($item)
        $session.StartCapture()
        $script:capture = @{ Window = $window; Item = $item; Pool = $pool; Session = $session; Size = $item.Size }
    }
    $frame = $script:capture.Pool.TryGetNextFrame()
    if ($null -eq $frame) { return $null }
    try {
        $utc = [DateTime]::UtcNow.ToString('o')
        $size = $frame.ContentSize
        if ($size.Width -ne $script:capture.Size.Width -or $size.Height -ne $script:capture.Size.Height) {
            [Recon.RuntimeBridge]::Resize($script:capture.Pool, $device, $size)
            $script:capture.Size = $size
        }
        $soft = Wait-Operation ([Recon.RuntimeBridge]::CopySurface($frame)) ([Windows.Graphics.Imaging.SoftwareBitmap])
        $buffer = New-Object Windows.Storage.Streams.Buffer([uint32]($soft.PixelWidth * $soft.PixelHeight * 4))
        $soft.CopyToBuffer($buffer)
        $bytes = [System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions]::ToArray($buffer)
        @{ Bitmap = [Recon.LiveNative]::FromBgra($bytes, $soft.PixelWidth, $soft.PixelHeight); Stamp = [string]$frame.SystemRelativeTime.Ticks; Utc = $utc }
    }
    finally { $frame.Dispose() }
}

# A frame of the window: for the capture worker (Window) the preview and the board and feed crops
# asked for; for the self-test (Hwnd) its Area read as Board.
function Invoke-Frame($request) {
    $test = $request.ContainsKey('Hwnd')
    $window = if ($test) { [long]$request['Hwnd'] } else { [long]$request['Window'] }
    if (-not [Recon.LiveNative]::AllowedWindow($window, [int]$request['Pid'], $ParentId, $SelfTest.IsPresent)) { Close-Capture; return (New-Reply $true 'window_unavailable') }
    $shot = Get-Frame $window
    if ($null -eq $shot) { return (New-Reply $true 'waiting_for_frame') }
    $bitmap = $shot.Bitmap
    try {
        $reply = New-Reply $true 'frame'
        $reply.Width = $bitmap.Width; $reply.Height = $bitmap.Height; $reply.Stamp = $shot.Stamp; $reply.Utc = $shot.Utc
        if ($request['Display'] -or $request['IncludeImage']) { $reply.Preview = Get-Crop $bitmap (New-Object Recon.ReadArea) 1280 $true }
        if ($test) { $reply.Board = Read-Text ([Convert]::FromBase64String((Get-Crop $bitmap (Get-Area $request['Area']) 2600 $false))) }
        if ($request['Gameplay']) { $reply.BoardImage = Get-Crop $bitmap (Get-Area $request['B']) 2600 $false }
        if ($request['Feed']) { $reply.FeedImage = Get-Crop $bitmap (Get-Area $request['F']) 1600 $false }
        $reply
    }
    finally { $bitmap.Dispose() }
}

# Recognition worker: the scoreboard row and the kill feed of one captured frame.
function Invoke-Regions($request) {
    $reply = New-Reply $true 'regions'
    $reply.Width = [int]$request['Width']; $reply.Height = [int]$request['Height']; $reply.Stamp = $request['Stamp']; $reply.Utc = $request['Utc']
    if ($request['BoardImage']) {
        $bitmap = Get-Bitmap $request['BoardImage']
        try {
            $plan = [Recon.RowReader]::Prepare($bitmap, (Get-Area $request['B']), $reply.Width, $reply.Height, (Get-Columns $request['Columns']))
            $ocr = if ($plan.Ready) { Read-Text $plan.ImageBytes } else { $null }
            $reply.TargetBoard = [Recon.RowReader]::Parse($plan, $ocr, [string]$request['Name'])
        }
        finally { $bitmap.Dispose() }
    }
    if ($request['FeedImage']) {
        $bitmap = Get-Bitmap $request['FeedImage']
        try {
            $plan = [Recon.FeedReader]::Prepare($bitmap, (Get-Area $request['F']), $reply.Width, $reply.Height)
            $ocr = if ($plan.Ready) { Read-Text $plan.ImageBytes } else { $null }
            $reply.TargetFeed = [Recon.FeedReader]::Parse($plan, $ocr, [string]$request['Name'])
        }
        finally { $bitmap.Dispose() }
    }
    $reply
}

try {
    $null = [System.Reflection.Assembly]::LoadFrom($AssemblyPath)
    $null = [Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]
    $null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics, ContentType = WindowsRuntime]
    $null = [Windows.Graphics.Capture.GraphicsCaptureItem, Windows.Graphics, ContentType = WindowsRuntime]
    $null = [Windows.Storage.Streams.Buffer, Windows.Storage, ContentType = WindowsRuntime]
    $asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object {
        $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1'
    } | Select-Object -First 1
    if (-not $CaptureOnly) {
        $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages()
        if ($null -eq $engine) { throw 'No Windows text reader language is installed for this user.' }
    }
    if ($CaptureOnly -or $SelfTest) {
        $facades = Join-Path ([System.Runtime.InteropServices.RuntimeEnvironment]::GetRuntimeDirectory()) 'Facades'
        $references = @((Join-Path $facades 'System.Runtime.dll'), [System.WindowsRuntimeSystemExtensions].Assembly.Location) +
            @(Get-ChildItem (Join-Path $env:SystemRoot 'System32\WinMetadata') -Filter 'Windows.*.winmd' | ForEach-Object { $_.FullName })
        Add-Type -Path (Join-Path $PSScriptRoot 'RuntimeBridge.cs') -ReferencedAssemblies $references
        $device = [Recon.LiveNative]::CreateDevice()
    }
    Send-Reply (New-Reply $true 'ready')
}
catch {
    Send-Reply @{ Ok = $false; Status = 'failed'; Error = 'Live worker could not start: ' + $_.Exception.Message }
    exit 1
}

$pending = $stdin.ReadLineAsync()
while ($true) {
    # Input is polled once a second, so the worker also ends when its parent process is gone.
    if (-not $pending.Wait(1000)) {
        if ($null -eq (Get-Process -Id $ParentId -ErrorAction SilentlyContinue)) { break }
        continue
    }
    $line = $pending.Result
    if ($null -eq $line) { break }
    $request = New-Object 'System.Collections.Generic.Dictionary[string,object]' ([StringComparer]::OrdinalIgnoreCase)
    try {
        $raw = $json.DeserializeObject($line)
        foreach ($key in $raw.Keys) { $request[$key] = $raw[$key] }
        if ([string]$request['Cmd'] -eq 'quit') { break }
        $reply = switch ([string]$request['Action']) {
            'frame' { Invoke-Frame $request }
            'regions' { Invoke-Regions $request }
            'image' { $r = New-Reply $true 'image'; $r.Board = Read-Text ([System.IO.File]::ReadAllBytes([string]$request['Path'])); $r }
            default { $r = New-Reply $false 'unknown'; $r.Error = 'Unknown live worker request.'; $r }
        }
    }
    catch { $reply = New-Reply $false 'error'; $reply.Error = $_.Exception.Message }
    Send-Reply $reply
    $pending = $stdin.ReadLineAsync()
}
Close-Capture
