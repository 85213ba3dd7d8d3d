/*
 * Declares a view model with no members beyond those of ViewModelBase.
 */
using GalaSoft.MvvmLight;

namespace Duplicator.ViewModel
{
    public class SettingViewModel : ViewModelBase
    {
    }
}
