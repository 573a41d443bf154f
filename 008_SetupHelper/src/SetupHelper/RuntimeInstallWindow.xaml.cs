/*
 * A WPF window whose constructor only loads its XAML-defined components.
 */
using System.Windows;

namespace SetupHelper;

public partial class RuntimeInstallWindow : Window
{
    public RuntimeInstallWindow()
    {
        InitializeComponent();
    }
}
