using System;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace Velveren.App;

public sealed partial class MainWindow
{
    private readonly MainViewModel vm = new();

    public MainWindow()
    {
        InitializeComponent();
        var handle = WindowNative.GetWindowHandle(this);
        WindowStyler.RemoveSystemTitleBar(handle);
        TitleBarPanel.Loaded += (_, _) => WindowStyler.SetTitleBarBehavior(this, TitleBarPanel);

        // Inset plus 8, floored at 0, times 4: an inset of 12 gives 80 on each side.
        var width = Math.Max(0, vm.TitlebarRightInset + 8) * 4;
        TitleAndSearch.Margin = new Microsoft.UI.Xaml.Thickness(width, 0, width, 0);
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Marking the close handled keeps the window alive; it is only hidden.
        args.Handled = true;
        AppWindow.Hide();
    }
}
