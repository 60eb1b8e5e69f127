# Run once per start by the Remote PC Access service, before the first run of RemotePCAccess.ps1,
# with the settings of RemotePCAccessConfig.xml prepended as variables. Makes sure the catalog and
# the desktop group exist on the broker and records the settings as metadata on both.

$metadata = @{
    CatalogName               = $catName
    DesktopGroup              = $grpName
    DesktopGroupPublishedName = $publishedName
    PublishMachineNames       = [string]$publishMachineNames
    MachinesIncluded          = $machinesIncluded -join ';'
    MachinesExcluded          = $machinesExcluded -join ';'
    MachineOU                 = $machineOU -join ';'
    UserSecurityGroup         = $userSG -join ';'
}

if (-not (Get-BrokerCatalog -Name $catName)) { New-BrokerCatalog -Name $catName | Out-Null }
Set-BrokerCatalog -Name $catName -Metadata $metadata

if (-not (Get-BrokerDesktopGroup -Name $grpName)) { New-BrokerDesktopGroup -Name $grpName | Out-Null }
Set-BrokerDesktopGroup -Name $grpName -PublishedName $publishedName -Metadata $metadata
