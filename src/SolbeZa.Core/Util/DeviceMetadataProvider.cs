/*
 * Builds the description of this PC from the environment. The model and manufacturer come from the
 * BIOS description and are left null when they can't be read, while every other field comes from
 * the runtime.
 */
using System.Globalization;

namespace SolbeZa.Core.Util;

public sealed record DeviceMetadata(string Platform, string DeviceName, string? DeviceModel, string OsVersion,
    string? DeviceManufacturer, string Region, string Language);

/// <summary>What the backend is told about this PC when it is linked.</summary>
public static class DeviceMetadataProvider
{
    public static DeviceMetadata GetCurrent() => new(
        "windows",
        Environment.MachineName,
        ReadHardwareValue("SystemProductName", "product_name"),
        Environment.OSVersion.VersionString,
        ReadHardwareValue("SystemManufacturer", "sys_vendor"),
        RegionInfo.CurrentRegion.TwoLetterISORegionName,
        CultureInfo.CurrentUICulture.Name);

    // The BIOS description: the registry on Windows, /sys/class/dmi/id elsewhere.
    private static string? ReadHardwareValue(string registryName, string dmiName)
    {
        // Any failure, such as a missing registry key, a missing DMI file or no permission to read
        // it, gives null, so these two fields never make GetCurrent fail.
        try
        {
            var value = OperatingSystem.IsWindows()
                ? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", registryName, null) as string
                : File.ReadAllText(Path.Combine("/sys/class/dmi/id", dmiName));
            // A blank value counts as absent, and trimming drops the trailing newline that the DMI
            // files end with.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch { return null; }
    }
}
