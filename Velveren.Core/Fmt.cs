/*
 * Turns byte counts, durations, transfer rates and timestamps into display strings, and builds
 * file-name-safe slugs. Numbers use the invariant culture, so decimals always use a point.
 * Relative times from Ago are German phrases. The methods are independent; the only shared state
 * is the compiled slug regex.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Velveren.Core;

public static class Fmt
{
    public static string HumanSize(long n)
    {
        double v = n;
        // Each unit step divides by 1024. For example, 1536 fails the check at B, becomes 1.5 and
        // returns "1.5 KB". Values still at 1024 or more after TB fall through to PB.
        foreach (var u in new[] { "B", "KB", "MB", "GB", "TB" })
        {
            // Plain bytes show no decimals, and larger units show one.
            if (v < 1024) return u == "B"
                ? string.Create(CultureInfo.InvariantCulture, $"{v:F0} {u}")
                : string.Create(CultureInfo.InvariantCulture, $"{v:F1} {u}");
            v /= 1024;
        }
        return string.Create(CultureInfo.InvariantCulture, $"{v:F1} PB");
    }

    public static string Volume(long b)
    {
        double v = b;
        // The thresholds are 2^40 and 2^30. Anything under a gigabyte is shown in MB, so 524288
        // gives "0.5 MB".
        if (v >= 1099511627776) return string.Create(CultureInfo.InvariantCulture, $"{v / 1099511627776:F2} TB");
        if (v >= 1073741824) return string.Create(CultureInfo.InvariantCulture, $"{v / 1073741824:F2} GB");
        return string.Create(CultureInfo.InvariantCulture, $"{v / 1048576:F1} MB");
    }

    public static string Duration(double s)
    {
        // From 90 seconds up, the value is rounded to whole minutes, so 120 s gives "2 min". Below
        // that it stays in seconds with one decimal.
        if (s >= 90) return $"{(int)Math.Round(s / 60)} min";
        return $"{s.ToString("F1", CultureInfo.InvariantCulture)} s";
    }

    /// <summary>
    /// A zero or negative duration yields a dash instead of dividing by zero.
    /// </summary>
    public static string Speed(long bytes, double seconds) =>
        seconds <= 0 ? "–" : $"{(bytes / seconds / 1048576).ToString("F1", CultureInfo.InvariantCulture)} MB/s";

    /// <summary>
    /// Unparseable input returns null instead of throwing.
    /// </summary>
    public static DateTimeOffset? ParseISO(string s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;

    public static string Iso(DateTimeOffset d) =>
        d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public static string Ago(DateTimeOffset d, DateTimeOffset? now = null)
    {
        // A d later than now gives a negative difference, which lands in "gerade eben".
        double s = ((now ?? DateTimeOffset.UtcNow) - d).TotalSeconds;
        if (s < 60) return "gerade eben";
        if (s < 3600) return $"vor {(int)(s / 60)} Min.";
        if (s < 86400) return $"vor {(int)(s / 3600)} Std.";
        int days = (int)(s / 86400);
        // Days are truncated, so 1.9 days reads as "gestern" and 2 days as "vor 2 Tagen".
        return days == 1 ? "gestern" : $"vor {days} Tagen";
    }

    /// <summary>
    /// Matches runs of anything other than word characters, dots and hyphens.
    /// </summary>
    private static readonly Regex SlugPattern = new(@"[^\w.\-]+", RegexOptions.Compiled);

    public static string Slugify(string name)
    {
        // Each forbidden run becomes one hyphen, then outer hyphens and dots are stripped. For
        // example, "  My Docs! " becomes "My-Docs-" and then "My-Docs".
        string s = SlugPattern.Replace(name.Trim(), "-").Trim('-', '.');
        // Falls back to "backup" when nothing usable remains.
        return s.Length == 0 ? "backup" : s;
    }
}
