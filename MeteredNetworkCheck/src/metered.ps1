# Prints True when the internet connection is metered (its cost type is not Unrestricted, or it is roaming,
# or it is over its data limit), else False. No internet connection prints False.
# Written for Windows PowerShell 5.1, which loads the WinRT type through the ContentType=WindowsRuntime form.

[Windows.Networking.Connectivity.NetworkInformation, Windows.Networking.Connectivity, ContentType = WindowsRuntime] | Out-Null

$connectionProfile = [Windows.Networking.Connectivity.NetworkInformation]::GetInternetConnectionProfile()
$isMetered = $false

if ($null -ne $connectionProfile) {
    $cost = $connectionProfile.GetConnectionCost()
    if ($null -ne $cost) {
        $isMetered = ($cost.NetworkCostType -ne 'Unrestricted') -or $cost.Roaming -or $cost.OverDataLimit
    }
}

Write-Output $isMetered
