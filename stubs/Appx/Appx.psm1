# Stand-in for Windows' Appx module: Get-AppxPackage lists the packages installed under $env:ProgramFiles/WindowsApps,
# one a folder named by the package's full name, with only the Name and PackageFullName properties.
function Get-AppxPackage {
    foreach($folder in Get-ChildItem -Directory (Join-Path $env:ProgramFiles 'WindowsApps')) {
        [xml]$manifest = Get-Content -Raw (Join-Path $folder.FullName 'AppxManifest.xml')
        [pscustomobject]@{ Name = $manifest.Package.Identity.Name; PackageFullName = $folder.Name }
    }
}
