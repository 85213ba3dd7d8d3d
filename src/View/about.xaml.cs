using System.Windows.Controls;

namespace Duplicator.View;

/// <summary>
/// about.xaml 的交互逻辑
/// </summary>
public partial class About : UserControl
{
    /// <summary>
    /// InitializeComponent loads about.xaml; without it, named elements such as btnClose stay null.
    /// </summary>
    public About()
    {
        InitializeComponent();
    }
}
