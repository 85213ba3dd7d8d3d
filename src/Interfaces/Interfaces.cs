/*
 * The contracts of the screens and dialogs: IModel for a view with its view model, IModelDialog
 * for the main window, IShowContent for a dialog shown in the DialogHost.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace Duplicator.Interfaces
{
    public interface IModel
    {
        UserControl GetView();
        object GetViewModel();
    }

    public interface IModelDialog
    {
        void BindDefaultViewModel();
        void BindViewModel<T>(T viewModel);
        void RegisterDefaultEvent();
        void Close();
        Task<bool> ShowDialog(DialogOpenedEventHandler openedEventHandler = null, DialogClosingEventHandler closingEventHandler = null);
    }

    public interface IShowContent
    {
        void BindDataContext<C, V>(C control, V viewModel) where C : UserControl where V : class, new();
        void BindDataContext<V>(V viewModel) where V : class, new();
        Task<bool> Show();
    }
}
