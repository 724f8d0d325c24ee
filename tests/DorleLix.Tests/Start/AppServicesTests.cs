using System.Reflection;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DorleLix.Tests.Start;

[Collection("Globals")]
public class AppServicesTests
{
    /// <summary>The start resolves from App.Services: every service App.ConfigureServices registers
    /// (windows and view models included) must be buildable from the others.</summary>
    [AvaloniaFact]
    public void Every_service_the_app_registers_resolves()
    {
        new App().Initialize();
        var provider = App.Services;
        // The Galvo connection page resolved below would otherwise start its own backend on the
        // shared galvo service, under the tests that drive it.
        var appSettings = DorleLix.Modules.Shared.Utils.Globals.UserSettings.AppSettings;
        appSettings.ReestabelecerConexaoGalvoAoAbrirPrograma = false;
        appSettings.BuscarMaquinasAutomaticamenteAoAbrirPrograma = false;

        // The provider keeps the registrations it was built from.
        var factory = typeof(ServiceProvider).GetProperty("CallSiteFactory", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(provider)!;
        var descriptors = (ServiceDescriptor[])factory.GetType().GetField("_descriptors", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(factory)!;
        Assert.True(descriptors.Length > 50);

        foreach (var serviceType in descriptors.Select(d => d.ServiceType).Distinct())
        {
            var resolved = provider.GetServices(serviceType).ToList();
            Assert.True(resolved.Count == descriptors.Count(d => d.ServiceType == serviceType) && resolved.All(s => s != null),
                $"{serviceType} did not resolve");
        }
    }
}
