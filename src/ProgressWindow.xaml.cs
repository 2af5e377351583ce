/*
 * Window with a status line and a progress bar. UpdateStatus and UpdateProgress apply values
 * through Dispatcher.Invoke, so background threads can call them, and each call waits until the UI
 * thread has applied the value.
 */
using System.Windows;

namespace EvnoRex
{
    public partial class ProgressWindow : Window
    {
        public string Status { get; set; }

        public ProgressWindow(string title, string initialStatus)
        {
            InitializeComponent();
            Title = title;
            StatusTextBlock.Text = initialStatus;
            ProgressBar.Value = 0;
        }

        public void UpdateStatus(string status)
        {
            Dispatcher.Invoke(() =>
            {
                StatusTextBlock.Text = status;
            });
        }

        public void UpdateProgress(int progress)
        {
            Dispatcher.Invoke(() =>
            {
                ProgressBar.Value = progress;
            });
        }
    }
}
