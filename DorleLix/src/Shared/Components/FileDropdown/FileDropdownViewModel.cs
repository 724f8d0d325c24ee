/*
 * Holds the state of a dropdown over a list of SVG module facades: the list, the selected entry
 * and the entry currently open. Assigning Files moves the CollectionChanged subscription to the
 * new list, and EnsureSelectedFile then keeps the selection valid, falling back to the first entry
 * or to null when the list is empty. Changing SelectedFile or CurrentlyOpenFile re-raises the
 * derived flags and recomputes IsHighlighted. The commands are supplied from outside through their
 * setters; this class only stores them.
 */
using Avalonia.Collections;
using DorleLix.Modules.Shared.Features.Svg;
using ReactiveUI;
using System;
using System.Collections.Specialized;
using System.Reactive;

namespace DorleLix.Modules.Shared.Components.FileDropdown
{
    public class FileDropdownViewModel : ReactiveObject
    {
        private AvaloniaList<SvgModuleFacade> _files;
        private SvgModuleFacade _selectedFile;
        private SvgModuleFacade _currentlyOpenFile;
        private bool _isHighlighted;
        private ReactiveCommand<SvgModuleFacade, Unit> _removeSelectedCommand;
        private ReactiveCommand<Unit, Unit> _openSelectedCommand;
        private ReactiveCommand<string, Unit> _renameSelectedCommand;

        public AvaloniaList<SvgModuleFacade> Files
        {
            get => _files;
            set
            {
                if (_files is not null)
                {
                    // Unhooks the old list first so that later edits to it no longer change this
                    // selection.
                    _files.CollectionChanged -= OnFilesCollectionChanged;
                }

                this.RaiseAndSetIfChanged(ref _files, value);

                if (_files is not null)
                {
                    _files.CollectionChanged += OnFilesCollectionChanged;
                }

                // Runs even when the same list is reassigned, so the selection is checked against
                // the list's current contents.
                EnsureSelectedFile();
            }
        }

        public SvgModuleFacade SelectedFile
        {
            get => _selectedFile;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedFile, value);
                this.RaisePropertyChanged(nameof(HasSelection));
                this.RaisePropertyChanged(nameof(CanOpenSelected));
                this.RaisePropertyChanged(nameof(IsCurrentFileOpen));
                // Highlighted only when the selected entry is the open one: selecting the open
                // file sets it, selecting any other entry clears it.
                IsHighlighted = IsCurrentFileOpen;
            }
        }

        public SvgModuleFacade CurrentlyOpenFile
        {
            get => _currentlyOpenFile;
            set
            {
                this.RaiseAndSetIfChanged(ref _currentlyOpenFile, value);
                this.RaisePropertyChanged(nameof(CanOpenSelected));
                this.RaisePropertyChanged(nameof(IsCurrentFileOpen));
                IsHighlighted = IsCurrentFileOpen;
            }
        }

        public bool HasSelection => SelectedFile is not null;

        /// <summary>
        /// With a selection, exactly one of IsCurrentFileOpen and CanOpenSelected is true; with
        /// none, both are false.
        /// </summary>
        public bool IsCurrentFileOpen => SelectedFile is not null && SelectedFile == CurrentlyOpenFile;

        public bool CanOpenSelected => SelectedFile is not null && SelectedFile != CurrentlyOpenFile;

        public bool IsHighlighted
        {
            get => _isHighlighted;
            private set => this.RaiseAndSetIfChanged(ref _isHighlighted, value);
        }

        public ReactiveCommand<SvgModuleFacade, Unit> RemoveSelectedCommand
        {
            get => _removeSelectedCommand;
            set => this.RaiseAndSetIfChanged(ref _removeSelectedCommand, value);
        }

        public ReactiveCommand<Unit, Unit> OpenSelectedCommand
        {
            get => _openSelectedCommand;
            set => this.RaiseAndSetIfChanged(ref _openSelectedCommand, value);
        }

        public ReactiveCommand<string, Unit> RenameSelectedCommand
        {
            get => _renameSelectedCommand;
            set => this.RaiseAndSetIfChanged(ref _renameSelectedCommand, value);
        }

        private string _editingName = string.Empty;
        public string EditingName
        {
            get => _editingName;
            set => this.RaiseAndSetIfChanged(ref _editingName, value);
        }

        /// <summary>
        /// Seeds the edit text with the selected entry's name, or an empty string when nothing is
        /// selected.
        /// </summary>
        public void BeginRename()
        {
            EditingName = SelectedFile?.Name ?? string.Empty;
        }

        private void OnFilesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            EnsureSelectedFile();
        }

        private void EnsureSelectedFile()
        {
            if (Files is null || Files.Count == 0)
            {
                // Skips the setter when the selection is already null, which avoids raising the
                // three extra notifications for no change.
                if (SelectedFile is not null)
                {
                    SelectedFile = null;
                }

                return;
            }

            // If the selected entry was removed from the list, for example, the selection moves to
            // the first entry.
            if (SelectedFile is null || !Files.Contains(SelectedFile))
            {
                SelectedFile = Files[0];
            }
        }
    }
}
