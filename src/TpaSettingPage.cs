using System.Windows.Controls;

namespace Intel.Cysafen.Dppa.Client
{
    /// <summary>
    /// Nothing shows this page yet, so it holds no controls.
    /// </summary>
    public class TpaSettingPage : UserControl
    {
        public TpaSettingPage(ViewModel viewModel)
        {
            DataContext = viewModel;
        }
    }
}
