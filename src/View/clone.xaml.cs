/*
 * Code-behind for the clone view: it forwards the source and target disk selection changes and the
 * shrink box's checked and unchecked states to matching commands on a CloneViewModel.
 */
using System.Windows.Controls;

namespace Duplicator.View;

/// <summary>
/// clone.xaml 的交互逻辑
/// </summary>
public partial class Clone : UserControl
{
    public Clone()
    {
        InitializeComponent();
        // Each handler reads DataContext when the event fires, so a context set after construction
        // is still used; if it is not a CloneViewModel, the event is ignored.
        ddlSourceDisk.SelectionChanged += (s, e) => (DataContext as ViewModel.CloneViewModel)?.SourceDiskChangeCommand.Execute(null);
        ddlTargetDisk.SelectionChanged += (s, e) => (DataContext as ViewModel.CloneViewModel)?.TargetDiskChangeCommand.Execute(null);
        chkShrink.Checked += (s, e) => (DataContext as ViewModel.CloneViewModel)?.ShrinkCheckedCommand.Execute(null);
        chkShrink.Unchecked += (s, e) => (DataContext as ViewModel.CloneViewModel)?.ShrinkUncheckedCommand.Execute(null);
    }
}
