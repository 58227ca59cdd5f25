# Locks the BitLocker volume of the Dravonix VHD and detaches the VHD.
param(
    [Parameter(Mandatory = $true)][string]$VhdPath,
    [Parameter(Mandatory = $true)][string]$DriveLetter
)
$ErrorActionPreference = 'Stop'
$letter = $DriveLetter.TrimEnd(':').Substring(0, 1).ToUpperInvariant()

Lock-BitLocker -MountPoint "$($letter):" -ForceDismount | Out-Null
Dismount-DiskImage -ImagePath $VhdPath | Out-Null
Write-Output "Locked $($letter): and detached $VhdPath"
