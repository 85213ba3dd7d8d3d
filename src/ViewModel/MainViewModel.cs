/*
 * Backs the main window's title-bar commands. Exit and minimize are sent as MVVM Light messages
 * under the "MainExit" and "MinWindow" tokens to whichever receiver is registered, About awaits
 * the release-note dialog, and Help opens the bundled user manual.
 */
using System;
using System.Diagnostics;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;


namespace Duplicator.ViewModel
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class MainViewModel : ViewModelBase
    {


        //Event 事件觸發
        #region

        private RelayCommand exitCommand;

        private RelayCommand miniCommand;

        private RelayCommand aboutCommand;

        private RelayCommand helpCommand;

        /// <summary>
        /// Gets the ExitCommand.
        /// </summary>
        public RelayCommand ExitCommand
        {
            get
            {
                // Commands are created on first read and cached, so the bindings always get the
                // same instance.
                if (exitCommand == null)
                {
                    exitCommand = new RelayCommand(() => Exit(), false);
                }
                return exitCommand;
            }
        }

        /// <summary>
        /// Gets the MiniCommand.
        /// </summary>
        public RelayCommand MiniCommand
        {
            get
            {
                if (miniCommand == null)
                {
                    miniCommand = new RelayCommand(() => Mini(), false);
                }
                return miniCommand;
            }
        }
        /// <summary>
        /// Gets the AboutCommand.
        /// </summary>
        public RelayCommand AboutCommand
        {
            get
            {
                if (aboutCommand == null)
                {
                    aboutCommand = new RelayCommand(() => About(), false);
                }
                return aboutCommand;
            }
        }

        /// <summary>
        /// Gets the HelpCommand.
        /// </summary>
        public RelayCommand HelpCommand
        {
            get
            {
                if (helpCommand == null)
                {
                    helpCommand = new RelayCommand(() => Help(), false);
                }
                return helpCommand;
            }
        }
        #endregion

        private void Exit()
        {
            // The prompt text travels as the message payload, and only receivers registered for
            // the "MainExit" token get it.
            Messenger.Default.Send<String>("Are you sure you want to exit system?", "MainExit");
        }
        private void Mini()
        {
            // The payload is empty; the "MinWindow" token alone identifies the request.
            Messenger.Default.Send<String>("", "MinWindow");
        }
        private async void About()
        {
            await LogicCore.Msg.AboutInfo.ReleaseNote();
        }

        private async void Help()
        {
            try
            {
                using (Process process = new Process())
                {
                    // The manual is ReadMe/UserManual.pdf under the application folder. LocalPath
                    // turns the URI back into a file path for Process.
                    Uri manualUri = new Uri(AppDomain.CurrentDomain.BaseDirectory + "/ReadMe/UserManual.pdf", UriKind.RelativeOrAbsolute);
                    process.StartInfo.FileName = manualUri.LocalPath;
                    process.StartInfo.UseShellExecute = true;
                    // Process.Start opens the PDF through its shell association, and the wait for
                    // that process to end leaves the UI thread free; the process is disposed after
                    // it. Errors go only to the console.
                    process.Start();
                    await process.WaitForExitAsync();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Message : " + ex.Message);
            }
        }
    }
}
