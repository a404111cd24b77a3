# Health check run on the machine: reports the free space of each local drive and warns when one runs low.
$thresholdGB = 5

foreach ($drive in Get-PSDrive -PSProvider FileSystem | Where-Object { $_.Free -ne $null }) {
    $freeGB = [math]::Round($drive.Free / 1GB, 1)
    Write-Output "Drive $($drive.Name): has $freeGB GB free"
    if ($freeGB -lt $thresholdGB) {
        Write-Warning "Drive $($drive.Name): has less than $thresholdGB GB free"
    }
}
