/*
 * Shows a UserControl, bound to its view model, in the MaterialDesign DialogHost whose Identifier
 * is "RootDialog", and returns the dialog's result as a bool.
 */
using Duplicator.Interfaces;
using MaterialDesignThemes.Wpf;
using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Duplicator.ViewModel.ViewDlg
{
    public class MsgDlg : IShowContent
    {
        UserControl view;

        public void BindDataContext<C, V>(C control, V viewModel)
            where C : UserControl
            where V : class, new()
        {
            view = control;

            view.DataContext = viewModel;
        }

        public void BindDataContext<V>(V viewModel)
            where V : class, new()
        {
            // The two-argument overload must run first to set view.
            view.DataContext = viewModel;
        }

        public async Task<bool> Show()
        {
            if (view == null)
            {
                return false;
            }

            // A DialogHost with Identifier "RootDialog" must be loaded for this call to work.
            var result = await DialogHost.Show(view, "RootDialog");

            // The dialog must close with a bool parameter; a null or any other result makes this
            // cast throw.
            return (bool)result;
        }
    }
}
