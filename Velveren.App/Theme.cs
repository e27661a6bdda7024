/*
 * Holds the two fixed palettes and the one in use. Apply chooses a palette from a stored
 * appearance name: "light" or "dark" directly, and anything else by the application's requested
 * theme at the moment of the call. Current then serves those colours to the rest of the UI.
 * ElementTheme derives the XAML theme from the palette's IsDark flag, so the built-in controls
 * match the custom colours.
 */
using Microsoft.UI.Xaml;
using Windows.UI;

namespace Velveren.App;

/// <summary>The colours of one appearance, read through <see cref="Ui"/>.</summary>
public sealed record Palette(
    bool IsDark, Color Bg, Color Surface, Color Raised, Color Overlay, Color Text, Color Muted, Color Dim,
    Color Accent, Color Good, Color Warn, Color Bad, Color Field, Color Mobile, Color ShadeBase,
    Color Primary, Color OnPrimary, Color Scrim, double BorderAlpha, double BorderStrongAlpha);

/// <summary>Light and dark appearance; "system" follows the Windows setting.</summary>
public static class Theme
{
    /// <summary>
    /// Text and Primary use the paper colour here and the ink colour in Light, with OnPrimary the
    /// reverse, so text on primary surfaces keeps its contrast in both palettes. The border values
    /// are opacities between 0 and 1.
    /// </summary>
    public static readonly Palette Dark = new(true,
        Bg: Ui.Rgb(0x111110), Surface: Ui.Rgb(0x191816), Raised: Ui.Rgb(0x23221F), Overlay: Ui.Rgb(0x1C1B19),
        Text: Ui.PaperColor, Muted: Ui.Rgb(0xB3B0A6), Dim: Ui.Rgb(0x807E76),
        Accent: Ui.Rgb(0x7DB2FF), Good: Ui.Rgb(0x8FD16A), Warn: Ui.Rgb(0xE9BC52), Bad: Ui.Rgb(0xEF6A52),
        Field: Ui.Rgb(0x1F1E1B), Mobile: Ui.Rgb(0xC69BEB), ShadeBase: Ui.PaperColor,
        Primary: Ui.PaperColor, OnPrimary: Ui.InkColor, Scrim: Color.FromArgb(0x99, 0, 0, 0),
        BorderAlpha: 0.10, BorderStrongAlpha: 0.18);

    public static readonly Palette Light = new(false,
        Bg: Ui.PaperColor, Surface: Ui.Rgb(0xFBFAF7), Raised: Ui.Rgb(0xFFFFFF), Overlay: Ui.Rgb(0xFAF9F5),
        Text: Ui.InkColor, Muted: Ui.Rgb(0x57544C), Dim: Ui.Rgb(0x85827A),
        Accent: Ui.Rgb(0x2F6FE0), Good: Ui.Rgb(0x3E8E2A), Warn: Ui.Rgb(0xB27A0E), Bad: Ui.Rgb(0xC73B25),
        Field: Ui.Rgb(0xFFFFFF), Mobile: Ui.Rgb(0x8A4FC0), ShadeBase: Ui.InkColor,
        Primary: Ui.InkColor, OnPrimary: Ui.PaperColor, Scrim: Color.FromArgb(0x66, 0x14, 0x13, 0x0F),
        BorderAlpha: 0.12, BorderStrongAlpha: 0.22);

    /// <summary>
    /// Starts as Dark, so anything read before Apply runs gets dark colours. Apply is the only
    /// setter, and a later change to the Windows setting is picked up only by the next Apply.
    /// </summary>
    public static Palette Current { get; private set; } = Dark;

    /// <summary>
    /// Computed from Current on every read, so it switches along with Apply.
    /// </summary>
    public static ElementTheme ElementTheme => Current.IsDark ? ElementTheme.Dark : ElementTheme.Light;

    /// <summary>"light", "dark" or "system" (as stored in the preferences).</summary>
    public static void Apply(string appearance) => Current = appearance switch
    {
        "light" => Light,
        "dark" => Dark,
        _ => Application.Current.RequestedTheme == ApplicationTheme.Light ? Light : Dark,
    };
}
