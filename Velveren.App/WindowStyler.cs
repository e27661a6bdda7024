using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace Velveren.App;

/// <summary>The window's own title bar instead of the system's.</summary>
public static class WindowStyler
{
    /// <summary>Lets the content reach into the title bar; the caption buttons stay.</summary>
    public static void RemoveSystemTitleBar(IntPtr handle)
    {
        var window = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(handle));
        window.TitleBar.ExtendsContentIntoTitleBar = true;
        window.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        window.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
    }

    /// <summary>The element becomes the drag area of the title bar.</summary>
    public static void SetTitleBarBehavior(Window window, FrameworkElement titleBar) => window.SetTitleBar(titleBar);
}

/// <summary>Layout values of the main window.</summary>
public sealed class MainViewModel
{
    /// <summary>Room kept clear of the caption buttons, in the units the title layout scales.</summary>
    public double TitlebarRightInset { get; set; } = 12;
}
