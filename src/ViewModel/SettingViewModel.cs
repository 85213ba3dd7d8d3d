/*
 * Backs the About dialog (setting.xaml): the program's name, version, full name and copyright,
 * read from the assembly's own attributes, and the release note.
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
    }
}
