using System;
using System.Globalization;
using Norrinix.Launcher.Localization;

namespace Norrinix.Launcher.ViewModels;

public static class Formatting
{
    private static CultureInfo Culture => Core.Lang.Culture;

    /// <summary>
    /// Negative byte counts are shown as zero; decimal units, so 1,500,000,000 bytes gives "1.5".
    /// </summary>
    public static string Gigabytes(long bytes) => (Math.Max(0, bytes) / 1e9).ToString("0.0", Culture);

    /// <summary>A human size: megabytes while small, gigabytes once it is one. Install sizes still use
    /// <see cref="Gigabytes"/>, where a GB figure is the intent.</summary>
    public static string Size(long bytes)
    {
        if (bytes < 1_000_000_000L)
        {
            double mb = Math.Max(0, bytes) / 1e6;
            // Below 10 MB one decimal is kept, from there whole megabytes: 2,345,678 gives "2.3
            // MB", 45,600,000 gives "46 MB".
            return mb.ToString(bytes >= 10_000_000L ? "0" : "0.0", Culture) + " MB";
        }

        return Gigabytes(bytes) + " GB";
    }

    /// <summary>A disk size: as <see cref="Size"/> below 10 GB, from there in whole gigabytes, rounded down
    /// unless <paramref name="roundUp"/> is set.</summary>
    public static string DiskSize(long bytes, bool roundUp = false)
    {
        double gb = Math.Max(0, bytes) / 1e9;
        if (gb < 10)
        {
            return Size(bytes);
        }

        // Whole gigabytes with group separators: 12.7e9 bytes gives "12 GB", or "13 GB" with
        // roundUp.
        return (roundUp ? Math.Ceiling(gb) : Math.Floor(gb)).ToString("N0", Culture) + " GB";
    }

    public static string Megabytes(long bytes) => (Math.Max(0, bytes) / 1e6).ToString("0.0", Culture);

    public static string Speed(double bytesPerSecond) => (Math.Max(0, bytesPerSecond) / 1e6).ToString("0.0", Culture) + " MB/s";

    public static string Count(long value) => value.ToString("N0", Culture);

    public static string Fraction(long done, long total) => Count(done) + " / " + Count(total);

    /// <summary>
    /// Italian uses "file" for both singular and plural, so only the other branch picks a plural
    /// form.
    /// </summary>
    public static string Files(long count) => Core.Lang.IsItalian ? Count(count) + " file" : count == 1 ? "1 file" : Count(count) + " files";

    public static string FilesFraction(long done, long total) => Count(done) + " / " + Files(total);

    public static string Days(long count) => UiText.Days(count);

    /// <summary>A whole percentage. 100 only when all present; otherwise at most 99, so the 100 label, the
    /// completion state and authoritative presence can never disagree.</summary>
    public static int Percent(long done, long total)
    {
        if (total <= 0)
        {
            return 0;
        }

        // Done is clamped into 0..total, so a count past the total cannot exceed 100 and a
        // negative one gives 0.
        double value = 100.0 * Math.Clamp(done, 0, total) / total;
        // Rounding alone would turn 999 of 1000 into 100, so anything short of complete is capped
        // at 99.
        return done < total ? Math.Min(99, (int)Math.Round(value, MidpointRounding.AwayFromZero)) : 100;
    }

    public static string Remaining(TimeSpan? remaining)
    {
        if (remaining is null || remaining.Value < TimeSpan.Zero)
        {
            return "—";
        }

        var duration = remaining.Value;
        // Under a minute gets its own wording rather than "0 min" or "1 min".
        if (duration.TotalSeconds < 60)
        {
            return UiText.LessThanOneMinute;
        }

        // Minutes are rounded up so the estimate never undershoots: 61 seconds shows as 2 min.
        int minutes = (int)Math.Ceiling(duration.TotalMinutes);
        string prefix = UiText.About;
        if (minutes < 60)
        {
            return prefix + minutes.ToString(Culture) + " min";
        }

        int hours = minutes / 60;
        int extraMinutes = minutes % 60;
        // From 48 hours on, days are shown instead, rounded to the nearest whole day.
        if (hours >= 48)
        {
            return prefix + Days((int)Math.Round(duration.TotalDays));
        }

        // Exact hours drop the minute part: 120 minutes gives "2 h", 135 gives "2 h 15 min".
        return extraMinutes == 0 ? prefix + hours.ToString(Culture) + " h" : prefix + hours.ToString(Culture) + " h " + extraMinutes.ToString(Culture) + " min";
    }

    public static string Date(DateTimeOffset value) => Core.LocalFormat.Date(value);

    /// <summary>The human-facing release number: everything before its first hyphen, so a pre-release shows as
    /// 0.1.0 rather than 0.1.0-pre.1.</summary>
    public static string ShortRelease(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return "—";
        }

        int index = version.IndexOf('-', StringComparison.Ordinal);
        // A leading hyphen (index 0) would leave an empty string, so the whole version is returned
        // instead.
        return index > 0 ? version[..index] : version;
    }

    /// <summary>The first visible character of a character name, taken as a text element so a character
    /// outside the basic plane is not cut in half.</summary>
    public static string Initial(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            // Blank names fall back to a fixed initial, so the result is never empty.
            return "R";
        }

        var info = new StringInfo(name.Trim());
        return info.SubstringByTextElements(0, 1).ToUpper(Culture);
    }
}
