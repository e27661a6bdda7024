/*
 * Static helpers that build WinUI controls styled from the active theme, so every page composes
 * its UI from the same pieces. The color getters read Theme.Current on each access, and each brush
 * getter wraps that color in a new SolidColorBrush. An element therefore keeps the colors of the
 * theme that was current when it was built. The button builders share BaseButton for shape and
 * click wiring, and HoverColors for per-button pointer-over and pressed brushes. StatusPill and
 * Tag map a state or kind to colors. Paper, ink, the pill fills and the mono font are fixed static
 * fields that do not depend on the theme.
 */
using System;
using Velveren.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Velveren.App;

/// <summary>
/// Build helpers shared by every page: buttons, cards, status pills, tags, switches,
/// mono text, …
/// </summary>
public static class Ui
{
    // ----- Current theme -----------------------------------------------------

    public static Color BgColor => Theme.Current.Bg;
    /// <summary>
    /// Each color getter reads Theme.Current when accessed, so callers get the current theme's
    /// value rather than a cached one.
    /// </summary>
    public static Color SurfaceColor => Theme.Current.Surface;
    public static Color RaisedColor => Theme.Current.Raised;
    public static Color OverlayColor => Theme.Current.Overlay;
    public static Color TextColor => Theme.Current.Text;
    public static Color MutedColor => Theme.Current.Muted;
    public static Color DimColor => Theme.Current.Dim;
    public static Color AccentColor => Theme.Current.Accent;
    public static Color GoodColor => Theme.Current.Good;
    public static Color WarnColor => Theme.Current.Warn;
    public static Color BadColor => Theme.Current.Bad;
    public static Color FieldColor => Theme.Current.Field;
    public static Color MobileColor => Theme.Current.Mobile;
    /// <summary>
    /// Builders below read this to pick a slightly stronger shade alpha in dark mode than in light
    /// mode, e.g. a 0.14 hover shade versus 0.10.
    /// </summary>
    public static bool IsDark => Theme.Current.IsDark;

    /// <summary>
    /// Every access allocates a fresh brush, so callers can assign it freely, and a later theme
    /// change does not recolor elements already built.
    /// </summary>
    public static SolidColorBrush Bg => new SolidColorBrush(BgColor);
    public static SolidColorBrush Surface => new SolidColorBrush(SurfaceColor);
    public static SolidColorBrush Raised => new SolidColorBrush(RaisedColor);
    public static SolidColorBrush Overlay => new SolidColorBrush(OverlayColor);
    public static SolidColorBrush Text => new SolidColorBrush(TextColor);
    public static SolidColorBrush Muted => new SolidColorBrush(MutedColor);
    public static SolidColorBrush Dim => new SolidColorBrush(DimColor);
    /// <summary>
    /// Paper and Ink wrap the fixed PaperColor and InkColor fields, not theme colors, so they look
    /// the same in every theme.
    /// </summary>
    public static SolidColorBrush Paper => new SolidColorBrush(PaperColor);
    public static SolidColorBrush Ink => new SolidColorBrush(InkColor);
    public static SolidColorBrush Accent => new SolidColorBrush(AccentColor);
    public static SolidColorBrush Good => new SolidColorBrush(GoodColor);
    public static SolidColorBrush Warn => new SolidColorBrush(WarnColor);
    public static SolidColorBrush Bad => new SolidColorBrush(BadColor);

    /// <summary>
    /// The ink color for 1px hairlines, at the theme's border alpha.
    /// </summary>
    public static SolidColorBrush Border => Shade(Theme.Current.BorderAlpha);

    /// <summary>Hairlines for inputs and card edges — one step stronger than <see cref="Border"/>.</summary>
    public static SolidColorBrush BorderStrong => Shade(Theme.Current.BorderStrongAlpha);

    // ----- Building blocks ----------------------------------------------------

