# Stands in for what only Windows has, for scripts run through the powershell.exe stand-in in this folder:
#  - the AppX cmdlets Add-AppxProvisionedPackage, Get-AppxProvisionedPackage, Remove-AppxProvisionedPackage,
#    Get-AppxPackage and Remove-AppxPackage. Their state is one package list, kept in windows/appx.json under the
#    process's current directory; each entry says whether the package is installed for the users, provisioned, or both.
#  - the WinRT type Windows.Networking.Connectivity.NetworkInformation (with ConnectionProfile, ConnectionCost and
#    NetworkCostType). It keeps no state: the connection cost comes from the environment variable NETWORK_COST
#    (Unrestricted when unset, otherwise a NetworkCostType name such as Fixed or Variable).

Set-StrictMode -Version 3.0

$script:StateDir = Join-Path ([System.Environment]::CurrentDirectory) 'windows'
$script:AppxStateFile = Join-Path $script:StateDir 'appx.json'

#region WinRT Windows.Networking.Connectivity

# Compiled into an assembly named Windows.Networking.Connectivity, and handed out when that assembly is asked for,
# so that both [Windows.Networking.Connectivity.NetworkInformation] and the Windows form
# [Windows.Networking.Connectivity.NetworkInformation, Windows.Networking.Connectivity, ContentType=WindowsRuntime]
# resolve.
$script:ConnectivitySource = @'
using System;
using System.Reflection;

namespace Windows.Networking.Connectivity
{
    public enum NetworkCostType
    {
        Unknown = 0,
        Unrestricted = 1,
        Fixed = 2,
        Variable = 3
    }

    public sealed class ConnectionCost
    {
        internal ConnectionCost(NetworkCostType networkCostType)
        {
            NetworkCostType = networkCostType;
        }

        public NetworkCostType NetworkCostType { get; }

        public bool Roaming => false;

        public bool OverDataLimit => false;
    }

    public sealed class ConnectionProfile
    {
        internal ConnectionProfile()
        {
        }

        public ConnectionCost GetConnectionCost()
        {
            string value = Environment.GetEnvironmentVariable("NETWORK_COST");
            if (string.IsNullOrEmpty(value))
            {
                return new ConnectionCost(NetworkCostType.Unrestricted);
            }

            NetworkCostType costType;
            if (char.IsLetter(value[0]) && Enum.TryParse(value, true, out costType) && Enum.IsDefined(typeof(NetworkCostType), costType))
            {
                return new ConnectionCost(costType);
            }

            throw new ArgumentException("NETWORK_COST [" + value + "] is not one of " + string.Join(", ", Enum.GetNames(typeof(NetworkCostType))) + ".");
        }
    }

    public static class NetworkInformation
    {
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            return new ConnectionProfile();
        }
    }
}

namespace WindowsStandIns
{
    public static class WindowsRuntimeTypes
    {
        public static void Register()
        {
            Assembly self = typeof(WindowsRuntimeTypes).Assembly;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                string.Equals(new AssemblyName(args.Name).Name, self.GetName().Name, StringComparison.OrdinalIgnoreCase) ? self : null;
        }
    }
}
'@

# Compiling takes a couple of seconds, so the compiled assembly is kept in the temp folder, named after the
# hash of its source.
function Get-ConnectivityAssemblyImage {
    $sha = [System.Security.Cryptography.SHA256]::HashData([System.Text.Encoding]::UTF8.GetBytes($script:ConnectivitySource))
    $cacheFile = Join-Path ([System.IO.Path]::GetTempPath()) ("WindowsStandIns-{0}.dll" -f [Convert]::ToHexString($sha).Substring(0, 16))
    if (Test-Path -LiteralPath $cacheFile) {
        return , [System.IO.File]::ReadAllBytes($cacheFile)
    }

    $syntaxTree = [Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree]::ParseText($script:ConnectivitySource)
    $references = [System.Collections.Generic.List[Microsoft.CodeAnalysis.MetadataReference]]::new()
    foreach ($assemblyName in 'System.Private.CoreLib', 'System.Runtime') {
        $references.Add([Microsoft.CodeAnalysis.MetadataReference]::CreateFromFile([System.Reflection.Assembly]::Load($assemblyName).Location))
    }
    $options = [Microsoft.CodeAnalysis.CSharp.CSharpCompilationOptions]::new([Microsoft.CodeAnalysis.OutputKind]::DynamicallyLinkedLibrary)
    $compilation = [Microsoft.CodeAnalysis.CSharp.CSharpCompilation]::Create(
        'Windows.Networking.Connectivity', [Microsoft.CodeAnalysis.SyntaxTree[]]@($syntaxTree), $references, $options)
    $stream = [System.IO.MemoryStream]::new()
    $result = $compilation.Emit($stream)
    if (-not $result.Success) {
        throw "Could not compile the Windows.Networking.Connectivity stand-in: $($result.Diagnostics -join '; ')"
    }
    $image = $stream.ToArray()
    $tempFile = "$cacheFile.$PID.tmp"
    [System.IO.File]::WriteAllBytes($tempFile, $image)
    [System.IO.File]::Move($tempFile, $cacheFile, $true)
    return , $image
}

