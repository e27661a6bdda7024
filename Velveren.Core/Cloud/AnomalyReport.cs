using System.Globalization;

namespace Velveren.Core.Cloud;

/// <summary>Ergebnis des Anomalie-Checks nach einem Cloud-Backup.</summary>
public sealed class AnomalyReport
{
    public static class Limits
    {
        /// <summary>
        /// Both ratio limits must hold together for a mass-change finding, so a large rewrite on
        /// its own is not enough.
        /// </summary>
        public const double ChangedRatio = 0.40;        // ≥ 40 % der Daten neu geschrieben …
        public const double DeletedRatio = 0.30;        // … und ≥ 30 % der Dateien verschwunden → verdächtig.
        public const int EntropyJumpMin = 8;            // Mindestzahl an Entropie-Sprüngen …
        public const double EntropyJumpShare = 0.5;     // … und ihr Anteil an den geprüften Dateien.
        /// <summary>
        /// With fewer than 20 files in the previous backup, the report is only a baseline and is
        /// never suspicious.
        /// </summary>
        public const int MinPreviousFiles = 20;         // Eine kleine Vorlage rechnet nichts hoch.
        public const double LowEntropy = 7.0;
        public const double HighEntropy = 7.9;
        public const int SampleBytes = 64 * 1024;       // So viele Bytes vom Dateianfang werden gewertet.
        /// <summary>
        /// Samples shorter than this give no entropy value, so they never count as a jump.
        /// </summary>
        public const int MinSampleBytes = 512;
    }

    public double ChangedRatio { get; init; }
    public double DeletedRatio { get; init; }
    public int EntropyJumps { get; init; }
    public int EntropyChecked { get; init; }
    public bool Baseline { get; init; }          // true → keine Vorlage, kein Urteil
    public bool Suspicious { get; init; }

    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();

    public string Summary => string.Join("; ", Reasons);

    /// <summary>
    /// Bewertung des Anomalie-Schnitts - als reine Funktion für Tests.
    /// </summary>
    public static AnomalyReport Evaluate(long changedBytes, long totalBytes, int deletedFiles,
        int previousFiles, int entropyJumps, int entropyChecked, bool hadPrevious)
    {
        // Zero totals give a ratio of 0 rather than a division by zero.
        var ratio = totalBytes > 0 ? (double)changedBytes / totalBytes : 0;
        var deletedRatio = previousFiles > 0 ? (double)deletedFiles / previousFiles : 0;

        if (!hadPrevious || previousFiles < Limits.MinPreviousFiles)
        {
            // Ohne oder mit zu kleiner Vorlage gibt es kein Urteil.
            return new AnomalyReport { ChangedRatio = ratio, DeletedRatio = deletedRatio,
                EntropyJumps = entropyJumps, EntropyChecked = entropyChecked, Baseline = true };
        }

        var massRewrite = ratio >= Limits.ChangedRatio;
        var massDelete = deletedRatio >= Limits.DeletedRatio;

        // Both the count and the share are needed. For example, 8 jumps among 16 checked files is
        // a share of 0.5, which is suspicious, while 7 jumps is never suspicious.
        var jumpShare = entropyJumps >= Limits.EntropyJumpMin
            ? (double)entropyJumps / Math.Max(entropyChecked, 1) >= Limits.EntropyJumpShare
            : false;

        var reasons = new List<string>();
        if (jumpShare)
            reasons.Add($"{entropyJumps} zuvor lesbare Dateien enthalten jetzt " +
                $"verschlüsselt wirkende Daten.");
        if (massRewrite && massDelete)
            reasons.Add($"{Percent(ratio)} der Daten wurden neu geschrieben " +
                $"und {Percent(deletedRatio)} der Dateien sind verschwunden.");

        return new AnomalyReport
        {
            ChangedRatio = ratio,
            DeletedRatio = deletedRatio,
            EntropyJumps = entropyJumps,
            EntropyChecked = entropyChecked,
            Suspicious = reasons.Count > 0,
            Reasons = reasons,
        };
    }

    static string Percent(double ratio) =>
        Math.Round(ratio * 100).ToString("0", CultureInfo.InvariantCulture) + " %";   // 40,4 % wäre Rauschen

    /// <summary>Shannon-Entropie der ersten Datei-Bytes - eine Heuristik, die
    /// auch unauffällige Verschlüsselung nicht sicher erkennt. Kleine Dateien
    /// werden nicht gewertet: ihre Entropie schwankt zu stark.</summary>
    public static double? Entropy(ReadOnlySpan<byte> data)
    {
        var n = Math.Min(data.Length, Limits.SampleBytes);
        if (n < Limits.MinSampleBytes) return null;

        // The 256 counters live on the stack, one per byte value, so nothing is allocated on the
        // heap.
        Span<int> counts = stackalloc int[256];
        for (var i = 0; i < n; i++) counts[data[i]]++;
        double entropy = 0, size = n;
        foreach (var c in counts)
        {
            if (c == 0) continue;
            var p = c / size;
            // The result lies between 0 and 8 bits per byte. Only the counts matter, not the byte
            // order.
            entropy -= p * Math.Log2(p);
        }
        return entropy;
    }
}
