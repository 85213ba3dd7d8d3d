/*
 * Message dialogs shown in the DialogHost "RootDialog": Info has one button, Question two (the
 * result is true for OK). The second argument marks a warning (true, the default) or a plain
 * notice. AboutInfo.ReleaseNote shows the program's name, version and release note.
 */
using System.Threading.Tasks;
using System.Windows;
using Duplicator.View;
using Duplicator.ViewModel;
using Duplicator.ViewModel.ViewDlg;

namespace Duplicator.LogicCore
{
    public static class Msg
    {
        public static Task<bool> Info(string text, bool warning = true)
        {
            return Show(text, warning, Visibility.Collapsed);
        }

        public static Task<bool> Question(string text, bool warning = true)
        {
            return Show(text, warning, Visibility.Visible);
        }

        private static Task<bool> Show(string text, bool warning, Visibility cancel)
        {
            var model = new MsgBoxViewModel
            {
                Msg = text,
                Icon = warning ? "Warning" : "Information",
                Color = warning ? "#ffc107" : "#79e0c3",
                BtnHide = cancel
            };
            var dialog = new MsgDlg();
            dialog.BindDataContext(new MsgBox(), model);
            return dialog.Show();
        }

        public static class AboutInfo
        {
            public static Task<bool> ReleaseNote()
            {
                var dialog = new MsgDlg();
                dialog.BindDataContext(new Setting(), new SettingViewModel());
                return dialog.Show();
            }
        }
    }
}
