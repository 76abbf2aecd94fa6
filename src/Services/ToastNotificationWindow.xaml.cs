/*
 * Code-behind for a small popup that shows a title, a message and a type-specific icon, places
 * itself at the bottom-right of the work area, plays the system asterisk sound and closes itself
 * after six seconds. ShowToast builds and shows each popup through the application dispatcher.
 * Clicking the body runs the supplied action and closes the window, while the close button only
 * closes it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace CarePayrollFactoryAdmin
{
    public partial class ToastNotificationWindow : Window
    {
        /// <summary>
        /// Started in Window_Loaded rather than the constructor, so the six seconds count from when
        /// the toast appears.
        /// </summary>
        private readonly DispatcherTimer _closeTimer;
        public Action? OnNotificationClick { get; set; }

        public ToastNotificationWindow(string title, string message, string type = "INFO")
        {
            InitializeComponent();

            txtTitle.Text = title;
            txtMessage.Text = message;

            // Any other type, including the default "INFO", leaves the icon text and background
            // untouched.
            if (type == "CHAT")
            {
                txtIcon.Text = "💬";
                borderIcon.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235)); // Blue
            }
            else if (type == "FUND_INFLOW")
            {
                txtIcon.Text = "💰";
                borderIcon.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74)); // Green
            }
            else if (type == "TRANSACTION")
            {
                txtIcon.Text = "⚡";
                borderIcon.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(234, 88, 12)); // Orange
            }

            _closeTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(6)
            };
            _closeTimer.Tick += (s, e) =>
            {
                _closeTimer.Stop();
                this.Close();
            };
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var workArea = System.Windows.SystemParameters.WorkArea;
            // Relies on Width and Height being set explicitly, since an automatic size reads as
            // NaN here; leaves a 15-unit gap from the right and bottom edges.
            this.Left = workArea.Right - this.Width - 15;
            this.Top = workArea.Bottom - this.Height - 15;

            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }

            _closeTimer.Start();
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OnNotificationClick?.Invoke();
            this.Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            _closeTimer.Stop();
            this.Close();
        }

        public static void ShowToast(string title, string message, string type = "INFO", Action? onClick = null)
        {
            // Invoke runs the creation on the UI thread and blocks the caller until it finishes,
            // so non-UI threads can call this.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var toast = new ToastNotificationWindow(title, message, type)
                {
                    OnNotificationClick = onClick
                };
                toast.Show();
            });
        }
    }
}
