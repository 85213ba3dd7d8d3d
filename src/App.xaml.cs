/*
 * Builds the Autofac container, then resolves the main dialog, binds its view model, hooks its
 * events and awaits it before shutting down.
 */
using System.Linq;
using System.Reflection;
using System.Windows;
using Autofac;
using Duplicator.Interfaces;
using Duplicator.LogicCore;

namespace Duplicator;

/// <summary>
/// The start: registers every class marked [Autofac(true)] and shows the main dialog.
/// </summary>
public partial class App : Application
{
    public static IContainer Container { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var builder = new ContainerBuilder();
        // Registers each class whose AutofacAttribute has Register true as itself and its
        // interfaces, with one shared instance.
        builder.RegisterAssemblyTypes(Assembly.GetExecutingAssembly())
            .Where(t => t.GetCustomAttribute<AutofacAttribute>()?.Register == true)
            .AsSelf().AsImplementedInterfaces().SingleInstance();
        Container = builder.Build();

        IModelDialog main = Container.Resolve<IModelDialog>();
        main.BindDefaultViewModel();
        main.RegisterDefaultEvent();
        await main.ShowDialog();
        // Runs only once the dialog's task completes.
        Shutdown();
    }
}
