using System.Windows.Controls;

namespace Duplicator.View;

/// <summary>
/// msgbox.xaml 的交互逻辑
/// </summary>
public partial class MsgBox : UserControl
{
    /// <summary>
    /// Title and Message come from the DataContext bindings, not from this class.
    /// </summary>
    public MsgBox()
    {
        InitializeComponent();
    }
}
