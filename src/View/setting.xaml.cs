/*
 * Code-behind for the settings view, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Duplicator.View;

/// <summary>
/// Setting.xaml 的交互逻辑
/// </summary>
public partial class Setting : UserControl
{
    public Setting()
    {
        InitializeComponent();
    }
}