    public static Color Rgb(int hex) => Color.FromArgb(255, (byte)(hex >> 16), (byte)(hex >> 8 & 0xff), (byte)(hex & 0xff));
    /// <summary>
    /// Alpha is opacity * 255 truncated to a byte, e.g. 0.09 gives 22; callers pass values from 0
    /// to 1.
    /// </summary>
    public static SolidColorBrush White(double opacity) => new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), 255, 255, 255));

    /// <summary>The theme's shade base color as a Brush at the given alpha.</summary>
    public static SolidColorBrush Shade(double opacity)
    {
        // Only the RGB channels of the theme's shade base are used; its own alpha is replaced by
        // the requested opacity.
        var ink = Theme.Current.ShadeBase;
        return new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), ink.R, ink.G, ink.B));
    }

    /// <summary>
    /// Extension on Color, also called as With(color, x); e.g. .35 gives alpha 89 over the
    /// unchanged RGB.
    /// </summary>
    public static SolidColorBrush With(this Color color, double opacity) =>
        new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), color.R, color.G, color.B));

    /// <summary>
    /// A null color resolves to TextColor at call time. Without wrap the text stays on one line and
    /// is cut with an ellipsis; with wrap it breaks across lines and is never trimmed.
    /// </summary>
    public static TextBlock Label(string text, double size = 13, Color? color = null, bool bold = false, bool semibold = false, bool mono = false, bool wrap = false)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = new SolidColorBrush(color ?? TextColor),
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        // Bold takes precedence, so semibold is only applied when bold is false.
        if (bold) tb.FontWeight = FontWeights.Bold;
        else if (semibold) tb.FontWeight = FontWeights.SemiBold;
        if (mono) tb.FontFamily = Mono;
        return tb;
    }

    /// <summary>A small uppercase section heading.</summary>
    public static TextBlock SectionTitle(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        FontSize = 10,
        FontWeight = FontWeights.SemiBold,
        CharacterSpacing = 140,
        Foreground = Dim,
    };

    /// <summary>A form-row label above an input.</summary>
    public static TextBlock FieldLabel(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontWeight = FontWeights.Medium,
        Foreground = Muted,
        TextWrapping = TextWrapping.Wrap,
    };

    public static StackPanel VStack(double spacing, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        // Children are added in argument order, and an empty params list yields an empty panel.
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    public static StackPanel HStack(double spacing, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>Surface card — surface fill, hairline border.</summary>
    public static Border Card(UIElement child, double padding = 16) => new()
    {
        Background = Surface,
        CornerRadius = new CornerRadius(18),
        BorderBrush = Border,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(padding),
        Child = child,
    };

    /// <summary>
    /// A "text well" card — a flat ink-tinted fill with a hairline border, meant to read
    /// as inset into the window.
    /// </summary>
    public static Border Inset(UIElement child, double padding = 16) => new()
    {
        Background = Shade(IsDark ? 0.02 : 0.03),
        CornerRadius = new CornerRadius(14),
        BorderBrush = Border,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(padding),
        Child = child,
    };

    /// <summary>
    /// Writes the Button template's theme-resource keys into this button's own Resources, so the
    /// overrides affect only this button. Hover and pressed share one foreground.
    /// </summary>
    private static void HoverColors(Button button, Brush hoverBg, Brush pressedBg, Brush foreground, Brush? border = null)
    {
        button.Resources["ButtonBackgroundPointerOver"] = hoverBg;
        button.Resources["ButtonBackgroundPressed"] = pressedBg;
        button.Resources["ButtonForegroundPointerOver"] = foreground;
        button.Resources["ButtonForegroundPressed"] = foreground;
        // Without a border brush the template's default pointer-over and pressed borders stay in
        // effect.
        if (border is not null)
        {
            button.Resources["ButtonBorderBrushPointerOver"] = border;
            button.Resources["ButtonBorderBrushPressed"] = border;
        }
    }

    private static Button BaseButton(string text, Action onClick)
    {
        // Border thickness starts at 0, so builders that want an outline set it back to 1
        // themselves.
        var button = new Button
        {
            Content = text,
            FontSize = 13,
            Padding = new Thickness(15, 7, 15, 8),
            CornerRadius = new CornerRadius(17),
            BorderThickness = new Thickness(0),
        };
        // The handler discards sender and event args and just calls the supplied action on every
        // click.
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>The primary CTA — primary-filled, on-primary text.</summary>
    public static Button PaperButton(string text, Action onClick)
    {
        var theme = Theme.Current;
        var button = BaseButton(text, onClick);
        button.Background = new SolidColorBrush(theme.Primary);
        button.Foreground = new SolidColorBrush(theme.OnPrimary);
        button.FontWeight = FontWeights.SemiBold;
        // Hover and pressed fade the primary color to 86% and 75% alpha, which is 219 and 191 out
        // of 255.
        HoverColors(button, With(theme.Primary, .86), With(theme.Primary, .75), new SolidColorBrush(theme.OnPrimary));
        return button;
    }

    /// <summary>Secondary chrome button — raised fill, ink text, strong hairline border.</summary>
    public static Button RaisedButton(string text, Action onClick)
    {
        var button = BaseButton(text, onClick);
        button.Background = Raised;
        button.Foreground = Text;
        button.BorderBrush = BorderStrong;
        button.BorderThickness = new Thickness(1);
        // Hover and pressed darken the fill with the shade base, and the border brush stays the
        // same strong hairline in both states.
        HoverColors(button, Shade(IsDark ? 0.14 : 0.10), Shade(IsDark ? 0.20 : 0.16), Text, BorderStrong);
        return button;
    }

    /// <summary>Destructive action (stop / delete / remove) — "bad" tinted text and border.</summary>
    public static Button DangerButton(string text, Action onClick)
    {
        var button = BaseButton(text, onClick);
        // The red tint deepens from 8% at rest to 16% on hover and 24% when pressed, and the
        // border goes from 35% to 45%.
        button.Background = With(BadColor, .08);
        button.Foreground = Bad;
        button.BorderBrush = With(BadColor, .35);
        button.BorderThickness = new Thickness(1);
        HoverColors(button, With(BadColor, .16), With(BadColor, .24), Bad, With(BadColor, .45));
        return button;
    }

    /// <summary>
    /// Small icon-only button with an optional tooltip. <paramref name="glyph"/> is an
    /// icon-font codepoint (<c>\uE771</c> …) shown in a <see cref="FontIcon"/>.
    /// </summary>
    public static Button IconButton(string glyph, Action onClick, string? tooltip = null)
    {
        // Built directly rather than through BaseButton because its content is a FontIcon, not
        // text, and it has a transparent fill and a tighter padding.
        var button = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontSize = 14, Foreground = Muted },
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(7),
            CornerRadius = new CornerRadius(16),
        };
        button.Click += (_, _) => onClick();
        HoverColors(button, Shade(0.08), Shade(0.14), Text);
        // A tooltip is attached only when one is given, and the string is used as the tooltip
        // content.
        if (tooltip is not null) ToolTipService.SetToolTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// A bordered input in the field color. Consolas for URLs/paths/logs when <paramref name="mono"/> is set.
    /// </summary>
    public static TextBox DarkTextBox(string placeholder = "", string text = "", bool mono = false)
    {
        var box = new TextBox
        {
            PlaceholderText = placeholder,
            Text = text,
            FontSize = 13,
            Background = new SolidColorBrush(FieldColor),
            Foreground = Text,
            BorderBrush = BorderStrong,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 7, 12, 8),
        };
        // Mono swaps in the shared Consolas family from the Mono field.
        if (mono) box.FontFamily = Mono;
        return box;
    }

    /// <summary>
    /// Shares the text box's field color, border, corner and padding so password rows line up with
    /// text rows.
    /// </summary>
    public static PasswordBox DarkPasswordBox(string placeholder = "")
        => new()
        {
            PlaceholderText = placeholder,
            FontSize = 13,
            Background = new SolidColorBrush(FieldColor),
            Foreground = Text,
            BorderBrush = BorderStrong,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 7, 12, 8),
        };

    public static ComboBox DarkCombo() => new()
    {
        Background = new SolidColorBrush(FieldColor),
        Foreground = Text,
        BorderBrush = BorderStrong,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        MinWidth = 180,
    };

    /// <summary>Inline checkbox with a label.</summary>
    public static CheckBox DarkCheck(string text, bool isChecked, Action<bool> onChange)
    {
        var check = new CheckBox
        {
            Content = Label(text, 12.5),
            IsChecked = isChecked,
            MinWidth = 0,
        };
        // IsChecked is set in the initializer before these handlers are attached, so the initial
        // value does not call onChange; only later user or code changes do.
        check.Checked += (_, _) => onChange(true);
        check.Unchecked += (_, _) => onChange(false);
        return check;
    }

    /// <summary>Themed toggle switch for boolean settings rows.</summary>
    public static ToggleSwitch DarkToggle(bool isOn, Action<bool> onChange)
    {
        var toggle = new ToggleSwitch
        {
            IsOn = isOn,
            OnContent = null,
            OffContent = null,
            // Negative end-margin collapses the label space.
            Margin = new Thickness(0, 0, -110, 0),
        };
        // The handler reads IsOn after the change, so onChange receives the new value. As with the
        // checkbox, setting the initial IsOn before subscribing avoids a callback at build time.
        toggle.Toggled += (_, _) => onChange(toggle.IsOn);
        return toggle;
    }

    /// <summary>Dark segmented picker — pill options, the selected one shaded.</summary>
    public static Border Segmented(string[] options, int selected, Action<int> onSelect)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // Highlighting is fixed when the picker is built: a click only calls onSelect, so a caller
        // that wants the new choice shown must rebuild. If selected is outside the range of
        // options, no option is active.
        for (var i = 0; i < options.Length; i++)
        {
            var active = i == selected;
            // The for-loop variable is shared across iterations, so the click closure captures
            // this per-iteration copy. Capturing i instead would report options.Length for every
            // button.
            var index = i;
            var button = new Button
            {
                Content = new TextBlock
                {
                    Text = options[i],
                    FontSize = 12,
                    FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = active ? Text : Dim,
                },
                Background = active ? Shade(IsDark ? 0.10 : 0.08) : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(13, 4, 13, 5),
            };
            // Active and inactive options get the same hover and pressed shades; only their
            // resting fill, weight and text color differ.
            HoverColors(button, Shade(IsDark ? 0.14 : 0.10), Shade(IsDark ? 0.18 : 0.14), Text);
            button.Click += (_, _) => onSelect(index);
            panel.Children.Add(button);
        }

        // Left alignment keeps the bordered pill as wide as its options instead of stretching
        // across the parent.
        return new Border
        {
            BorderBrush = Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13),
            Padding = new Thickness(2),
            Child = panel,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    public static Ellipse Dot(Color color, double size = 8) => new()
    {
        Width = size,
        Height = size,
        Fill = new SolidColorBrush(color),
    };

    /// <summary>
    /// Null, Ok and any other state map to the good color. Only Error and Cancelled differ.
    /// </summary>
    public static Color StateColor(RunState? state) => state switch
    {
        RunState.Error => BadColor,
        RunState.Cancelled => WarnColor,
        _ => GoodColor,
    };

    /// <summary>Compact status pill — 10.5px, fixed tint background with a contrasting text color.</summary>
    public static Border StatusPill(RunState? state, bool running = false)
    {
        // Running overrides the state entirely. Otherwise a null state becomes the enum's default
        // value, and any state other than Ok or Error is shown as cancelled.
        string text;
        Color fill, textColor;
        // The running branch uses a fixed warm fill with ink text regardless of the state
        // argument.
        if (running)
        {
            fill = WarnFillColor;
            textColor = InkColor;
            text = "Läuft";
        }
        else
        {
            (text, fill, textColor) = state.GetValueOrDefault() switch
            {
                RunState.Ok => ("Erfolgreich", GoodFillColor, InkColor),
                RunState.Error => ("Fehler", BadFillColor, PaperColor),
                _ => ("Abgebrochen", Color.FromArgb(36, 0x80, 0x7e, 0x76), TextColor),
            };
        }

        // The pill fills are fixed colors, unlike StateColor, which uses the theme's good, warn
        // and bad colors.
        return new Border
        {
            Background = new SolidColorBrush(fill),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(11, 3, 11, 4),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(textColor),
            },
        };
    }

    public enum TagKind { Version, Auto, Plain, Error }

    /// <summary>Mono accent tag for versions, the "automatisch" hint and arbitrary small labels.</summary>
    public static Border Tag(string text, TagKind kind = TagKind.Plain)
    {
        // Plain, and any value not named here, falls back to the muted color.
        var color = kind switch
        {
            TagKind.Version => AccentColor,
            TagKind.Auto => GoodColor,
            TagKind.Error => BadColor,
            _ => MutedColor,
        };

        // Plain tags use the theme's neutral hairline, while the other kinds get a 33% tint of
        // their own color as the border.
        return new Border
        {
            Background = With(color, .07),
            BorderBrush = kind == TagKind.Plain ? Border : With(color, .33),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 2, 10, 3),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 10.5,
                FontWeight = FontWeights.Medium,
                FontFamily = Mono,
                Foreground = new SolidColorBrush(color),
            },
        };
    }

    /// <summary>Thin determinate progress bar — shaded track, accent (or caller color) fill.</summary>
    public static Grid ProgressBar(double fraction, Color? color = null, double height = 7)
    {
        var grid = new Grid { Height = height };
        // The track has no explicit size, so it stretches to fill the grid; the fill is added
        // after it so it draws on top.
        grid.Children.Add(new Border { Background = Shade(IsDark ? 0.07 : 0.09), CornerRadius = new CornerRadius(height / 2) });
        // Radius height / 2 rounds both ends into a pill, e.g. 3.5 for the default height of 7.
        var fill = new Border
        {
            Background = new SolidColorBrush(color ?? AccentColor),
            CornerRadius = new CornerRadius(height / 2),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        grid.Children.Add(fill);
        // Fill width is the grid width times the fraction clamped to 0..1, with at least 6px so an
        // empty bar still shows a stub. E.g. width 200 and fraction 0.25 gives 50, fraction 0
        // gives 6, and fraction 1.4 gives 200.
        grid.SizeChanged += (_, _) => fill.Width = Math.Max(6, grid.ActualWidth * Math.Clamp(fraction, 0, 1));
        // Loaded repeats the same computation so the fill is sized on first layout. The fraction
        // is fixed at build time; a new value needs a new bar.
        grid.Loaded += (_, _) => fill.Width = Math.Max(6, grid.ActualWidth * Math.Clamp(fraction, 0, 1));
        return grid;
    }

    /// <summary>The app logo tile — rounded ink square with a centered paper frame and a colored center square.</summary>
    public static Grid LogoMark(double size = 34)
    {
        // All three layers scale from size. At the default 34, the corner radius is 7.14, the
        // frame is 13.94 square with a 2.448 stroke, and the center square is 5.644.
        var grid = new Grid { Width = size, Height = size };
        grid.Children.Add(new Border
        {
            Background = Ink,
            CornerRadius = new CornerRadius(size * 0.21),
            BorderBrush = White(0.09),
            BorderThickness = new Thickness(1),
        });
        // This layer has only a border and no background, so the ink tile shows through inside the
        // frame.
        grid.Children.Add(new Border
        {
            Width = size * 0.41,
            Height = size * 0.41,
            BorderBrush = Paper,
            BorderThickness = new Thickness(size * 0.072),
            CornerRadius = new CornerRadius(size * 0.09),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The center square uses a fixed color and is stacked last so it draws above the frame.
        grid.Children.Add(new Border
        {
            Width = size * 0.166,
            Height = size * 0.166,
            Background = new SolidColorBrush(Rgb(0xE27366)),
            CornerRadius = new CornerRadius(size * 0.03),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return grid;
    }

    /// <summary>A 1px horizontal divider for toolbars and card footers.</summary>
    public static Border Divider() => new()
    {
        Height = 1,
        Background = Border,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    /// <summary>Small indeterminate spinner, tinted to the theme accent.</summary>
    public static ProgressRing Spinner(double size = 16) => new()
    {
        IsActive = true,
        Width = size,
        Height = size,
        Foreground = Accent,
    };

    // Fixed paper / ink colors and state-pill fills; these stay constant across themes.
    public static readonly Color PaperColor = Rgb(0xF4F3EF);
    /// <summary>
    /// InkColor also serves as the text color on the good and warn pill fills, and PaperColor as
    /// the text color on the bad fill.
    /// </summary>
    public static readonly Color InkColor = Rgb(0x14130F);
    public static readonly Color GoodFillColor = Rgb(0xB9E86F);
    public static readonly Color WarnFillColor = Rgb(0xF4D06F);
    public static readonly Color BadFillColor = Rgb(0xE5573F);

    /// <summary>
    /// A single shared FontFamily instance is reused by every mono label, tag and text box.
    /// </summary>
    public static readonly FontFamily Mono = new("Consolas");
}
