/*
 * Detects downgrades by comparing the numeric prefixes of manifest version strings, and an
 * unparseable version never counts as a downgrade.
 */
namespace Ixrezo.Distribution;

public static class ReleaseTransitions
{
    public static bool IsDowngrade(ReleaseManifest previous,ReleaseManifest next)
    {
        Version? from=ParseVersion(previous.Version),to=ParseVersion(next.Version);
        return from!=null && to!=null && to<from;
    }
    internal static Version? ParseVersion(string s)
    {
        // Keeps the leading digits and dots, drops trailing dots and pads a lone number, e.g.
        // "2rc1" becomes "2.0" and "1.4." becomes "1.4".
        string value=new(s.TakeWhile(c=>char.IsAsciiDigit(c) || c=='.').ToArray());value=value.TrimEnd('.');if(!value.Contains('.'))value+=".0";
        return Version.TryParse(value,out Version? version)?version:null;
    }
}
