using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Intel.Cysafen.Dppa.Client
{
    /// <summary>
    /// Connect and Demo run on a worker thread: the stages wait there for the message boxes that
    /// the window shows.
    /// </summary>
    public partial class LoginPage : UserControl
    {
        private readonly ViewModel _viewModel;

        public LoginPage(ViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ConnectEnabled = false;
            Task.Run(() =>
            {
                _viewModel.Connect();
                _viewModel.ConnectEnabled = true;
            });
        }

        private void DemoButton_Click(object sender, RoutedEventArgs e)
        {
            Task.Run(() => _viewModel.StartDemo());
        }
    }
}