if (-not ('Windows.Networking.Connectivity.NetworkInformation' -as [type])) {
    $connectivity = [System.Reflection.Assembly]::Load((Get-ConnectivityAssemblyImage))
    $connectivity.GetType('WindowsStandIns.WindowsRuntimeTypes')::Register()
}

#endregion

#region AppX

# Entries of windows/appx.json: Name, Publisher, Architecture (as the manifest gives it), Version,
# Installed (installed for the users) and Provisioned (provisioned for new accounts).
function Read-AppxState {
    if (-not (Test-Path -LiteralPath $script:AppxStateFile)) {
        return , [System.Collections.Generic.List[object]]::new()
    }
    $list = [System.Collections.Generic.List[object]]::new()
    foreach ($entry in @(Get-Content -LiteralPath $script:AppxStateFile -Raw | ConvertFrom-Json)) {
        $list.Add($entry)
    }
    return , $list
}

function Write-AppxState([System.Collections.Generic.List[object]] $List) {
    $null = New-Item -ItemType Directory -Path $script:StateDir -Force
    $kept = @($List | Where-Object { $_.Installed -or $_.Provisioned })
    $temp = "$script:AppxStateFile.$PID.tmp"
    ConvertTo-Json -InputObject $kept -Depth 3 | Set-Content -LiteralPath $temp -Encoding utf8
    Move-Item -LiteralPath $temp -Destination $script:AppxStateFile -Force
}

function Get-PackageFullName($Entry) {
    return '{0}_{1}_{2}' -f $Entry.Name, $Entry.Version, $Entry.Architecture
}

function Get-ProvisionedPackageName($Entry) {
    return '{0}_{1}_{2}_~' -f $Entry.Name, $Entry.Version, $Entry.Architecture
}

# Five properties or more make PowerShell print a package as a list, with its "Version : 1.2.3.4" line.
function ConvertTo-AppxPackage($Entry) {
    [pscustomobject]@{
        Name            = $Entry.Name
        Publisher       = $Entry.Publisher
        Architecture    = $Entry.Architecture
        Version         = $Entry.Version
        PackageFullName = Get-PackageFullName $Entry
    }
}

function ConvertTo-AppxProvisionedPackage($Entry) {
    [pscustomobject]@{
        DisplayName = $Entry.Name
        Version     = $Entry.Version
        PackageName = Get-ProvisionedPackageName $Entry
    }
}

# Reads the Identity element of the AppxManifest.xml inside a package (.msix/.appx, a zip).
function Read-PackageIdentity([string] $Path) {
    $zip = [System.IO.Compression.ZipFile]::OpenRead($Path)
    try {
        $manifestEntry = $zip.GetEntry('AppxManifest.xml')
        if ($null -eq $manifestEntry) {
            throw "The package [$Path] has no AppxManifest.xml."
        }
        $reader = [System.IO.StreamReader]::new($manifestEntry.Open())
        try {
            [xml] $manifest = $reader.ReadToEnd()
        }
        finally {
            $reader.Dispose()
        }
    }
    finally {
        $zip.Dispose()
    }

    $identity = $manifest.SelectSingleNode("/*[local-name()='Package']/*[local-name()='Identity']")
    if ($null -eq $identity -or -not $identity.GetAttribute('Name') -or -not $identity.GetAttribute('Version')) {
        throw "The AppxManifest.xml of [$Path] has no Identity with a Name and a Version."
    }
    $architecture = $identity.GetAttribute('ProcessorArchitecture').ToLowerInvariant()
    [pscustomobject]@{
        Name         = $identity.GetAttribute('Name')
        Publisher    = $identity.GetAttribute('Publisher')
        Architecture = $(if ($architecture) { $architecture } else { 'neutral' })
        Version      = ([version] $identity.GetAttribute('Version')).ToString()
    }
}

