/*
 * Pairs the Clone view with CloneViewModel through BaseView, marked with Autofac(true).
 */
using Duplicator.Interfaces;
using Duplicator.LogicCore;
using Duplicator.View;
using Duplicator.ViewModel.Base;

namespace Duplicator.ViewModel.ViewDlg
{
    [Autofac(true)]
    public class CloneDlg : BaseView<Clone, CloneViewModel>, IModel
    {
    }
}
