# Stand-in for the Windows-only cmdlets that the program's scripts call (Get-Service, the
# PrintManagement, NetTCPIP and DnsClient cmdlets), with the parameters they pass. The state of the
# stand-in Windows host is kept in CSV files in the current directory, the stand-in Windows folder:
# services.csv, printers.csv, drivers.csv, ports.csv, packages.csv and interfaces.csv.

$script:Columns = @{
    services   = 'Name', 'Status', 'StartType', 'Dependencies', 'FailureReset', 'FailureActions'
    printers   = 'Name', 'DriverName', 'PortName', 'Shared', 'WorkOffline', 'PrintProcessor', 'RenderPrintJobsOnClient'
    drivers    = 'Name', 'Manufacturer', 'InfPath'
    ports      = 'Name', 'PrinterHostAddress', 'PortMonitor'
    packages   = 'PublishedName', 'OriginalName', 'Provider', 'ClassName', 'DriverVersion'
    interfaces = 'InterfaceAlias', 'InterfaceIndex', 'NlMtu', 'Dhcp', 'IPAddress', 'DnsServers'
}

function Get-StandInTable([string]$Table) {
    $file = Join-Path $PWD "$Table.csv"
    if ($Table -eq 'services' -and -not (Test-Path $file)) {
        # A new stand-in folder starts with the Spooler installed and running, and nothing else;
        # installed means its key exists in the registry too.
        Save-StandInTable services ([pscustomobject]@{ Name = 'Spooler'; Status = 'Running'; StartType = 'DEMAND_START' })
        if ($env:MONO_REGISTRY_PATH) {
            New-Item -ItemType Directory -Force (Join-Path $env:MONO_REGISTRY_PATH 'LocalMachine/system/currentcontrolset/services/spooler') | Out-Null
        }
    }
    if (Test-Path $file) { @(Import-Csv $file | Select-Object $script:Columns[$Table]) } else { @() }
}

# An empty table keeps its header line, so a person sees which columns to fill.
function Save-StandInTable([string]$Table, $Rows) {
    $file = Join-Path $PWD "$Table.csv"
    if (-not $Rows) { Set-Content $file ($script:Columns[$Table] -join ','); return }
    @($Rows) | Select-Object $script:Columns[$Table] | Export-Csv $file -NoTypeInformation -UseQuotes AsNeeded
}

function Get-Service {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name)
    $service = Get-StandInTable services | Where-Object Name -eq $Name
    if (-not $service) { Write-Error "Cannot find any service with service name '$Name'."; return }
    [pscustomobject]@{ Name = $service.Name; Status = $service.Status; StartType = $service.StartType }
}

# The print cmdlets talk to the spooler, so they fail while it is stopped.
function Test-SpoolerRunning {
    if ((Get-Service -Name 'Spooler').Status -eq 'Running') { return $true }
    Write-Error 'The spooler service is not reachable. Ensure the spooler service is running.'
    $false
}

function Get-Printer {
    [CmdletBinding()]
    param()
    if (Test-SpoolerRunning) { Get-StandInTable printers }
}

function Get-PrinterDriver {
    [CmdletBinding()]
    param()
    if (Test-SpoolerRunning) { Get-StandInTable drivers }
}

function Get-PrinterPort {
    [CmdletBinding()]
    param()
    if (Test-SpoolerRunning) { Get-StandInTable ports }
}

# Removes the entry named $Name from $Table, unless a printer still uses it in its column $UsedBy.
function Remove-StandInEntry([string]$Table, [string]$Name, [string]$UsedBy, [string]$InUse) {
    if (-not (Test-SpoolerRunning)) { return }
    $rows = Get-StandInTable $Table
    if (-not ($rows | Where-Object Name -eq $Name)) { Write-Error "No object '$Name' was found."; return }
    if ($UsedBy -and (Get-StandInTable printers | Where-Object $UsedBy -eq $Name)) { Write-Error $InUse; return }
    Save-StandInTable $Table ($rows | Where-Object Name -ne $Name)
}

function Remove-Printer {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Name)
    Remove-StandInEntry printers $Name
}

function Remove-PrinterDriver {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name)
    Remove-StandInEntry drivers $Name DriverName 'The printer driver is in use by a printer.'
}

function Remove-PrinterPort {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name)
    Remove-StandInEntry ports $Name PortName 'The port is in use by a printer.'
}

# Applies $Change to the row of $Table whose $Column is $Key, and saves the table.
function Update-StandInRow([string]$Table, [string]$Column, $Key, [scriptblock]$Change) {
    $rows = Get-StandInTable $Table
    $row = $rows | Where-Object $Column -eq $Key
    if (-not $row) { Write-Error "No object with $Column '$Key' was found."; return }
    & $Change $row
    Save-StandInTable $Table $rows
}

function Set-Printer {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name, [string]$PrintProcessor, [bool]$RenderPrintJobsOnClient)
    if (-not (Test-SpoolerRunning)) { return }
    $bound = $PSBoundParameters
    Update-StandInRow printers Name $Name {
        param($p)
        if ($bound.ContainsKey('PrintProcessor')) { $p.PrintProcessor = $PrintProcessor }
        if ($bound.ContainsKey('RenderPrintJobsOnClient')) { $p.RenderPrintJobsOnClient = $RenderPrintJobsOnClient }
    }
}

function Get-NetIPInterface {
    [CmdletBinding()]
    param([string]$AddressFamily)
    foreach ($i in Get-StandInTable interfaces) {
        $i.InterfaceIndex = [int]$i.InterfaceIndex
        $i.NlMtu = [int]$i.NlMtu
        $i
    }
}

# Switching an interface to DHCP drops its static address.
function Set-NetIPInterface {
    [CmdletBinding()]
    param([Parameter(Mandatory)][int]$InterfaceIndex, [ValidateSet('Enabled', 'Disabled')][string]$Dhcp)
    Update-StandInRow interfaces InterfaceIndex $InterfaceIndex { param($i) $i.Dhcp = $Dhcp; if ($Dhcp -eq 'Enabled') { $i.IPAddress = '' } }
}

function Set-DnsClientServerAddress {
    [CmdletBinding()]
    param([Parameter(Mandatory)][int]$InterfaceIndex, [switch]$ResetServerAddresses)
    Update-StandInRow interfaces InterfaceIndex $InterfaceIndex { param($i) if ($ResetServerAddresses) { $i.DnsServers = '' } }
}