function Add-AppxProvisionedPackage {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)]
        [switch] $Online,

        [Parameter(Mandatory)]
        [string] $PackagePath,

        [string[]] $DependencyPackagePath,

        [switch] $SkipLicense
    )

    $identities = foreach ($path in @($DependencyPackagePath | Where-Object { $_ }) + $PackagePath) {
        # As on Windows, a relative path is taken from the current directory, and a backslash is
        # part of a file name here, as the programs' Windows paths are on Linux.
        $fullPath = [System.IO.Path]::GetFullPath($path, $PWD.ProviderPath)
        try {
            if (-not [System.IO.File]::Exists($fullPath)) {
                throw "The package file [$fullPath] was not found."
            }
            Read-PackageIdentity $fullPath
        }
        catch {
            $PSCmdlet.ThrowTerminatingError([System.Management.Automation.ErrorRecord]::new(
                $_.Exception, 'PackageUnreadable', [System.Management.Automation.ErrorCategory]::InvalidData, $path))
        }
    }

    $state = Read-AppxState
    foreach ($identity in $identities) {
        $null = $state.RemoveAll([Predicate[object]] { param($entry) $entry.Name -eq $identity.Name })
        # A provisioned package is also installed for the existing accounts.
        $state.Add([pscustomobject]@{
            Name         = $identity.Name
            Publisher    = $identity.Publisher
            Architecture = $identity.Architecture
            Version      = $identity.Version
            Installed    = $true
            Provisioned  = $true
        })
    }
    Write-AppxState $state
}

function Get-AppxProvisionedPackage {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)]
        [switch] $Online
    )

    foreach ($entry in (Read-AppxState)) {
        if ($entry.Provisioned) {
            ConvertTo-AppxProvisionedPackage $entry
        }
    }
}

function Remove-AppxProvisionedPackage {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)]
        [switch] $Online,

        [Parameter(Mandatory, ValueFromPipelineByPropertyName)]
        [string] $PackageName,

        [switch] $AllUsers
    )

    process {
        $state = Read-AppxState
        $entry = $state | Where-Object { $_.Provisioned -and (Get-ProvisionedPackageName $_) -eq $PackageName } | Select-Object -First 1
        if ($null -eq $entry) {
            Write-Error -Message "The provisioned package [$PackageName] was not found." -Category ObjectNotFound -TargetObject $PackageName
            return
        }
        # The copies installed for existing accounts stay.
        $entry.Provisioned = $false
        Write-AppxState $state
    }
}

function Get-AppxPackage {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0)]
        [string] $Name = '*',

        [switch] $AllUsers
    )

    foreach ($entry in (Read-AppxState)) {
        if ($entry.Installed -and $entry.Name -like $Name) {
            ConvertTo-AppxPackage $entry
        }
    }
}

function Remove-AppxPackage {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)]
        [Alias('PackageFullName')]
        [string] $Package,

        [switch] $AllUsers
    )

    process {
        $state = Read-AppxState
        $entry = $state | Where-Object { $_.Installed -and (Get-PackageFullName $_) -eq $Package } | Select-Object -First 1
        if ($null -eq $entry) {
            Write-Error -Message "Deployment failed: the package [$Package] was not found." -Category ObjectNotFound -TargetObject $Package
            return
        }
        # The provisioned copy stays, so new accounts still get the package.
        $entry.Installed = $false
        Write-AppxState $state
    }
}

#endregion

Export-ModuleMember -Function Add-AppxProvisionedPackage, Get-AppxProvisionedPackage, Remove-AppxProvisionedPackage,
    Get-AppxPackage, Remove-AppxPackage
