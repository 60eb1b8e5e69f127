# Stand-in for the site's desktop broker and its directory, which can't be had here: a plain script
# module with only the commands that RemotePCAccess.ps1 and SaveConfigAsMetadata.ps1 call. It keeps
# all their data in the JSON file named by the environment variable BROKER_DATA:
#   OUs            directory OUs, by name
#   Groups         directory groups: Name, Members (user names)
#   Computers      directory computers: Name, OU
#   Sessions       users' sessions: Machine, User
#   Catalogs       Name, Metadata
#   DesktopGroups  Name, PublishedName, Metadata
#   Machines       Name, Catalog, DesktopGroup, AssignedUser, PublishedName
# Each command reads the file and each change writes it back.

function Read-StandInData {
    Get-Content -Raw -Path $env:BROKER_DATA | ConvertFrom-Json -AsHashtable
}

function Write-StandInData($Data) {
    $Data | ConvertTo-Json -Depth 10 | Set-Content -Path $env:BROKER_DATA
}

function Find-StandInItem([string]$List, [string]$Name, $Data = (Read-StandInData)) {
    $Data[$List] | Where-Object { $_.Name -eq $Name } | Select-Object -First 1
}

function Add-StandInItem([string]$List, [hashtable]$Item) {
    $data = Read-StandInData
    $data[$List] = @($data[$List]) + $Item
    Write-StandInData $data
    $Item
}

function Set-StandInItem([string]$List, [string]$Name, [hashtable]$Values) {
    $data = Read-StandInData
    $item = Find-StandInItem $List $Name $data
    if (-not $item) { throw "$List has no item named '$Name'." }
    foreach ($key in $Values.Keys) { $item[$key] = $Values[$key] }
    Write-StandInData $data
}

function Get-DirectoryOU([string]$Name) {
    (Read-StandInData).OUs | Where-Object { $_ -eq $Name }
}

function Get-DirectoryGroup([string]$Name) { Find-StandInItem Groups $Name }

function Get-DirectoryComputer([string]$Name) { Find-StandInItem Computers $Name }

function Get-BrokerSession { (Read-StandInData).Sessions }

function Get-BrokerCatalog([string]$Name) { Find-StandInItem Catalogs $Name }

function New-BrokerCatalog([string]$Name) { Add-StandInItem Catalogs @{ Name = $Name; Metadata = @{} } }

function Set-BrokerCatalog([string]$Name, [hashtable]$Metadata) {
    Set-StandInItem Catalogs $Name @{ Metadata = $Metadata }
}

function Get-BrokerDesktopGroup([string]$Name) { Find-StandInItem DesktopGroups $Name }

function New-BrokerDesktopGroup([string]$Name) {
    Add-StandInItem DesktopGroups @{ Name = $Name; PublishedName = $Name; Metadata = @{} }
}

function Set-BrokerDesktopGroup([string]$Name, [string]$PublishedName, [hashtable]$Metadata) {
    Set-StandInItem DesktopGroups $Name @{ PublishedName = $PublishedName; Metadata = $Metadata }
}

function Get-BrokerMachine([string]$Name) { Find-StandInItem Machines $Name }

function New-BrokerMachine([string]$Name, [string]$CatalogName) {
    if (-not (Get-BrokerCatalog $CatalogName)) { throw "There is no catalog named '$CatalogName'." }
    Add-StandInItem Machines @{ Name = $Name; Catalog = $CatalogName }
}

function Set-BrokerMachine([string]$Name, [string]$DesktopGroupName, [string]$AssignedUser, [string]$PublishedName) {
    if (-not (Get-BrokerDesktopGroup $DesktopGroupName)) { throw "There is no desktop group named '$DesktopGroupName'." }
    Set-StandInItem Machines $Name @{ DesktopGroup = $DesktopGroupName; AssignedUser = $AssignedUser; PublishedName = $PublishedName }
}

Export-ModuleMember -Function Get-DirectoryOU, Get-DirectoryGroup, Get-DirectoryComputer, Get-BrokerSession,
    Get-BrokerCatalog, New-BrokerCatalog, Set-BrokerCatalog, Get-BrokerDesktopGroup, New-BrokerDesktopGroup,
    Set-BrokerDesktopGroup, Get-BrokerMachine, New-BrokerMachine, Set-BrokerMachine
