/*
 * Pairs a screen with its view model: the view is created with the view model as DataContext.
 */
using System.Windows.Controls;
using Duplicator.Interfaces;

namespace Duplicator.ViewModel.Base
{
    public class BaseView<TView, TVM> : IModel
        where TView : UserControl, new()
        where TVM : class, new()
    {
        private TView view;
        private TVM viewModel;

        public UserControl GetView()
        {
            if (view == null)
            {
                view = new TView();
                view.DataContext = GetViewModel();
            }
            return view;
        }

        public object GetViewModel()
        {
            return viewModel ?? (viewModel = new TVM());
        }
    }
}
