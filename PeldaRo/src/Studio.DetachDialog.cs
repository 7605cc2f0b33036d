using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace PeldaRo {
    internal sealed partial class Studio : IDisposable {
        // The transparent margin around the update gate that its drop shadow draws into.
        private const double Shadow = 24;
        private string supportStatus;

        /// <summary>A size of the update gate, snapped to whole device pixels at the panel's scale,
        /// so the gate's layout rounding and display-mode text stay sharp.</summary>
        private double S(double size) {
            // Example at 125 percent: S(14) is 17.5 pixels, which round-half-to-even makes 18, so
            // the result is 14.4.
            double scale = VisualTreeHelper.GetDpi(Panel).DpiScaleX;
            return Math.Round(size * scale) / scale;
        }

        /// <summary>
        /// Applies the gate's snapped font size and padding to a button and returns the same
        /// instance for inline use.
        /// </summary>
        private Button S(Button button) {
            button.FontSize = S(14);
            button.Padding = new Thickness(S(16), 0, S(16), 0);
            button.Cursor = Cursors.Hand;
            return button;
        }

        /// <summary>The answer card shows once per mail key; a click opens the answered thread.</summary>
        private void ShowSupportMail() {
            // An empty mail key means nothing to present.
            if (disposed || prefs.SupportMail.Length == 0 || prefs.SupportPresented == prefs.SupportMail) return;
            // Marked and saved before the card is built, so the card is not shown again even if it
            // is never clicked.
            prefs.SupportPresented = prefs.SupportMail;
            prefs.Save(data);
            // Captured now so the click opens the thread answered at this time, even if prefs
            // change later.
            string thread = prefs.SupportThread;
            var stack = new StackPanel { Margin = new Thickness(18, 16, 40, 16) };
            stack.Children.Add(new TextBlock { Text = T("SysSupport"), FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = payInk, Margin = new Thickness(0, 0, 0, 4) });
            stack.Children.Add(new TextBlock { Text = T("SupStatus_answered"), FontSize = 13, Foreground = payMuted, TextWrapping = TextWrapping.Wrap });
            var grid = new Grid();
            grid.Children.Add(stack);
            Window w = PopupWindow(380);
            // Guarded so the cross and a card click can both call it after the window is already
            // hidden.
            Action close = delegate { if (w.IsVisible) w.Close(); };
            var cross = CrossButton(close);
            cross.Background = Brushes.Transparent;
            cross.Margin = new Thickness(0, 8, 8, 0);
            grid.Children.Add(cross);
            var card = new Border {
                Background = Brushes.White, CornerRadius = new CornerRadius(18), Child = grid, Cursor = Cursors.Hand, Margin = new Thickness(Shadow),
                Effect = new DropShadowEffect { BlurRadius = 36, ShadowDepth = 10, Direction = 270, Opacity = 0.4, Color = Color.FromRgb(10, 30, 60) },
            };
            // The card appears without taking focus from the active window.
            w.ShowActivated = false;
            w.FontFamily = Panel.FontFamily;
            w.Content = card;
            SnowOnCard(w, card.Margin.Left);
            AutomationProperties.SetName(w, T("SysSupport"));
            card.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) {
                // Clicks on the cross are left to its own handler.
                if (IsInside(e.OriginalSource as DependencyObject, cross)) return;
                close();
                if (disposed) return;
                Show();
                settingsSection = "Support";
                Find<Button>("Options").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                supportThread = thread;
                ShowSupport();
            };
            w.Loaded += delegate {
                Rect area = SystemParameters.WorkArea;
                // With a work-area right edge at 1920 and a width of 428, Left is 1500. The
                // visible card edge then sits 16 inside the work area, and the transparent shadow
                // margin extends past it.
                w.Left = area.Right - w.ActualWidth - 16 + Shadow;
                w.Top = area.Bottom - w.ActualHeight - 16 + Shadow;
            };
            w.Show();
        }

        private void ShowDetach(PipCloud owner, AccountDevice device) {
            var dialog = new DetachDeviceDialog(this, owner, device);
            // MarkClosed runs when the detail closes, so pending requests in the dialog drop their
            // results.
            ShowDetail(T("DetachDevice"), dialog.View, dialog.MarkClosed);
        }

        /// <summary>Releases one device of the account: a direct release first, and the e-mailed
        /// code when the service asks for it.</summary>
        private sealed partial class DetachDeviceDialog {
            private readonly Studio studio;
            private readonly PipCloud owner;
            private readonly AccountDevice device;
            /// <summary>
            /// quick starts true, so the first click attempts a release without a code.
            /// </summary>
            private bool closed, busy, quick = true;
            /// <summary>
            /// Null until a code request succeeds.
            /// </summary>
            private string challenge;
            /// <summary>
            /// Seconds left before resend is allowed.
            /// </summary>
            private int wait;
            private readonly TextBlock text, status;
            private readonly TextBox code;
            private readonly ProgressBar marks;
            private readonly Button act, resend;
            private readonly DispatcherTimer pause = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            private readonly Action refresh, done;
            private readonly Action<string> fail;
            private readonly Func<Task> send;
            internal readonly StackPanel View = new StackPanel { MaxWidth = 460, HorizontalAlignment = HorizontalAlignment.Left };

            internal DetachDeviceDialog(Studio studio, PipCloud owner, AccountDevice device) {
                this.studio = studio;
                this.owner = owner;
                this.device = device;
                text = new TextBlock { Text = device.label + " · " + device.platform, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
                code = new TextBox { Style = (Style)studio.Panel.FindResource("GateField"), Height = 42, MaxLength = 6, Visibility = Visibility.Collapsed };
                AutomationProperties.SetName(code, studio.T("PipCodePrompt"));
                marks = new ProgressBar { Maximum = 6, Height = 4, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
                status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.PeachPuff, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
                // As the default button, Enter in the code box triggers Confirm.
                act = new Button { Content = studio.T("DetachDevice"), Padding = new Thickness(18, 8, 18, 8), Background = buyAccent, IsDefault = true };
                resend = new Button { Content = studio.T("ProfileResendCode"), Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(10, 0, 0, 0), Visibility = Visibility.Collapsed };
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
                row.Children.Add(act);
                row.Children.Add(resend);
                foreach (UIElement part in new UIElement[] { text, code, marks, status, row }) View.Children.Add(part);
                refresh = delegate {
                    act.IsEnabled = !busy;
                    code.IsReadOnly = busy;
                    // Resend stays disabled during a request and until the countdown reaches zero.
                    resend.IsEnabled = !busy && wait <= 0;
                };
                fail = message => { status.Text = message; status.Visibility = Visibility.Visible; };
                done = Finish;
                send = SendDetach;
                code.TextChanged += delegate { marks.Value = code.Text.Count(IsDigit); };
                // The resend countdown; at zero the button offers a new code.
                pause.Tick += delegate {
                    // Pre-decrement: starting from 60, the first tick shows 59, and the sixtieth
                    // tick stops the timer.
                    if (--wait > 0) {
                        resend.Content = string.Format(studio.T("ProfileResendCountdown"), wait);
                        return;
                    }
                    pause.Stop();
                    resend.Content = studio.T("ProfileResendCode");
                    refresh();
                };
                act.Click += Confirm;
                resend.Click += delegate { ConfirmDetachNow(); };
            }
        }
    }
}
