using System;
using System.IO;
using System.Reactive;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using DorleLix.Modules.Shared.Services;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Components.Terminal;

/// <summary>
/// Text of a machine terminal for this session: lines are appended at the end, and the oldest are
/// dropped once the text passes its limit. Revision changes with every change of the text.
/// </summary>
public sealed class TerminalLog : ReactiveObject
{
    private readonly StringBuilder _text = new();
    private readonly Func<string, Task<string?>> _pickSavePath;
    private readonly Func<string?> _machineNameProvider;
    private readonly int _maxChars;
    private int _revision;
    private bool _autoScroll = true;
    private string _infoText = string.Empty;

    /// <param name="pickSavePath">Gets a suggested file name and returns the chosen path, or null.</param>
    /// <param name="machineNameProvider">Names the exported file.</param>
    /// <param name="maxChars">Characters kept; older lines are dropped beyond it.</param>
    public TerminalLog(Func<string, Task<string?>> pickSavePath, Func<string?> machineNameProvider, int maxChars = 100000)
    {
        _pickSavePath = pickSavePath;
        _machineNameProvider = machineNameProvider;
        _maxChars = maxChars;
        ExportCommand = ReactiveCommand.CreateFromTask(ExportAsync);
    }

    /// <summary>
    /// A save dialog for a .txt file, returning the local path of the chosen file.
    /// </summary>
    public static Func<string, Task<string?>> PickSavePathWith(IFileDialogService fileDialogService) =>
        async suggestedName =>
        {
            var file = await fileDialogService.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Salvar terminal",
                DefaultExtension = "txt",
                SuggestedFileName = suggestedName,
                ShowOverwritePrompt = true
            });
            return file?.TryGetLocalPath();
        };

    /// <summary>Raised with a message for the user, e.g. after an export.</summary>
    public event Action<string>? MessageRequested;

    public ReactiveCommand<Unit, Unit> ExportCommand { get; }

    public string Text => _text.ToString();

    public int Revision
    {
        get => _revision;
        private set => this.RaiseAndSetIfChanged(ref _revision, value);
    }

    public bool AutoScroll
    {
        get => _autoScroll;
        set => this.RaiseAndSetIfChanged(ref _autoScroll, value);
    }

    /// <summary>
    /// A note shown in the terminal header, e.g. the backend port.
    /// </summary>
    public string InfoText
    {
        get => _infoText;
        set
        {
            this.RaiseAndSetIfChanged(ref _infoText, value);
            this.RaisePropertyChanged(nameof(StatusText));
        }
    }

    public string StatusText => InfoText;

    public void Add(string line)
    {
        _text.Append(line).Append('\n');
        if (_text.Length > _maxChars)
        {
            // Whole lines are dropped from the start, so the text never begins mid-line.
            var cut = _text.ToString().IndexOf('\n', _text.Length - _maxChars);
            _text.Remove(0, cut < 0 ? _text.Length : cut + 1);
        }

        Revision++;
    }

    public void Clear()
    {
        _text.Clear();
        Revision++;
    }

    private async Task ExportAsync()
    {
        var name = _machineNameProvider()?.Trim();
        var suggested = $"terminal-{(string.IsNullOrEmpty(name) ? "maquina" : name)}-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
        var path = await _pickSavePath(suggested);
        if (path is null)
            return;

        await File.WriteAllTextAsync(path, Text);
        MessageRequested?.Invoke($"Terminal salvo em {path}");
    }
}
