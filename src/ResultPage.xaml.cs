/*
 * Result page code-behind; it shows the shared view model through data binding.
 */
using System.Windows.Controls;

namespace Intel.Cysafen.Dppa.Client
{
    public partial class ResultPage : UserControl
    {
        public ResultPage(ViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
