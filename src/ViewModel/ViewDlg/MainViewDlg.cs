/*
 * Wraps the main window as a dialog. It sets a view model as the window's DataContext, lets the
 * window be dragged with the left button, and listens for MVVM Light string messages with the
 * tokens MainExit and MinWindow, closing after confirmation or minimizing. ShowDialog opens the
 * window modally.
 */
using Duplicator.Interfaces;
using Duplicator.LogicCore;
using Duplicator.ViewModel.Base;
using GalaSoft.MvvmLight.Messaging;
using MaterialDesignThemes.Wpf;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Duplicator.ViewModel.ViewDlg
{
    [Autofac(true)]
    public class MainViewDlg : BaseViewDialog<MainWindow>, IModelDialog
    {
        MainViewModel model;

        public override void BindDefaultViewModel()
        {
            // Creates its own MainViewModel, a separate instance from the one
            // ViewModelLocator.Main resolves.
            model = new MainViewModel();

            GetDialogWindow().DataContext = model;
        }

        public override void BindViewModel<T>(T viewModel)
        {
            GetDialogWindow().DataContext = viewModel;
        }

        public override void Close()
        {
            GetDialogWindow().Close();
        }

        public override void RegisterDefaultEvent()
        {
            GetDialogWindow().MouseDown += (obj, e) =>
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    GetDialogWindow().DragMove();
                }
            };

            // The window is the recipient, and the message string is the question asked before
            // closing.
            Messenger.Default.Register<string>(this.GetDialogWindow(), "MainExit",
                async (msg) =>
                {
                    if (await Msg.Question(msg))
                    {
                        this.Close();
                    }
                });
            // The message text is ignored; any MinWindow message minimizes the window.
            Messenger.Default.Register<string>(this.GetDialogWindow(), "MinWindow",
                async (msg) =>
                {
                    GetDialogWindow().WindowState = WindowState.Minimized;
                });
        }

        public override Task<bool> ShowDialog(DialogOpenedEventHandler openedEventHandler = null, DialogClosingEventHandler closingEventHandler = null)
        {
            try
            {
                // Window.ShowDialog blocks until the window closes, so the task returned below is
                // already complete with true.
                GetDialogWindow().ShowDialog();
            }
            catch (Exception)
            {
                throw;
            }



            return Task.FromResult(true);
        }


        private Window GetDialogWindow()
        {
            return GetDialog() as Window;
        }
    }
}
