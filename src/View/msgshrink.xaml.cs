/*
 * Code-behind for the shrink message view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace Duplicator.View;

/// <summary>
/// msgshrink.xaml 的交互逻辑
/// </summary>
public partial class MsgShrink : UserControl
{
    public MsgShrink()
    {
        InitializeComponent();
    }
}
