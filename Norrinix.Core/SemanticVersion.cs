/*
 * Parses and orders major.minor.patch versions with optional pre-release and build parts,
 * following Semantic Versioning precedence. Parse refuses over-long input, leading zeros in the
 * core numbers and numeric pre-release identifiers with leading zeros. Build metadata is matched
 * but dropped, so versions that differ only in build compare equal.
 */
namespace Norrinix.Core;

using System.Globalization;
using System.Text.RegularExpressions;

public sealed record SemanticVersion(uint Major, uint Minor, uint Patch, string[] PreRelease) : IComparable<SemanticVersion>
{
    public static SemanticVersion Parse(string? version)
    {
        if (version is null || version.Length > 128)
        {
            throw new InvalidDataException(CoreText.UpdateVersionInvalid);
        }
        Match match = Regex.Match(version,
            @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?\z");
        // The pattern allows digit runs beyond uint range, so TryParse can still fail:
        // "4294967296.0.0" matches the pattern yet throws here.
        if (!match.Success || !uint.TryParse(match.Groups[1].Value, out uint major)
            || !uint.TryParse(match.Groups[2].Value, out uint minor)
            || !uint.TryParse(match.Groups[3].Value, out uint patch))
        {
            throw new InvalidDataException(CoreText.UpdateVersionInvalid);
        }
        string[] preRelease = match.Groups[4].Success ? match.Groups[4].Value.Split('.') : [];
        // A numeric identifier like "01" is refused, while "0" and mixed ones such as "0a" pass.
        if (preRelease.Any(x => x.Length > 1 && x[0] == '0' && x.All(char.IsAsciiDigit)))
        {
            throw new InvalidDataException(CoreText.UpdateVersionInvalid);
        }
        return new SemanticVersion(major, minor, patch, preRelease);
    }

    public int CompareTo(SemanticVersion? other)
    {
        if (other is null)
        {
            return 1;
        }
        int comparison = Major.CompareTo(other.Major);
        if (comparison != 0)
        {
            return comparison;
        }
        comparison = Minor.CompareTo(other.Minor);
        if (comparison != 0)
        {
            return comparison;
        }
        comparison = Patch.CompareTo(other.Patch);
        if (comparison != 0)
        {
            return comparison;
        }
        // A release ranks above any pre-release of the same core version: 1.0.0 > 1.0.0-rc.1.
        if (PreRelease.Length == 0)
        {
            return other.PreRelease.Length == 0 ? 0 : 1;
        }
        if (other.PreRelease.Length == 0)
        {
            return -1;
        }
        for (int i = 0; i < Math.Min(PreRelease.Length, other.PreRelease.Length); i++)
        {
            // NumberStyles.None accepts plain digits only, so an identifier counts as numeric
            // exactly when it is all digits; BigInteger avoids overflow on long runs.
            bool left = System.Numerics.BigInteger.TryParse(PreRelease[i], NumberStyles.None, CultureInfo.InvariantCulture, out System.Numerics.BigInteger x);
            bool right = System.Numerics.BigInteger.TryParse(other.PreRelease[i], NumberStyles.None, CultureInfo.InvariantCulture, out System.Numerics.BigInteger y);
            // Numeric identifiers compare by value and rank below alphanumeric ones: rc.2 < rc.10
            // since 2 < 10, and alpha.1 < alpha.beta.
            comparison = left && right ? x.CompareTo(y)
                : left ? -1
                : right ? 1
                : string.CompareOrdinal(PreRelease[i], other.PreRelease[i]);
            if (comparison != 0)
            {
                return comparison;
            }
        }
        // When all shared identifiers are equal, the longer list ranks higher: 1.0.0-alpha <
        // 1.0.0-alpha.1.
        return PreRelease.Length.CompareTo(other.PreRelease.Length);
    }
}
