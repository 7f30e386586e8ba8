/*
 * Holds progress state for data binding: a title, an integer value and a percent string derived
 * from it, each raising PropertyChanged on change. Reading ExecProgress resets that state and
 * opens a modal ProgressDialog with a work delegate that waits until ProgressVal reaches 100 or
 * the token is cancelled.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace EBEditor
{
    internal class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        //String
        private string progressTitle = "Title";
        public string ProgressTitle
        {
            get { return this.progressTitle; }
            set
            {
                this.progressTitle = value;
                NotifyPropertyChanged();
            }
        }

        private int progressVal = 0;
        public int ProgressVal
        {
            get { return this.progressVal; }
            set
            {
                this.progressVal = value;
                // Each value change also rewrites the percent text, so 42 becomes "42%" and raises
                // a ProgressPer notification before the ProgressVal one.
                ProgressPer = this.progressVal.ToString() + "%";
                NotifyPropertyChanged();
            }
        }
        private string progressPer = "0%";
        public string ProgressPer
        {
            get { return this.progressPer; }
            set
            {
                this.progressPer = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Every read of this getter has side effects: it resets the title and value, then blocks
        /// until the modal dialog closes.
        /// </summary>
        public bool ExecProgress
        {
            get {
                CancellationTokenSource cancelToken = new CancellationTokenSource();
                this.ProgressTitle = "実行中";
                this.ProgressVal = 0;
                var dlg = new ProgressDialog(this, () =>
                {
                    // Polls every 100 ms, so the loop ends only when other code raises ProgressVal
                    // to 100 or cancellation is requested.
                    while (this.ProgressVal < 100)
                    {
                        if (cancelToken != null
                            && cancelToken.IsCancellationRequested)
                            return;
                        Thread.Sleep(100);
                    }
                }, cancelToken);
                dlg.ShowDialog();
                // Returns false when the dialog reports cancellation, true otherwise.
                if (dlg.IsCanceled) { return false; }
                return true;
            }
        }

    }
}
