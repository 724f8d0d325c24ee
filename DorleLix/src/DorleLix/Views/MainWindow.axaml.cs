/*
 * Opens the Galvo or Cartesian window a MainViewModel requests, then closes itself.
 */
using System;
using Avalonia.Controls;
using DorleLix.Modules.Galvo;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace DorleLix.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // Hooks in on DataContextChanged because the view model arrives after construction; each
        // change to a MainViewModel adds another subscription.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel vm)
            {
                vm.RequestOpenWindow.Subscribe(destination =>
                {
                    Window? newWindow = destination switch
                    {
                        MainViewModel.WindowDestination.Galvo => App.Services.GetRequiredService<GalvoWindow>(),
                        MainViewModel.WindowDestination.Cartesian => App.Services.GetRequiredService<CartesianWindow>(),
                        _ => null
                    };

                    // Unknown destinations yield null, so nothing opens but this window still
                    // closes.
                    newWindow?.Show();
                    Close();
                });
            }
        };
    }
}
