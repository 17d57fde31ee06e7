# Stand-in module: the Windows-only cmdlets that the program's scripts call, and the state that the
# stand-in commands in stubs/ share (see WindowsStandIn.psm1).
@{
    RootModule        = 'WindowsStandIn.psm1'
    ModuleVersion     = '1.0'
    FunctionsToExport = @(
        'Get-StandInTable', 'Save-StandInTable',
        'Get-Service',
        'Get-Printer', 'Remove-Printer', 'Set-Printer',
        'Get-PrinterDriver', 'Remove-PrinterDriver', 'Get-PrinterPort', 'Remove-PrinterPort',
        'Get-NetIPInterface', 'Set-NetIPInterface', 'Set-DnsClientServerAddress'
    )
}
