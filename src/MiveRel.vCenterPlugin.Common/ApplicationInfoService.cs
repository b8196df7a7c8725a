/*
 * Parses the product's assembly version once, when the type is first used, into major, minor,
 * build and revision strings. They are exposed singly or joined as two-, three- or four-part
 * versions, beside fixed product identity strings. Parsing runs in order: the first missing or
 * non-numeric part stops it, and that part and every later one stay "0".
 */
using System;

namespace MiveRel.vCenterPlugin.Common;

public static class ApplicationInfoService
{
    private static readonly string _revision;
    private static readonly string _build;
    private static readonly string _minor;
    private static readonly string _major;
    static ApplicationInfoService()
    {
        var major = "0";
        var minor = "0";
        var build = "0";
        var revision = "0";
        try
        {
            // Splitting on both '.' and '+' keeps build metadata out of the numbers: "2.5.10+abc"
            // gives parts 2, 5, 10 and "abc", so revision stays "0". Re-printing the parsed uint
            // also drops leading zeros, so "07" becomes "7".
            var versionData = ProductBuildInfo.AssemblyVersion.Split(new char[] { '.', '+' });
            if (versionData.Length >= 1 && UInt32.TryParse(versionData[0], out var uintMajor))
            {
                major = uintMajor.ToString();
                if (versionData.Length >= 2 && UInt32.TryParse(versionData[1], out var uintMinor))
                {
                    minor = uintMinor.ToString();
                    if (versionData.Length >= 3 && UInt32.TryParse(versionData[2], out var uintBuild))
                    {
                        build = uintBuild.ToString();
                        if (versionData.Length >= 4 && UInt32.TryParse(versionData[3], out var uintRevision))
                            revision = uintRevision.ToString();
                    }
                }
            }
        }
        catch
        {
            // Resets every part so no partial result survives an exception.
            major = "0";
            minor = "0";
            build = "0";
            revision = "0";
        }
        _major = major;
        _minor = minor;
        _build = build;
        _revision = revision;
    }

    public static string VersionTwoParts => _major + "." + _minor;
    public static string VersionThreeParts => VersionTwoParts + "." + _build;
    public static string VersionFull => VersionThreeParts + "." + _revision;
    public static string Major => _major;
    public static string Minor => _minor;
    public static string Build => _build;
    public static string Revision => _revision;
    public static string ApplicationName => "MiveRel Plugin";
    public static string ApplicationDescription => "MiveRel Client Plugin";
    public static string PlatformType => "vmware";
    public static string VendorName => "MiveRel Software Inc.";
    public static string ApplicationUID => "com.miverel.san_nas.client";
}
