/*
 * Code-behind for a WPF window whose content is defined in XAML.
 */
using System.Windows;

namespace DrareVan;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the XAML markup; named elements stay null until this runs.
        InitializeComponent();
    }
}
