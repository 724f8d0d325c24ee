/*
 * Holds the state behind a list of SVG files: the collection, the current selection and a set of
 * commands, each exposed as a property that raises change notifications when replaced. The
 * constructor creates OpenGcodeCommand, which passes its parameter to the OpenGCodeRequested
 * callback, so the host window decides how a file is opened.
 */
using System;
using System.Reactive;
using Avalonia.Collections;
using DorleLix.Modules.Shared.Features.Svg;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Components.SvgFileList
{
    public class SvgFileListViewModel : ReactiveObject
    {
        private AvaloniaList<SvgModuleFacade> _svgFiles;
        private SvgModuleFacade? _selectedSvg;
        private ReactiveCommand<Unit, Unit> _openSvgCommand;
        private ReactiveCommand<Unit, Unit> _saveSvgCommand;        
        private ReactiveCommand<SvgModuleFacade, Unit> _deleteSvgCommand;
        private ReactiveCommand<Unit, Unit> _convertSvgToGcodeCommand;
        private ReactiveCommand<SvgModuleFacade, Unit> _openGcodeCommand;
        private ReactiveCommand<Unit, Unit> _cleanListCommand;

        /// <summary>
        /// Assigning a new list raises PropertyChanged for this property; adding or removing items
        /// inside the same list is reported instead by AvaloniaList's own collection-changed
        /// events.
        /// </summary>
        public AvaloniaList<SvgModuleFacade> SvgFiles
        {
            get => _svgFiles;
            set => this.RaiseAndSetIfChanged(ref _svgFiles, value);
        }

        /// <summary>
        /// RaiseAndSetIfChanged raises PropertyChanged only when the new value differs from the
        /// stored one, so setting the same item again notifies nobody.
        /// </summary>
        public SvgModuleFacade SelectedSvg
        {
            get => _selectedSvg;
            set => this.RaiseAndSetIfChanged(ref _selectedSvg, value);
        }

        public ReactiveCommand<Unit, Unit> OpenSvgCommand
        {
            get => _openSvgCommand;
            set => this.RaiseAndSetIfChanged(ref _openSvgCommand, value);
        }

        public ReactiveCommand<Unit, Unit> SaveSvgCommand
        {
            get => _saveSvgCommand;
            set => this.RaiseAndSetIfChanged(ref _saveSvgCommand, value);
        }

        public ReactiveCommand<SvgModuleFacade, Unit> DeleteSvgCommand
        {
            get => _deleteSvgCommand;
            set => this.RaiseAndSetIfChanged(ref _deleteSvgCommand, value);
        }

        public ReactiveCommand<Unit, Unit> ConvertSvgToGcodeCommand
        {
            get => _convertSvgToGcodeCommand;
            set => this.RaiseAndSetIfChanged(ref _convertSvgToGcodeCommand, value);
        }

        public ReactiveCommand<SvgModuleFacade, Unit> OpenGcodeCommand
        {
            get => _openGcodeCommand;
            set => this.RaiseAndSetIfChanged(ref _openGcodeCommand, value);
        }

        public ReactiveCommand<Unit, Unit> CleanListCommand
        {
            get => _cleanListCommand;
            set => this.RaiseAndSetIfChanged(ref _cleanListCommand, value);
        }

        /// <summary>
        /// Invoked when the user wants to open a GCode file.
        /// The host window sets this to decide how to open the file.
        /// </summary>
        public Action<SvgModuleFacade>? OpenGCodeRequested { get; set; } 

        /// <summary>
        /// The command works on the item passed as its parameter, not on SelectedSvg; if no host
        /// has set OpenGCodeRequested, running it does nothing.
        /// </summary>
        public SvgFileListViewModel()
        {
            // Initialize commands
            OpenGcodeCommand = ReactiveCommand.Create((SvgModuleFacade svg) =>
            {
                // Notify the host that we want to open this GCode file
                OpenGCodeRequested?.Invoke(svg);
            });            
        }
    }
}
