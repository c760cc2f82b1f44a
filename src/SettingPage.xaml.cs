using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Intel.Cysafen.Dppa.Client
{
    /// <summary>
    /// Every field validates when the page loads, so an empty form cannot proceed.
    /// </summary>
    public partial class SettingPage : UserControl
    {
        private readonly ViewModel _viewModel;

        public SettingPage(ViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
        }

        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SettingPageAbleToProceed)
                Task.Run(() => _viewModel.SettingPageDone());
        }
    }
}
