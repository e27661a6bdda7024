/*
 * Turns the JSON object of the overview endpoint into an immutable AppOverview that holds the
 * account, plan, KPI counters, daily buckets, project stats, devices and events. Parse reads each
 * section in turn. Where a helper yields null, required strings become "" and numbers become 0,
 * while optional fields stay null. Device.IsMobile classifies a device from Platform when present
 * and otherwise from the OS string of its app info.
 */
using System.Text.Json.Nodes;

namespace Velveren.Core.Cloud;

/// <summary>
/// Pro-Übersicht einer App – DER Cloud-Endpoint GET /api/overview.
///
/// KPIs = Aggregat ALLER Aktivität (alle Geräte + Besucher), NICHT die Historie des
/// angemeldeten Geräts – die steht pro Gerät in History.
/// BytesMobile liegt optional im Bucketblatt (null auf alten Blättern → robust als "nicht
/// bekannt" behandeln). GERÄTE MIT 'platform' gibt's erst ab DEVICE_SYNC_VERSION 2 – im
/// Zweifel app.os-Heuristik.
/// </summary>
public sealed class AppOverview
{
    public string Account { get; init; } = "";
    public string? Plan { get; init; }

    public sealed record Kpis(int Runs, int Ok, int Errors,
        long Bytes, int Devices, int Online, int Projects, double LastAt);

    /// <summary>
    /// In Parse, Bytes falls back to 0 but BytesMobile is passed through as read, so a real zero
    /// stays distinct from an unknown value.
    /// </summary>
    public sealed record Daily(string Day, long Bytes, long? BytesMobile, int Ok, int Error);

    public sealed record ProjectStat(string Name, int Runs, long Bytes, string LastState, double LastAt);

    public sealed class Device
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string? Platform { get; init; }
        public bool Online { get; init; }
        public double LastSeen { get; init; }
        public AppInfo? App { get; init; }
        public IReadOnlyList<HistoryItem>? History { get; init; }

        /// <summary>Platform bevorzugt (ab v2); sonst os-Heuristik (ältere Geräte).</summary>
        public bool IsMobile
        {
            get
            {
                // Any non-empty Platform decides alone and the comparison is case-sensitive:
                // "mobile" gives true, while every other value gives false even when the app's OS
                // names iOS.
                if (!string.IsNullOrEmpty(Platform)) return Platform == "mobile";
                // Lowercasing makes the prefix test case-insensitive, so "iPadOS" becomes "ipados"
                // and counts as mobile. A missing App or Os becomes "" and gives false.
                var os = (App?.Os ?? "").ToLowerInvariant();
                return os.StartsWith("ios") || os.StartsWith("ipados");
            }
        }
    }

    public sealed record AppInfo(string? Version, string? Os);

    public sealed record HistoryItem(string? ProjectName, string? State, string? When,
        string? Detail, double? AtEpoch, long? SizeBytes);

    public sealed record Event(string Kind, string Text, string? Device, double Ts);

    /// <summary>
    /// These defaults give an instance built without Parse zeroed KPIs and empty lists instead of
    /// nulls.
    /// </summary>
    public Kpis KpisData { get; init; } = new Kpis(0, 0, 0, 0, 0, 0, 0, 0);
    public IReadOnlyList<Daily> DailyData { get; init; } = Array.Empty<Daily>();
    public IReadOnlyList<ProjectStat> Projects { get; init; } = Array.Empty<ProjectStat>();
    public IReadOnlyList<Device> Devices { get; init; } = Array.Empty<Device>();
    public IReadOnlyList<Event> Events { get; init; } = Array.Empty<Event>();

    /// <summary>
    /// Each Select ends in ToList, so every list is built once here and later enumeration does not
    /// re-run the JSON reads.
    /// </summary>
    internal static AppOverview Parse(JsonObject json)
    {
        // The kpis object is fetched once and every counter below reads from it, each defaulting
        // to 0 when missing.
        var k = json.Obj("kpis");
        return new AppOverview
        {
            Account = json.Str("account") ?? "",
            Plan = json.Str("plan"),
            KpisData = new Kpis(
                Runs: k.Int("runs") ?? 0, Ok: k.Int("ok") ?? 0, Errors: k.Int("errors") ?? 0,
                Bytes: k.Long("bytes") ?? 0, Devices: k.Int("devices") ?? 0,
                Online: k.Int("online") ?? 0, Projects: k.Int("projects") ?? 0,
                LastAt: k.Dbl("lastAt") ?? 0),
            DailyData = json.Arr("daily").Objects().Select(d => new Daily(
                d.Str("day") ?? "", d.Long("bytes") ?? 0, d.Long("bytesMobile"),
                d.Int("ok") ?? 0, d.Int("error") ?? 0)).ToList(),
            Projects = json.Arr("projects").Objects().Select(p => new ProjectStat(
                p.Str("name") ?? "", p.Int("runs") ?? 0, p.Long("bytes") ?? 0,
                p.Str("lastState") ?? "", p.Dbl("lastAt") ?? 0)).ToList(),
            Devices = json.Arr("devices").Objects().Select(d =>
            {
                var app = d.Obj("app");
                // History is left null when this yields null, so an absent history stays distinct
                // from an empty list, and every field of an item keeps its nullable value.
                var history = d.Arr("history");
                return new Device
                {
                    Id = d.Str("id") ?? "", Name = d.Str("name") ?? "",
                    Platform = d.Str("platform"),
                    Online = d.Bool("online") ?? false, LastSeen = d.Dbl("lastSeen") ?? 0,
                    App = app is null ? null
                        : new AppInfo(app.Str("version"), app.Str("os")),
                    History = history is null ? null
                        : history.Objects().Select(h => new HistoryItem(
                            h.Str("projectName"), h.Str("state"), h.Str("when"),
                            h.Str("detail"), h.Dbl("atEpoch"), h.Long("sizeBytes")))
                            .ToList(),
                };
            }).ToList(),
            Events = json.Arr("events").Objects().Select(e => new Event(
                e.Str("kind") ?? "", e.Str("text") ?? "", e.Str("device"),
                e.Dbl("ts") ?? 0)).ToList(),
        };
    }
}
