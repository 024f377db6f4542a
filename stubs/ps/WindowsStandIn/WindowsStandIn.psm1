# Stand-in for the Windows-only cmdlets that ZalteVia's PowerShell scripts call: each records its
# call in the stand-ins' host log.
function Write-HostLog([string]$Line) {
    $dir = Join-Path $HOME '.local/share/ZalteVia-stubs'
    New-Item -ItemType Directory -Force -Path $dir | Out-Null
    Add-Content -Path (Join-Path $dir 'host.log') -Value $Line
}

function Enable-ComputerRestore {
    [CmdletBinding()] param([string[]]$Drive)
    Write-HostLog "Enable-ComputerRestore -Drive $Drive"
}

function Checkpoint-Computer {
    [CmdletBinding()] param([string]$Description, [string]$RestorePointType)
    Write-HostLog "Checkpoint-Computer -Description $Description -RestorePointType $RestorePointType"
}

function Add-MpPreference {
    [CmdletBinding()] param([string[]]$ExclusionPath)
    Write-HostLog "Add-MpPreference -ExclusionPath $ExclusionPath"
}

function Clear-RecycleBin {
    [CmdletBinding()] param([switch]$Force)
    Write-HostLog "Clear-RecycleBin -Force:$Force"
}
