/*
 * Base of a window shown as the program's dialog: creates the window once and leaves the view
 * model, events and showing to the derived class.
 */
using System.Threading.Tasks;
using System.Windows;
using Duplicator.Interfaces;
using MaterialDesignThemes.Wpf;

namespace Duplicator.ViewModel.Base
{
    public abstract class BaseViewDialog<TWindow> : IModelDialog
        where TWindow : Window, new()
    {
        private TWindow window;

        protected object GetDialog()
        {
            return window ?? (window = new TWindow());
        }

        public abstract void BindDefaultViewModel();
        public abstract void BindViewModel<T>(T viewModel);
        public abstract void Close();
        public abstract void RegisterDefaultEvent();
        public abstract Task<bool> ShowDialog(DialogOpenedEventHandler openedEventHandler = null, DialogClosingEventHandler closingEventHandler = null);
    }
}
