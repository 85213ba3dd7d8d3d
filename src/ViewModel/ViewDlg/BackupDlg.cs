/*
 * Pairs the Backup view with BackupViewModel through BaseView, marked with Autofac(true).
 */
using Duplicator.Interfaces;
using Duplicator.LogicCore;
using Duplicator.View;
using Duplicator.ViewModel.Base;

namespace Duplicator.ViewModel.ViewDlg
{
    [Autofac(true)]
    public class BackupDlg : BaseView<Backup, BackupViewModel>, IModel
    {
    }
}
