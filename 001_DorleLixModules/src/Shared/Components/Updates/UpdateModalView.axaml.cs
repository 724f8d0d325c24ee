using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DorleLix.Modules.Shared.Components.Updates;

public class UpdateModalView : Avalonia.Controls.UserControl
{
    public UpdateModalView()
    {
        InitializeComponent();
    }

#pragma warning disable CS8618
    [ExcludeFromCodeCoverage]
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.8.0")]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);

        var __nameScope = this.FindNameScope();
        Body = __nameScope?.Find<Avalonia.Controls.StackPanel>("Body") as Avalonia.Controls.StackPanel;
        DownloadProgress = __nameScope?.Find<Avalonia.Controls.ProgressBar>("DownloadProgress") as Avalonia.Controls.ProgressBar;
        Actions = __nameScope?.Find<Avalonia.Controls.Grid>("Actions") as Avalonia.Controls.Grid;
    }
#pragma warning restore CS8618

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.8.0")]
    internal Avalonia.Controls.StackPanel? Body;

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.8.0")]
    internal Avalonia.Controls.ProgressBar? DownloadProgress;

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.8.0")]
    internal Avalonia.Controls.Grid? Actions;
}
