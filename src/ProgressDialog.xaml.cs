using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace EBEditor
{
    /// <summary>
    /// Runs the work on a background task once shown and closes itself when the work returns.
    /// Cancel asks the work to stop through the token source; the work then returns.
    /// </summary>
    public partial class ProgressDialog : Window
    {
        private Action work;
        private CancellationTokenSource cancelTokenSource;
        public bool IsCanceled { get; private set; }

        internal ProgressDialog(ViewModel viewModel, Action work, CancellationTokenSource cancelTokenSource)
        {
            InitializeComponent();
            this.DataContext = viewModel;
            this.work = work;
            this.cancelTokenSource = cancelTokenSource;
        }

        private async void Window_ContentRendered(object sender, EventArgs e)
        {
            await Task.Run(work);
            Close();
        }

        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            IsCanceled = true;
            cancelTokenSource.Cancel();
        }
    }
}
