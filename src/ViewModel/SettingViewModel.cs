/*
 * Backs the About dialog (setting.xaml): the program's name, version, full name and copyright,
 * read from the assembly's own attributes, the release note and the program's icon as logo.
 */
using System.Reflection;
using GalaSoft.MvvmLight;

namespace Duplicator.ViewModel
{
    public class SettingViewModel : ViewModelBase
    {
        static readonly Assembly assembly = typeof(SettingViewModel).Assembly;

        public string AppName => assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
        public string AppVersion => "Version " + assembly.GetName().Version.ToString(3);
        public string AppFull => assembly.GetCustomAttribute<AssemblyTitleAttribute>().Title;
        public string AppCopyright => assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
        public string AppReleaseNote => "Backup of the system disk to an image with its _partition.img header, recovery of an image to a disk, and disk to disk clone.";
        public Logo CurrentLogo { get; } = new Logo { IconName = "pack://application:,,,/component/images/icon.png", UID = "icon" };
    }

    /// <summary>The logo of the About dialog: the image's pack URI and its identifier.</summary>
    public class Logo
    {
        public string IconName { get; set; }
        public string UID { get; set; }
    }
}
