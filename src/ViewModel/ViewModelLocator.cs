/*
 * Points CommonServiceLocator at MVVM Light's default SimpleIoc container, registers MainViewModel
 * there and exposes it to bindings through Main.
 */
using System.Collections.Generic;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;

namespace Duplicator.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            SimpleIoc.Default.Register<MainViewModel>();
        }

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        public MainViewModel Main
        {
            get
            {
                // SimpleIoc returns the same cached MainViewModel on every get without a key.
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        /// <summary>
        /// The texts that the views bind as Strings[...].
        /// </summary>
        public Dictionary<string, string> Strings { get; } = new Dictionary<string, string>
        {
            ["Disk_Refresh"] = "Refresh", ["Disk_Clone"] = "Disk Clone", ["Confirm"] = "Confirm",
            ["Shrink_Shutdown"] = "The source disk has been shrunk. Shut down the PC now?", ["RedultShrink"] = "Shrink Result",
            ["Shrink_Complete"] = "The source disk has been shrunk.", ["Setting_UpdateDetail"] = "Release Note"
        };

        public static void Cleanup()
        {
        }
    }
}
