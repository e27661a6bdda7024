namespace Velveren.Core.M365;

/// <summary>Auswahl einer Wiederherstellung: Pfade gegen die Auswahl abgleichen.</summary>
public static class Selection {
  /// <summary>
  /// <paramref name="paths"/> ist die Auswahl: Ordner enden auf '/',
  /// Blätter sind exakte Pfade; <c>null</c> wählt alles aus.
  /// </summary>
  public static bool IsSelected(string path, ISet<string>? paths) {
    if (paths is null) return true;
    if (paths.Contains(path)) return true;
    // A folder entry matches by prefix, so "Docs/" selects "Docs/x.txt" but not "Docs2/x.txt".
    // Entries without a trailing '/' match only exactly.
    return paths.Any(p => p.EndsWith('/') && path.StartsWith(p, StringComparison.Ordinal));
  }
}
