using System.Windows.Controls;

namespace Duplicator.View;

/// <summary>
/// backup.xaml 的交互逻辑
/// </summary>
public partial class Backup : UserControl
{
    /// <summary>
    /// Must call InitializeComponent first, or ddlSourceDisk, pbClone and btnStart stay null.
    /// </summary>
    public Backup()
    {
        InitializeComponent();
    }
}
