/*
 * Progress page code-behind bound to the shared view model, plus a converter that turns a stage's
 * integer offset into a state label.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Intel.Cysafen.Dppa.Client
{
    public partial class ProgressPage : UserControl
    {
        public ProgressPage(ViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }

    /// <summary>
    /// A stage's offset from the current one: negative is waiting, 0 running, positive done.
    /// </summary>
    public class StageStateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The cast throws unless the bound value is a boxed int; for example -2 gives Waiting,
            // 0 gives Running and 3 gives Done.
            int offset = (int)value;
            return offset < 0 ? "Waiting" : offset == 0 ? "Running" : "Done";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Used one-way only, so converting back is not supported.
            throw new NotSupportedException();
        }
    }
}
