/*
 * Creates the view model that drives the pages and passes the window's message box buttons on to
 * it, so a stage waiting on a worker thread can go on.
 */
using System;
using System.Windows;

namespace Intel.Cysafen.Dppa.Client
{
    public partial class MainWindow : Window
    {
        private readonly ViewModel _viewModel;

        public MainWindow()
        {
            InitializeComponent();
            // The view model receives this window, and the same instance becomes the DataContext
            // that the window's bindings read.
            _viewModel = new ViewModel(this);
            DataContext = _viewModel;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.MessageBoxDone();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.YesNoMessageBoxYes();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.YesNoMessageBoxNo();
        }

        /// <summary>
        /// Disposing the view model stops the local server.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            _viewModel.Dispose();
        }
    }
}
