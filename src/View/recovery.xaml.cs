/*
 * Code-behind for the recovery view: each change of the target disk selection runs
 * TargetDiskChangeCommand when the DataContext is a RecoveryViewModel.
 */
using System.Windows.Controls;

namespace Duplicator.View;

/// <summary>
/// recovery.xaml 的交互逻辑
/// </summary>
public partial class Recovery : UserControl
{
    public Recovery()
    {
        InitializeComponent();
        ddlTargetDisk.SelectionChanged += (s, e) => (DataContext as ViewModel.RecoveryViewModel)?.TargetDiskChangeCommand.Execute(null);
    }
}
