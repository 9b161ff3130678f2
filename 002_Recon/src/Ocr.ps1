# Reads one image with the Windows text reader (Windows.Media.Ocr, the user profile's languages) and
# writes an OcrResult as JSON: Ok, Error, Text, Language, and Words with Text, X, Y, W, H in image
# pixels. On failure Ok is false and Error says why.
param(
    [Parameter(Mandatory = $true)][string]$ImagePath,
    [Parameter(Mandatory = $true)][string]$OutputPath
)
$ErrorActionPreference = 'Stop'
$result = [ordered]@{ Ok = $false; Error = $null; Text = ''; Language = ''; Words = @() }
try {
    Add-Type -AssemblyName System.Runtime.WindowsRuntime
    $null = [Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
    $null = [Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]
    $null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics, ContentType = WindowsRuntime]
    $asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object {
        $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1'
    } | Select-Object -First 1
    function Wait-Operation($operation, [Type]$type) {
        $task = $asTask.MakeGenericMethod($type).Invoke($null, @($operation))
        $null = $task.Wait(-1)
        $task.Result
    }
    $file = Wait-Operation ([Windows.Storage.StorageFile]::GetFileFromPathAsync((Resolve-Path -LiteralPath $ImagePath).Path)) ([Windows.Storage.StorageFile])
    $stream = Wait-Operation ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
    try {
        $decoder = Wait-Operation ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
        $bitmap = Wait-Operation ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])
    }
    finally { $stream.Dispose() }
    $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages()
    if ($null -eq $engine) { throw 'No Windows text reader language is installed for this user.' }
    $ocr = Wait-Operation ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])
    $result.Words = @(foreach ($line in $ocr.Lines) {
        foreach ($word in $line.Words) {
            $box = $word.BoundingRect
            [ordered]@{ Text = $word.Text; X = $box.X; Y = $box.Y; W = $box.Width; H = $box.Height }
        }
    })
    $result.Text = (@($ocr.Lines | ForEach-Object { $_.Text }) -join "`r`n")
    $result.Language = $engine.RecognizerLanguage.LanguageTag
    $result.Ok = $true
}
catch { $result.Error = $_.Exception.Message }
[System.IO.File]::WriteAllText($OutputPath, ($result | ConvertTo-Json -Depth 4 -Compress), (New-Object System.Text.UTF8Encoding($false)))
