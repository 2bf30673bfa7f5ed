using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace MireZa.TordeTra.Main;

/// <summary>
/// A network adapter driver shipped beside the service in &lt;base&gt;\&lt;folder&gt;\&lt;amd64|arm64&gt;, with the
/// version of the installed one (WMI) and of the bundled one (its .inf DriverVer line).
/// </summary>
internal static class DriverPackage
{
    public static ArchProc Architecture() =>
        RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? ArchProc.ARM : ArchProc.AMD;

    public static string Folder(string name) =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name, Architecture() == ArchProc.ARM ? "arm64" : "amd64");

    public static Version? BundledVersion(string infPath)
    {
        if (!File.Exists(infPath))
            return null;
        var match = Regex.Match(File.ReadAllText(infPath), @"DriverVer\s*=\s*[^,]*,\s*([\d.]+)");
        return match.Success ? Version.Parse(match.Groups[1].Value) : null;
    }

    public static Version? InstalledVersion(string deviceName)
    {
        using var searcher = new ManagementObjectSearcher(
            $"SELECT DriverVersion FROM Win32_PnPSignedDriver WHERE DeviceName LIKE '%{deviceName}%'");
        foreach (var driver in searcher.Get())
            if (Version.TryParse(driver["DriverVersion"]?.ToString(), out var version))
                return version;
        return null;
    }
}
