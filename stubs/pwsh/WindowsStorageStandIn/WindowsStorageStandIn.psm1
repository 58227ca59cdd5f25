# Stand-in for the Windows-only storage and BitLocker cmdlets (Storage, BitLocker modules, diskpart) that the
# DravonixVhd.Client scripts call, for pwsh on Linux. A "VHD" is a JSON file holding its partition table, file system
# and BitLocker password protector (salted SHA-256), read with .NET file calls so a Windows path like C:\x\secure.vhd
# names the same (relative) file as in the Mono client. Which images are attached, at which drive letter and whether
# unlocked is kept in one state file ($env:DRAVONIX_STANDIN_DISKS, default <temp>/dravonix-standin-disks.json).
# Loaded by module auto-loading: stubs/path/powershell.exe puts this folder on PSModulePath.

function StateFile { if ($env:DRAVONIX_STANDIN_DISKS) { $env:DRAVONIX_STANDIN_DISKS } else { Join-Path ([IO.Path]::GetTempPath()) 'dravonix-standin-disks.json' } }
function Read-State { $f = StateFile; if ([IO.File]::Exists($f)) { [IO.File]::ReadAllText($f) | ConvertFrom-Json -AsHashtable } else { @{} } }
function Write-State($state) { [IO.File]::WriteAllText((StateFile), ($state | ConvertTo-Json)) }
function FullPath($path) { [IO.Path]::GetFullPath($path) }
function Read-Vhd($path) {
    $vhd = [IO.File]::ReadAllText($path) | ConvertFrom-Json -AsHashtable
    if ($vhd.Format -ne 'DravonixStandInVhd') { throw "The file or directory is corrupted and unreadable: $path" }
    $vhd
}
function Write-Vhd($path, $vhd) { [IO.File]::WriteAllText($path, ($vhd | ConvertTo-Json -Depth 5)) }
function Find-Attached([string]$MountPoint) {
    $letter = $MountPoint.TrimEnd(':', '\')
    $state = Read-State
    foreach ($image in $state.Keys) { if ($state[$image].DriveLetter -eq $letter) { return $image } }
    throw "Unable to find the volume $MountPoint."
}
function ToPlain([securestring]$s) { [Net.NetworkCredential]::new('', $s).Password }
function Protector-Hash([string]$salt, [string]$password) {
    [Convert]::ToHexString([Security.Cryptography.SHA256]::HashData([Text.Encoding]::UTF8.GetBytes($salt + $password)))
}
function DiskObject($image) { [pscustomobject]@{ ImagePath = $image; PartitionStyle = (Read-Vhd $image).PartitionStyle } }
function PartitionObject($image) {
    $entry = (Read-State)[$image]
    [pscustomobject]@{ ImagePath = $image; PartitionNumber = 2; Type = 'Basic'; DriveLetter = [char]$(if ($entry.DriveLetter) { $entry.DriveLetter } else { 0 }) }
}

function diskpart {
    foreach ($line in $input) {
        if ($line -match '^create vdisk file="([^"]+)" maximum=(\d+)') {
            $path = FullPath $Matches[1]
            if ([IO.File]::Exists($path)) { Write-Output 'Virtual Disk Service error: The file exists.'; return }
            Write-Vhd $path @{ Format = 'DravonixStandInVhd'; MaximumMB = [int]$Matches[2]; PartitionStyle = 'RAW'; Partition = $null }
            Write-Output 'DiskPart successfully created the virtual disk file.'
        }
    }
}

function Get-DiskImage([string]$ImagePath) {
    $image = FullPath $ImagePath
    $null = Read-Vhd $image
    [pscustomobject]@{ ImagePath = $image; Attached = (Read-State).ContainsKey($image) }
}

function Mount-DiskImage([string]$ImagePath, [switch]$PassThru, [switch]$NoDriveLetter) {
    $image = (Get-DiskImage $ImagePath).ImagePath
    $state = Read-State
    if ($state.ContainsKey($image)) { throw 'The process cannot access the file because it is being used by another process.' }
    $state[$image] = @{ DriveLetter = ''; Unlocked = $false }
    Write-State $state
    if ($PassThru) { Get-DiskImage $image }
}

function Dismount-DiskImage([string]$ImagePath) {
    $state = Read-State
    $state.Remove((FullPath $ImagePath))
    Write-State $state
}

function Get-Disk([Parameter(ValueFromPipeline = $true)]$InputObject) {
    process {
        if (-not $InputObject.Attached) { throw "The disk image is not attached: $($InputObject.ImagePath)" }
        DiskObject $InputObject.ImagePath
    }
}

function Initialize-Disk([Parameter(ValueFromPipeline = $true)]$InputObject, [string]$PartitionStyle) {
    process {
        $vhd = Read-Vhd $InputObject.ImagePath
        if ($vhd.PartitionStyle -ne 'RAW') { throw 'The disk has already been initialized.' }
        $vhd.PartitionStyle = $PartitionStyle
        Write-Vhd $InputObject.ImagePath $vhd
    }
}

function New-Partition([Parameter(ValueFromPipeline = $true)]$InputObject, [switch]$UseMaximumSize, [char]$DriveLetter) {
    process {
        $vhd = Read-Vhd $InputObject.ImagePath
        if ($vhd.PartitionStyle -eq 'RAW') { throw 'The disk is not initialized.' }
        $vhd.Partition = @{ FileSystem = ''; Label = ''; BitLocker = $null }
        Write-Vhd $InputObject.ImagePath $vhd
        PartitionObject $InputObject.ImagePath | Set-Partition -NewDriveLetter $DriveLetter
        PartitionObject $InputObject.ImagePath
    }
}

function Get-Partition([Parameter(ValueFromPipeline = $true)]$InputObject) {
    process { if ((Read-Vhd $InputObject.ImagePath).Partition) { PartitionObject $InputObject.ImagePath } }
}

function Set-Partition([Parameter(ValueFromPipeline = $true)]$InputObject, [char]$NewDriveLetter) {
    process {
        $state = Read-State
        foreach ($image in $state.Keys) {
            if ($image -ne $InputObject.ImagePath -and $state[$image].DriveLetter -eq "$NewDriveLetter") { throw 'The requested access path is already in use.' }
        }
        $state[$InputObject.ImagePath].DriveLetter = "$NewDriveLetter"
        Write-State $state
    }
}

function Format-Volume([Parameter(ValueFromPipeline = $true)]$InputObject, [string]$FileSystem, [string]$NewFileSystemLabel, [switch]$Confirm) {
    process {
        $vhd = Read-Vhd $InputObject.ImagePath
        $vhd.Partition.FileSystem = $FileSystem
        $vhd.Partition.Label = $NewFileSystemLabel
        Write-Vhd $InputObject.ImagePath $vhd
        [pscustomobject]@{ DriveLetter = $InputObject.DriveLetter; FileSystem = $FileSystem; FileSystemLabel = $NewFileSystemLabel }
    }
}

function Enable-BitLocker([string]$MountPoint, [string]$EncryptionMethod, [switch]$UsedSpaceOnly, [switch]$PasswordProtector, [securestring]$Password) {
    $image = Find-Attached $MountPoint
    $vhd = Read-Vhd $image
    if (-not $vhd.Partition.FileSystem) { throw 'The volume is not formatted.' }
    $salt = [Convert]::ToHexString([Security.Cryptography.RandomNumberGenerator]::GetBytes(16))
    $vhd.Partition.BitLocker = @{ EncryptionMethod = $EncryptionMethod; Salt = $salt; PasswordHash = Protector-Hash $salt (ToPlain $Password) }
    Write-Vhd $image $vhd
    $state = Read-State
    $state[$image].Unlocked = $true
    Write-State $state
}

function Unlock-BitLocker([string]$MountPoint, [securestring]$Password) {
    $image = Find-Attached $MountPoint
    $protector = (Read-Vhd $image).Partition.BitLocker
    if (-not $protector) { throw "BitLocker is not enabled on $MountPoint." }
    if ((Protector-Hash $protector.Salt (ToPlain $Password)) -ne $protector.PasswordHash) { throw 'The password is incorrect.' }
    $state = Read-State
    $state[$image].Unlocked = $true
    Write-State $state
    [pscustomobject]@{ MountPoint = $MountPoint; LockStatus = 'Unlocked' }
}

function Lock-BitLocker([string]$MountPoint, [switch]$ForceDismount) {
    $image = Find-Attached $MountPoint
    $state = Read-State
    $state[$image].Unlocked = $false
    Write-State $state
    [pscustomobject]@{ MountPoint = $MountPoint; LockStatus = 'Locked' }
}
