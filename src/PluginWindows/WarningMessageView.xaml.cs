using System.Windows;

namespace Resto.Front.Api.ZatcaCashRegSA.PluginWindows
{
    public partial class WarningMessageView : Window
    {
        public WarningMessageView()
        {
            InitializeComponent();
        }

        public void AddExternalProperties(WarningMessageArgs args)
        {
            // The OK button is the cancel button of the dialog, so it closes the window.
            DataContext = args;
        }
    }
}
