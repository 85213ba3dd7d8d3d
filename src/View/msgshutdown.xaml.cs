/*
 * Code-behind for the shutdown message view, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Duplicator.View;

/// <summary>
/// msgshutdown.xaml 的交互逻辑
/// </summary>
public partial class MsgShutdown : UserControl
{
    public MsgShutdown()
    {
        InitializeComponent();
    }
}
