/*
 * Holds the message text, icon name, colour and button visibility that a message box view binds
 * to. Each setter raises PropertyChanged under the property's own name, so the bound view
 * refreshes on every assignment.
 */
using GalaSoft.MvvmLight;
using System.Windows;

namespace Duplicator.ViewModel
{
    public class MsgBoxViewModel : ViewModelBase
    {
        private string icon;
        public string Icon
        {
            get { return icon; }
            set
            {
                icon = value;
                RaisePropertyChanged("Icon");
            }
        }

        private string color;
        public string Color
        {
            get { return color; }
            set
            {
                color = value;
                RaisePropertyChanged("Color");
            }
        }

        private string msg;
        public string Msg
        {
            get { return msg; }
            set
            {
                msg = value;
                RaisePropertyChanged("Msg");
            }
        }

        /// <summary>
        /// Each set raises "BtnHide" even when the value is unchanged.
        /// </summary>
        private Visibility btnHide;
        public Visibility BtnHide
        {
            get { return btnHide; }
            set
            {
                btnHide = value;
                RaisePropertyChanged("BtnHide");
            }
        }
    }
}
