/*
 * Yields the registry Uninstall keys to scan: four fixed machine and current-user entries, then
 * any from GetAdditionalUninstallLocations, produced lazily as the caller enumerates.
 */
using Microsoft.Win32;
using System.Text.Json;

internal partial class Program
{
    private static IEnumerable<UninstallLocation> GetUninstallLocations()
    {
        yield return new UninstallLocation(RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM64", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "", "", "", true);
        yield return new UninstallLocation(RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM32", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "", "", "", true);
        yield return new UninstallLocation(RegistryHive.CurrentUser, RegistryView.Registry64, "HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "", "", "", true);
        // Unlike HKLM32, which uses the 32-bit view, this entry stays in the 64-bit view and names
        // the WOW6432Node path directly.
        yield return new UninstallLocation(RegistryHive.CurrentUser, RegistryView.Registry64, "HKCU32", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", "", "", "", true);
        // Extra locations are fetched only after the four fixed entries have been consumed.
        foreach (UninstallLocation location in GetAdditionalUninstallLocations())
        {
            yield return location;
        }
    }
}
