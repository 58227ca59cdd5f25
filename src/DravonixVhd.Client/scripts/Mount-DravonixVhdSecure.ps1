# Attaches the Dravonix VHD, gives its volume the drive letter and unlocks BitLocker with the 64-hex password
# derived from the master key. The password comes in $env:DRAVONIX_BITLOCKER_PASSWORD (DravonixVhd.Client sets it).
param(
    [Parameter(Mandatory = $true)][string]$VhdPath,
    [Parameter(Mandatory = $true)][string]$DriveLetter
)
$ErrorActionPreference = 'Stop'
$letter = $DriveLetter.TrimEnd(':').Substring(0, 1).ToUpperInvariant()

$image = Get-DiskImage -ImagePath $VhdPath
if (-not $image.Attached) {
    $image = Mount-DiskImage -ImagePath $VhdPath -PassThru
}
$partition = $image | Get-Disk | Get-Partition | Where-Object { $_.Type -eq 'Basic' } | Select-Object -First 1
if ($partition.DriveLetter -ne $letter) {
    $partition | Set-Partition -NewDriveLetter $letter
}

$password = ConvertTo-SecureString $env:DRAVONIX_BITLOCKER_PASSWORD -AsPlainText -Force
try {
    Unlock-BitLocker -MountPoint "$($letter):" -Password $password | Out-Null
}
catch {
    Dismount-DiskImage -ImagePath $VhdPath | Out-Null
    throw
}
Write-Output "Unlocked $($letter): from $VhdPath"
