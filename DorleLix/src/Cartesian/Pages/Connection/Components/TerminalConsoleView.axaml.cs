using Avalonia.Controls;

namespace DorleLix.Modules.Cartesian.Pages.Connection.Components
{
    public partial class TerminalConsoleView : UserControl
    {
        /// <summary>
        /// Loads the XAML layout, where Enter in the input box and the send button both run
        /// SendTerminalCommandCommand.
        /// </summary>
        public TerminalConsoleView()
        {
            InitializeComponent();
        }
    }
}
