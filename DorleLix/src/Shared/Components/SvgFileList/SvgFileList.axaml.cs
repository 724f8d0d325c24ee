/*
 * Code-behind for an Avalonia user control; its constructor builds the control's visual tree from
 * the paired markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;

namespace DorleLix.Modules.Shared.Components.SvgFileList
{
    public partial class SvgFileList : UserControl
    {
        public SvgFileList()
        {
            // Must run first, so elements defined in markup exist before any code uses them.
            this.InitializeComponent();
        }

        private void Button_ActualThemeVariantChanged(object? sender, EventArgs e)
        {
            
        }
        private void Button_ActualThemeVariantChanged_1(object? sender, EventArgs e)
        {

        }
    }
}
