/*
 * Pairs a cloud backup's manifest with the anomaly report computed for it.
 */
namespace Velveren.Core.Cloud;

public sealed record SnapshotResult(CloudManifest Manifest, AnomalyReport Anomaly);
