using System.Windows.Controls;

namespace Duplicator.View.Components;

/// <summary>
/// The title bar of every screen and dialog: Help, About, Minimize and Exit, bound to MainViewModel.
/// </summary>
public partial class TitleBar : UserControl
{
    public TitleBar()
    {
        InitializeComponent();
    }
}
