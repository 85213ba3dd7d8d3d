using System.Windows;
using Autofac;
using Duplicator.View;
using Duplicator.ViewModel;
using Duplicator.ViewModel.Base;
using Duplicator.ViewModel.ViewDlg;

namespace Duplicator;

/// <summary>
/// The main window: the DialogHost "RootDialog" around the Backup, Recovery and Clone screens,
/// each with its view model as DataContext; every screen carries the title bar.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        tabBackup.Content = App.Container.Resolve<BackupDlg>().GetView();
        tabRecovery.Content = new BaseView<Recovery, RecoveryViewModel>().GetView();
        tabClone.Content = App.Container.Resolve<CloneDlg>().GetView();
    }
}
