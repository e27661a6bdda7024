/*
 * Shows a flat list of restore-point files as a folder tree, deriving the folders from
 * '/'-separated path prefixes on every rebuild instead of storing a tree. The current folder is a
 * prefix ending in '/', or empty for the root. Build filters the files by that prefix, turns the
 * next path segment into folder rows with summed sizes, and lists the files that sit directly
 * inside. Ticks edit the shared selection set and report each change through the changed callback.
 * The preview button awaits the fetch delegate and opens the returned local path with the shell.
 */
using System.Diagnostics;
using Velveren.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Velveren.App;

/// <summary>One file of a restore point.</summary>
public sealed record RestoreFileItem(string Path, long Size);

/// <summary>
/// The file tree of a restore point, one folder at a time: folders open on click, a tick selects a
/// file or a whole folder (stored as its path with a trailing '/'), and the eye fetches a file for
/// preview and opens it. The selection set belongs to the sheet; empty means everything.
/// </summary>
public sealed class RestoreFileBrowser : UserControl
{
    /// <summary>
    /// The caller's own set: this control only adds and removes entries and never replaces the set.
    /// </summary>
    private readonly HashSet<string> _selection;
    /// <summary>
    /// Yields a local file path, or null, in which case nothing is opened.
    /// </summary>
    private readonly Func<string, Task<string?>> _fetchPreview;
    private readonly Action _changed;
    private List<RestoreFileItem> _files = [];
    private string _folder = "";
    private string? _message;

    public RestoreFileBrowser(HashSet<string> selection, Func<string, Task<string?>> fetchPreview, Action changed)
    {
        _selection = selection;
        _fetchPreview = fetchPreview;
        _changed = changed;
        Build();
    }

    /// <summary>
    /// Returns to the root and clears the message; the selection is kept as it is.
    /// </summary>
    public void SetFiles(List<RestoreFileItem> files)
    {
        _files = files;
        _folder = "";
        _message = null;
        Build();
    }

    private void Build()
    {
        var rows = Ui.VStack(2);
        var head = Ui.HStack(8);
        if (_folder.Length > 0)
            head.Children.Add(Ui.IconButton("\uE74A", () => Open(ParentOf(_folder)), "Eine Ebene höher"));
        head.Children.Add(Ui.Label(_folder.Length == 0 ? "Alle Dateien" : _folder, 12, Ui.MutedColor, mono: true));
        head.Children.Add(Ui.Label(_selection.Count == 0 ? "· nichts gewählt = alles" : $"· {_selection.Count} gewählt", 11, Ui.DimColor));
        foreach (var child in head.Children.OfType<FrameworkElement>()) child.VerticalAlignment = VerticalAlignment.Center;

        // This is an ordinal prefix match; at the root the prefix is empty and every file matches.
        var inFolder = _files.Where(f => f.Path.StartsWith(_folder, StringComparison.Ordinal)).ToList();
        // For example, in folder "docs/", the path "docs/a/b.txt" leaves the rest "a/b.txt" and
        // yields the subfolder "docs/a/". Distinct collapses the many files that share one
        // subfolder.
        var folders = inFolder.Select(f => f.Path[_folder.Length..]).Where(rest => rest.Contains('/'))
            .Select(rest => _folder + rest[..(rest.IndexOf('/') + 1)]).Distinct().Order(StringComparer.Ordinal);
        foreach (var folder in folders)
        {
            // The folder size sums every file below it at any depth, not just its direct children.
            var size = inFolder.Where(f => f.Path.StartsWith(folder, StringComparison.Ordinal)).Sum(f => f.Size);
            var icon = new FontIcon { Glyph = "\uE8B7", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            var open = new HyperlinkButton { Content = Ui.HStack(6, icon, new TextBlock { Text = NameOf(folder) }), Padding = new Thickness(2, 0, 2, 0) };
            open.Click += (_, _) => Open(folder);
            rows.Children.Add(Row(folder, open, size, null));
        }
        // Files with no further '/' after the prefix are the direct children of the current
        // folder.
        foreach (var file in inFolder.Where(f => !f.Path[_folder.Length..].Contains('/')).OrderBy(f => f.Path, StringComparer.Ordinal))
            rows.Children.Add(Row(file.Path, Ui.Label(NameOf(file.Path), 12.5), file.Size,
                Ui.IconButton("\uE7B3", () => _ = PreviewAsync(file.Path), "Vorschau")));
        // The "Keine Dateien" note appears only when the whole list is empty, not when one folder
        // is.
        if (_files.Count == 0) rows.Children.Add(Ui.Label("Keine Dateien.", 12, Ui.DimColor));

        var panel = Ui.VStack(8, head, new ScrollViewer { Content = rows, MaxHeight = 420 });
        if (_message is not null) panel.Children.Add(Ui.Label(_message, 11.5, Ui.BadColor, wrap: true));
        Content = panel;
    }

    private Grid Row(string path, FrameworkElement name, long size, FrameworkElement? action)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        // Folder rows pass their path with the trailing '/', so ticking a folder and ticking a
        // file create separate entries in the set.
        var tick = Ui.DarkCheck("", _selection.Contains(path), on =>
        {
            // Ticking a folder leaves any entries for the files inside it untouched.
            if (on) _selection.Add(path); else _selection.Remove(path);
            _changed();
            // Rebuilt so the count in the header follows the change.
            Build();
        });
        grid.Children.Add(tick);
        name.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        var sizeLabel = Ui.Label(Fmt.HumanSize(size), 11, Ui.DimColor, mono: true);
        sizeLabel.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(sizeLabel, 2);
        grid.Children.Add(sizeLabel);
        if (action is not null)
        {
            Grid.SetColumn(action, 3);
            grid.Children.Add(action);
        }
        return grid;
    }

    private void Open(string folder)
    {
        _folder = folder;
        Build();
    }

    private async Task PreviewAsync(string path)
    {
        _message = null;
        try
        {
            // A null result skips opening; an exception from the fetch or the shell start lands in
            // the message below the list.
            if (await _fetchPreview(path) is { } local)
                Process.Start(new ProcessStartInfo(local) { UseShellExecute = true });
        }
        catch (Exception e) { _message = "Vorschau nicht möglich: " + e.Message; }
        Build();
    }

    /// <summary>
    /// The trailing slash is trimmed first, so "docs/a/" gives "a" and "docs/a/b.txt" gives
    /// "b.txt".
    /// </summary>
    private static string NameOf(string path) => path.TrimEnd('/').Split('/')[^1];

    /// <summary>
    /// For example, "docs/a/" trims to "docs/a", the cut is at 4, and the result is "docs/". For
    /// "docs/" there is no slash left, so the result is "", the root.
    /// </summary>
    private static string ParentOf(string folder)
    {
        var trimmed = folder.TrimEnd('/');
        var cut = trimmed.LastIndexOf('/');
        return cut < 0 ? "" : trimmed[..(cut + 1)];
    }
}
