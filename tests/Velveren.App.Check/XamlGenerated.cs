// Stands in for what the XAML compiler generates from App.xaml and MainWindow.xaml, which cannot
// run here: InitializeComponent and the named elements. Compile check only; nothing here runs.
using Microsoft.UI.Xaml.Controls;

namespace Velveren.App;

public partial class App
{
    private void InitializeComponent() { }
}

public sealed partial class MainWindow
{
    private Grid Root = null!;
    private Grid TitleBarPanel = null!;
    private TextBlock TitleAndSearch = null!;

    private void InitializeComponent() { }
}
