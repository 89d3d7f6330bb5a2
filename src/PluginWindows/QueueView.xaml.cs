/*
 * Window that hosts QueueController. AddExternalProperties is public so that
 * UIDispatcher.ShowWindow can find it by reflection. It builds the view model from the passed
 * properties, binds it as the DataContext and closes the window when the view model raises
 * CloseRequest.
 */
using System.Windows;

namespace Resto.Front.Api.ZatcaCashRegSA.PluginWindows
{
    public partial class QueueView : Window
    {
        QueueController _viewModel;

        public QueueView()
        {
            InitializeComponent();
        }

        public void AddExternalProperties(QueueMvcProperties args)
        {
            _viewModel = new QueueController(args);
            DataContext = _viewModel;

            _viewModel.CloseRequest += (sender, e) =>
            {
                Close();
            };
        }


    }
}
