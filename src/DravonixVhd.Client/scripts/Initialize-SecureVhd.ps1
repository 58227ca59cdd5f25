# Creates the Dravonix VHD (expandable, GPT, one NTFS volume) and turns BitLocker on with the 64-hex password
# derived from the master key, then detaches it. Run as Administrator. The password comes in
# $env:DRAVONIX_BITLOCKER_PASSWORD: the VHD wizard sets it, or by hand:
#   $env:DRAVONIX_BITLOCKER_PASSWORD = DravonixVhd.Client.exe --print-bitlocker-hex
param(
    [Parameter(Mandatory = $true)][string]$VhdPath,
    [int]$SizeMB = 1024,
    [string]$DriveLetter = 'F'
)
$ErrorActionPreference = 'Stop'
$letter = $DriveLetter.TrimEnd(':').Substring(0, 1).ToUpperInvariant()
if (-not $env:DRAVONIX_BITLOCKER_PASSWORD) { throw 'DRAVONIX_BITLOCKER_PASSWORD is not set (DravonixVhd.Client --print-bitlocker-hex).' }
if (Test-Path -LiteralPath $VhdPath) { throw "VHD already exists: $VhdPath" }

"create vdisk file=`"$VhdPath`" maximum=$SizeMB type=expandable" | diskpart | Out-Null
$disk = Mount-DiskImage -ImagePath $VhdPath -PassThru | Get-Disk
$disk | Initialize-Disk -PartitionStyle GPT
$disk | New-Partition -UseMaximumSize -DriveLetter $letter |
    Format-Volume -FileSystem NTFS -NewFileSystemLabel 'DravonixVhd' -Confirm:$false | Out-Null

$password = ConvertTo-SecureString $env:DRAVONIX_BITLOCKER_PASSWORD -AsPlainText -Force
Enable-BitLocker -MountPoint "$($letter):" -EncryptionMethod XtsAes256 -UsedSpaceOnly -PasswordProtector -Password $password | Out-Null
Dismount-DiskImage -ImagePath $VhdPath | Out-Null
Write-Output "Created BitLocker VHD $VhdPath ($SizeMB MB)"
