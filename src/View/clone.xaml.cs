using System.Windows.Controls;

namespace Duplicator.View;

/// <summary>
/// clone.xaml 的交互逻辑
/// </summary>
public partial class Clone : UserControl
{
    /// <summary>
    /// InitializeComponent creates ddlSourceDisk, ddlTargetDisk and the buttons; call it before
    /// touching them.
    /// </summary>
    public Clone()
    {
        InitializeComponent();
    }
}
