<#
Run by the Remote PC Access service on each timer tick. The service checks its SHA-1, strips its
comments and puts the settings of RemotePCAccessConfig.xml where #INSERTPARMS stands. Each output
line [id]text is logged with that id: below 100 Error, 100-999 Warning, 1000 and above Information.
#>
#INSERTPARMS

foreach ($ou in $machineOU) {
    if (-not (Get-DirectoryOU -Name $ou)) { "[102]Machine OU not found in the directory: $ou" }
}
$members = @()
foreach ($sg in $userSG) {
    $group = Get-DirectoryGroup -Name $sg
    if ($group) { $members += $group.Members } else { "[103]User security group not found in the directory: $sg" }
}

# Each qualifying machine that is not yet in the catalog goes to the user working on it.
foreach ($session in Get-BrokerSession) {
    $machine = $session.Machine
    $user = $session.User

    if (Get-BrokerMachine -Name $machine) { continue }
    if (-not ($machinesIncluded | Where-Object { $machine -like $_ })) { continue }
    if ($machinesExcluded | Where-Object { $machine -like $_ }) { continue }
    if ($machineOU.Count -gt 0) {
        $computer = Get-DirectoryComputer -Name $machine
        if (-not $computer -or $machineOU -notcontains $computer.OU) { continue }
    }
    if ($userSG.Count -gt 0 -and $members -notcontains $user) { continue }

    New-BrokerMachine -Name $machine -CatalogName $catName | Out-Null
    $published = if ($publishMachineNames) { $machine } else { $publishedName }
    Set-BrokerMachine -Name $machine -DesktopGroupName $grpName -AssignedUser $user -PublishedName $published
    "[3000]Machine $machine assigned to user $user and published as $published"
}
