/*
 * Stand-in for MaterialDesignThemes.Wpf's DialogHost: a ContentControl that shows its Content and,
 * while a dialog is open, the dialog's content over it. DialogHost.Show(content, identifier) opens
 * the dialog in the loaded host with that Identifier and completes with the parameter of
 * CloseDialogCommand (or of Close) when the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf
{
    public class DialogOpenedEventArgs : RoutedEventArgs
    {
        public DialogOpenedEventArgs(DialogHost host)
        {
            Host = host;
        }

        public DialogHost Host { get; }
    }

    public class DialogClosingEventArgs : RoutedEventArgs
    {
        public DialogClosingEventArgs(DialogHost host, object parameter)
        {
            Host = host;
            Parameter = parameter;
        }

        public DialogHost Host { get; }
        public object Parameter { get; }
        public bool IsCancelled { get; private set; }

        public void Cancel()
        {
            IsCancelled = true;
        }
    }

    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);
    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    public class DialogHost : ContentControl
    {
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand("CloseDialog", typeof(DialogHost));

        static readonly List<DialogHost> _loaded = new List<DialogHost>();

        public static readonly DependencyProperty IdentifierProperty =
            DependencyProperty.Register(nameof(Identifier), typeof(object), typeof(DialogHost));

        public static readonly DependencyProperty DialogContentProperty =
            DependencyProperty.Register(nameof(DialogContent), typeof(object), typeof(DialogHost));

        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DialogHost));

        private TaskCompletionSource<object> _result;
        private DialogClosingEventHandler _closing;

        public DialogHost()
        {
            var grid = new FrameworkElementFactory(typeof(Grid));
            var main = new FrameworkElementFactory(typeof(ContentPresenter));
            var dialog = new FrameworkElementFactory(typeof(ContentPresenter));
            dialog.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding(nameof(DialogContent)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            dialog.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(IsOpen)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            grid.AppendChild(main);
            grid.AppendChild(dialog);
            // The library styles DialogHost from its theme resources. This stub instead builds a
            // fixed template in the constructor: a Grid with the Content, and above it the dialog
            // content, which shows only while IsOpen is true.
            Template = new ControlTemplate(typeof(DialogHost)) { VisualTree = grid };
            CommandBindings.Add(new CommandBinding(CloseDialogCommand, (s, e) => Close(e.Parameter)));
            Loaded += (s, e) => _loaded.Add(this);
            Unloaded += (s, e) => _loaded.Remove(this);
        }

        public object Identifier
        {
            get { return GetValue(IdentifierProperty); }
            set { SetValue(IdentifierProperty, value); }
        }

        public object DialogContent
        {
            get { return GetValue(DialogContentProperty); }
            set { SetValue(DialogContentProperty, value); }
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public static Task<object> Show(object content, object dialogIdentifier)
        {
            return Show(content, dialogIdentifier, null, null);
        }

        public static Task<object> Show(object content, object dialogIdentifier, DialogOpenedEventHandler openedEventHandler, DialogClosingEventHandler closingEventHandler)
        {
            DialogHost host = _loaded.Find(h => Equals(h.Identifier, dialogIdentifier));
            if (host == null)
                throw new InvalidOperationException("No loaded DialogHost has the Identifier " + dialogIdentifier + ".");
            if (host.IsOpen)
                throw new InvalidOperationException("DialogHost is already open.");
            host._result = new TaskCompletionSource<object>();
            host._closing = closingEventHandler;
            host.DialogContent = content;
            host.IsOpen = true;
            openedEventHandler?.Invoke(host, new DialogOpenedEventArgs(host));
            return host._result.Task;
        }

        /// <summary>Closes the open dialog; a "True"/"False" text parameter arrives as a bool.</summary>
        public void Close(object parameter)
        {
            if (!IsOpen)
                return;
            if (parameter is string text && bool.TryParse(text, out bool flag))
                parameter = flag;
            var args = new DialogClosingEventArgs(this, parameter);
            // Only the closing handler passed to Show is called here. The library's DialogHost
            // also raises its DialogClosing routed event and calls its DialogClosingCallback,
            // which this stub never does.
            _closing?.Invoke(this, args);
            if (args.IsCancelled)
                return;
            IsOpen = false;
            DialogContent = null;
            _result.TrySetResult(parameter);
        }
    }
}
