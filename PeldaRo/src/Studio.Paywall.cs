/*
 * Shows the trial reminder toast and the trial paywall for unlicensed accounts, and keeps the
 * update panel's labels and status icon in step with the update checker. The reminder opens
 * bottom-right without taking focus. It closes itself after idle time, and a click on it opens the
 * paywall. The paywall is built either as an overlay inside the panel or as a separate popup,
 * chosen by PaywallInApp. The fields trialPaywallClose, trialPaywall and panelLayers are what
 * later calls use to detect an open paywall and close it. UpdateLabels derives text and a state
 * from checking, offer and statusKey. ShowUpdateState animates only when that state changes, and
 * ScheduleUpdateChecks repeats checks every three hours until dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PeldaRo {
    internal sealed partial class Studio : IDisposable {
        /// <summary>
        /// Returns at once while a reminder is open or after dispose. trialReminder is set before
        /// Show and cleared in close, so at most one reminder exists at a time.
        /// </summary>
        private void ShowTrialReminder() {
            if (trialReminder != null || disposed) return;
            ReportFunnelOnce("trial_reminder");
            var stack = new StackPanel { Margin = new Thickness(16, 16, 40, 16), VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock { Text = T("PipReminderTitle"), FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = payInk, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
            stack.Children.Add(new TextBlock { Text = T("PipReminderText"), FontSize = 13, LineHeight = 19, Foreground = payMuted, TextWrapping = TextWrapping.Wrap });

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var pipSide = new Border { ClipToBounds = true, CornerRadius = new CornerRadius(18, 0, 0, 18) };
            grid.Children.Add(pipSide);
            Grid.SetColumn(stack, 1);
            grid.Children.Add(stack);
            Window w = null;
            // Nulls w first so a second call, from the timer, the cross or a card click, does
            // nothing. trialReminder is cleared at once, so a new reminder may open while this one
            // still spends 220 ms fading before it really closes.
            Action close = delegate {
                if (w == null) return;
                Window gone = w;
                w = null;
                trialReminder = null;
                var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
                fade.Completed += delegate { gone.Close(); };
                gone.BeginAnimation(UIElement.OpacityProperty, fade);
            };
            var cross = CrossButton            (close);
            cross.Background = Brushes.Transparent;
            cross.Margin = new Thickness(0, 8, 8, 0);
            Grid.SetColumn(cross, 1);
            grid.Children.Add(cross);
            var card = new Border {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(18),
                Child = grid,
                Cursor = Cursors.Hand,
                Margin = new Thickness(24),
                Effect = new DropShadowEffect { BlurRadius = 36, ShadowDepth = 10, Direction = 270, Opacity = 0.4, Color = Color.FromRgb(10, 30, 60) },
            };
            // The window starts unactivated and fully transparent; it fades in only after layout
            // has placed it.
            w = PopupWindow         (458);
            w.ShowActivated = false;
            w.FontFamily = Panel.FontFamily;
            w.Content = card;
            w.Opacity = 0;
            // Passes the card's 24 DIP margin, the space left around the card for its drop shadow,
            // to be stored per window handle.
            SnowOnCard             (w, card.Margin.Left);
            AutomationProperties.SetName(w, T("PipReminderTitle"));

            // A click that lands on the cross is left to the cross's own handler, which already
            // runs close. Any other click closes the reminder and opens the paywall.
            card.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) {
                if (IsInside(e.OriginalSource as DependencyObject, cross)) return;
                close();
                ShowTrialPaywall();
            };
            // Sizing waits for Loaded because ActualWidth and ActualHeight are zero before layout.
            // The +24 cancels the card margin so the visible card sits 16 from the work area
            // corner. For example, with the right edge at 1920 and width 458, Left is 1470 and the
            // card's right edge is 1470+458-24 = 1904.
            w.Loaded += delegate {
                pipSide.Child = PipSide             (104, grid.ActualHeight, 96, 18, true);
                Rect area = SystemParameters.WorkArea;
                w.Left = area.Right - w.ActualWidth - 16 + 24;
                w.Top = area.Bottom - w.ActualHeight - 16 + 24;
                w.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(260)));
            };
            // Checks every 10 s. While the pointer is over the reminder it keeps waiting another
            // interval; otherwise it stops and closes.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            timer.Tick += delegate {
                if (w != null && w.IsMouseOver) return;
                timer.Stop();
                close();
            };
            // Stops the timer however the window closes, so no tick runs against a closed
            // reminder.
            w.Closed += delegate { timer.Stop(); };
            trialReminder = w;
            w.Show();
            timer.Start();
        }
        /// <summary>
        /// Converts the DIP margin to device pixels using the horizontal scale
        /// TransformToDevice.M11, falling back to 1 without a composition target; 24 at 150%
        /// scaling becomes 36. The entry is keyed by the window handle, so it is added at
        /// SourceInitialized, when the handle first exists, and removed on Closed.
        /// </summary>
        private static void SnowOnCard(Window window, double margin) {
            window.SourceInitialized += delegate {
                PresentationSource source = PresentationSource.FromVisual(window);
                double scale = source != null && source.CompositionTarget != null ? source.CompositionTarget.TransformToDevice.M11 : 1;
                Native.SnowInsets[new System.Windows.Interop.WindowInteropHelper(window).Handle] = (int)Math.Round(margin * scale);
            };
            window.Closed += delegate {
                Native.SnowInsets.Remove(new System.Windows.Interop.WindowInteropHelper(window).Handle);
            };
        }
        /// <summary>
        /// Walks upward from d, using visual parents for Visual and Visual3D nodes and logical
        /// parents otherwise, for example a Run inside a TextBlock. It returns false for a null
        /// start or when the root is reached without meeting parent.
        /// </summary>
        private static bool IsInside(DependencyObject d, DependencyObject parent) {
            while (d != null) {
                if (d == parent) return true;
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }
        /// <summary>
        /// Picks among purchasable plans that have a price: fewest devices first, then lowest minor
        /// amount. It returns null while plans are unloaded or when none qualify, which the paywall
        /// shows as a hidden price.
        /// </summary>
        private StorePlan PaywallPlan() {
            if (storePlans == null) return null;
            return storePlans.Where(p => p.purchasable && p.price != null).OrderBy(p => p.deviceLimit).ThenBy(p => p.price.amountMinor).FirstOrDefault();
        }
        /// <summary>
        /// Every currency is divided by 100. USD gets a leading $ and drops whole cents, so 1900
        /// gives "$19" and 1999 gives "$19.99". Others always show two decimals then the code, such
        /// as "19.99 EUR", formatted with the invariant culture. A null price gives an empty
        /// string.
        /// </summary>
        private static string PaywallPrice(MarketPrice price) {
            if (price == null) return "";
            if (price.currency == "USD") return "$" + (price.amountMinor % 100 == 0 ? (price.amountMinor / 100).ToString() : ((decimal)price.amountMinor / 100).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            return ((decimal)price.amountMinor / 100).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + price.currency;
        }
        private bool PaywallInApp {
            get { return true; }
        }
        // The in-panel window opens inside the panel itself, over the card.
        private Grid PanelLayers() {
            // Runs its body once: it moves the panel's existing content into a new Grid so
            // overlays can stack above it. Later calls return the same grid, so the Escape handler
            // below is attached only once.
            if (panelLayers != null) return panelLayers;
            UIElement content = (UIElement)Panel.Content;
            Panel.Content = null;
            panelLayers = new Grid();
            panelLayers.Children.Add(content);
            Panel.Content = panelLayers;
            Panel.PreviewKeyDown += delegate(object s, KeyEventArgs e) {
                // Escape closes the paywall only when it lives in the panel; a popup paywall, with
                // trialPaywall set, handles its own Escape.
                if (e.Key == Key.Escape && trialPaywallClose != null && trialPaywall == null) {
                    trialPaywallClose();
                    e.Handled = true;
                }
            };
            return panelLayers;
        }
        private void ShowTrialPaywall(bool preview = false) {
            // Outside preview it opens only for an account marked unlicensed. If a paywall is
            // already open it is raised, either the popup window or the panel hosting the overlay,
            // instead of building a second one.
            if (disposed || !preview && (pipAccount == null || !pipAccount.Unlicensed)) return;
            if (trialPaywallClose != null) {
                if (trialPaywall != null) { trialPaywall.Activate(); return; }
                BringPanelForward();
                return;
            }
            if (!preview) ReportFunnelOnce("trial_paywall");
            // Starts loading plans if none are loaded or loading yet; the price fill and poll
            // below cover plans arriving later.
            if (storePlans == null && !storeLoading && pipAccount != null) LoadStorePlans();
            bool inApp = PaywallInApp;
            double side = inApp ? 230 : 250;
            double radius = 24;
            var card = new StackPanel { Margin = new Thickness(30, 34, 34, 30) };
            card.Children.Add(new TextBlock { Text = T("PaywallTitle"), FontSize = 28, FontWeight = FontWeights.Bold, Foreground = payInk, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 40, 10) });
            card.Children.Add(new TextBlock { Text = T("PaywallText"), FontSize = 15, LineHeight = 23, Foreground = payMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) });

            var priceRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
            var price = new TextBlock { FontSize = 38, FontWeight = FontWeights.Bold, Foreground = payInk, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 12, 0) };
            priceRow.Children.Add(price);
            priceRow.Children.Add(new TextBlock { Text = T("PaywallOnce"), FontSize = 13, Foreground = paySoft, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 9) });
            card.Children.Add(priceRow);

            foreach (string point in new[] { "PaywallPoint1", "PaywallPoint2", "PaywallPoint3", "PaywallPoint4" }) {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                row.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M3.5,8.5 L6.5,11.5 L12.5,4.5"), Stroke = payBlue, StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Width = 16, Height = 16, Margin = new Thickness(0, 1, 10, 0), VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(new TextBlock { Text = T(point), FontSize = 14, Foreground = payInk, VerticalAlignment = VerticalAlignment.Center });
                card.Children.Add(row);
            }

            // IsDefault is set only in popup form, so Enter triggers buy there and not inside the
            // shared panel.
            var buy = new Button {
                Content = T("PaywallButton"),
                Height = 50,
                Margin = new Thickness(0, 14, 0, 0),
                Background = payBlue,
                Foreground = Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand,
                Template = HoverTemplate(14, payBlueHover, payBluePressed),
                IsDefault = !inApp,
                Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 6, Direction = 270, Opacity = 0.45, Color = Color.FromRgb(47, 116, 224) },
            };
            AutomationProperties.SetAutomationId(buy, "PaywallBuy");
            card.Children.Add(buy);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(side) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var pipSide = new Border { CornerRadius = new CornerRadius(radius, 0, 0, radius) };
            grid.Children.Add(pipSide);
            Grid.SetColumn(card, 1);
            grid.Children.Add(card);
            Window w = null;
            Grid layer = null;
            DispatcherTimer wait = null;
            // Guarded by trialPaywallClose so it runs once. It clears the shared fields first,
            // stops the price poll, then closes the popup at once or fades the overlay for 160 ms
            // before removing it from panelLayers.
            Action close = delegate {
                if (trialPaywallClose == null) return;
                trialPaywallClose = null;
                trialPaywall = null;
                if (wait != null) wait.Stop();
                if (w != null) {
                    Window gone = w;
                    w = null;
                    gone.Close();
                }
                if (layer != null) {
                    Grid gone = layer;
                    layer = null;
                    var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(160));
                    fade.Completed += delegate { panelLayers.Children.Remove(gone); };
                    gone.BeginAnimation(UIElement.OpacityProperty, fade);
                }
            };
            var cross = CrossButton            (close);
            cross.Margin = new Thickness(0, 14, 14, 0);
            Grid.SetColumn(cross, 1);
            grid.Children.Add(cross);
            var window = new Border {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(radius),
                Child = grid,
                Margin = new Thickness(inApp ? 24 : 36),
                MaxWidth = inApp ? 680 : double.PositiveInfinity,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect { BlurRadius = inApp ? 40 : 60, ShadowDepth = inApp ? 12 : 18, Direction = 270, Opacity = inApp ? 0.45 : 0.5, Color = Color.FromRgb(5, 15, 35) },
            };
            // Writes the current plan's price and collapses the price text while no plan is
            // available.
            Action fill = delegate {
                StorePlan shown = PaywallPlan();
                price.Text = PaywallPrice(shown == null ? null : shown.price);
                price.Visibility = shown == null ? Visibility.Collapsed : Visibility.Visible;
            };
            fill();
            // Polls once a second, refilling the price until a plan appears or the paywall is
            // closed. It is started only when no plan was ready at open.
            wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            wait.Tick += delegate {
                fill();
                if (PaywallPlan() != null || trialPaywallClose == null) wait.Stop();
            };
            if (PaywallPlan() == null) wait.Start();
            // Rebuilds the side artwork at the grid's current height on every resize, skipping the
            // zero height seen before layout.
            grid.SizeChanged += delegate {
                if (grid.ActualHeight <= 0) return;
                pipSide.Child = PipSide(side, grid.ActualHeight, inApp ? 200 : 210, radius, false);
            };
            // Reads the plan before close because close tears the paywall down. It then raises the
            // panel and raises a Click on ProfileNav as if the user pressed it. BuyPlan runs only
            // for a sandbox checkout account.
            buy.Click += delegate {
                if (!preview) ReportFunnelOnce("paywall_buy");
                StorePlan plan = PaywallPlan();
                close();
                BringPanelForward();
                Find<Button>("ProfileNav").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if (plan != null && pipAccount != null && pipAccount.SandboxCheckout) BuyPlan(plan);
            };
            // Skipped in preview, where pipAccount may be null. A null profile is recorded as an
            // empty string, and settings are marked only on the first addition.
            if (!preview) {
                string profile = pipAccount.Profile ?? "";
                if (!prefs.PaywallShown.Contains(profile)) {
                    prefs.PaywallShown.Add(profile);
                    MarkSettings();
                }
            }
            // Set before either branch so repeat calls see the paywall as open and Escape or close
            // can reach it.
            trialPaywallClose = close;
            paywallPreview = preview;
            if (inApp) {
                BringPanelForward();
                // Dims the panel except a 40 DIP strip at the top. Swallowing MouseLeftButtonDown
                // keeps clicks from reaching controls underneath, and the layer fades in over 200
                // ms.
                layer = new Grid { Background = new System.Windows.Media.SolidColorBrush(Color.FromArgb(200, 12, 26, 44)), Margin = new Thickness(0, 40, 0, 0), Opacity = 0 };
                layer.Children.Add(window);
                layer.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; };
                PanelLayers().Children.Add(layer);
                layer.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
                return;
            }
            w = PopupWindow           (752);
            w.FontFamily = Panel.FontFamily;
            w.Content = window;
            w.Title = T("PaywallTitle");
            w.ShowInTaskbar = true;
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            w.Topmost = false;
            w.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape) close(); };
            // Dragging starts only on the card background or grid themselves, so buttons and text
            // keep their own clicks. DragMove throws InvalidOperationException when the left
            // button is no longer down, and that case is ignored.
            window.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
                // The popup has no title bar; the card is where the user grabs it.
                if (e.OriginalSource == window || e.OriginalSource == grid) {
                    try { w.DragMove(); } catch (InvalidOperationException) { }
                }
            };
            // When something else closes the window, w is still set and close runs to clear state.
            // When close itself closed it, w is already null and nothing repeats.
            w.Closed += delegate {
                if (w != null) {
                    w = null;
                    close();
                }
            };
            trialPaywall = w;
            w.Show();
            w.Activate();
        }
        /// <summary>
        /// Switching Topmost on and straight back off raises the panel above other windows without
        /// leaving it pinned on top.
        /// </summary>
        private void BringPanelForward() {
            if (!Panel.IsVisible) Panel.Show();
            if (Panel.WindowState == WindowState.Minimized) Panel.WindowState = WindowState.Normal;
            Panel.Topmost = true;
            Panel.Activate();
            Panel.Topmost = false;
        }
        private void UpdateLabels() {
            Find<TextBlock>("VersionLabel").Text = T("VersionLabel");
            Find<TextBlock>("InstalledVersion").Text = LocalUpdate.Display(LocalUpdate.Installed);
            // Text priority: while checking, the download percent if it is 0 or more, else a
            // checking message; then an available offer; otherwise the text for statusKey.
            Find<TextBlock>("UpdateStatus").Text = checking ? (downloadPercent >= 0 ? string.Format(T("UpdateDownloading"), downloadPercent) : T("UpdateChecking")) : offer == null ? T(statusKey) : string.Format(T("UpdateAvailable"), LocalUpdate.Display(offer.Version));
            // Maps to the icon state: network or invalid failures become "failed", UpToDate
            // becomes "latest", and any other key shows no mark.
            ShowUpdateState(checking ? "checking" : offer != null ? "available" : statusKey == "UpdateInvalid" || statusKey == "UpdateNetwork" ? "failed" : statusKey == "UpToDate" ? "latest" : null);
            Button refresh = Find<Button>("RefreshUpdate");
            refresh.Content = T("CheckUpdate");
            // Both buttons are disabled during a check or install; install additionally needs an
            // offer.
            refresh.IsEnabled = !checking && !installing;
            Button install = Find<Button>("InstallUpdate");
            bool ready = offer != null && !checking && !installing;
            install.Content = T("Update");
            install.IsEnabled = ready;
            install.Background = ready ? Brushes.White : updatesMuted;
            install.Foreground = ready ? updatesInk : Brushes.LightGray;
        }
        private void ShowUpdateState(string state) {
            // Returns when the state is unchanged, so frequent label refreshes do not restart the
            // spin or the arrival animation.
            if (state == shownState) return;
            shownState = state;
            System.Windows.Shapes.Ellipse spinner = Find<System.Windows.Shapes.Ellipse>("UpdateSpinner");
            System.Windows.Shapes.Path mark = Find<System.Windows.Shapes.Path>("UpdateMark");
            RotateTransform rotation = (RotateTransform)spinner.RenderTransform;
            // The reduced motion preference drops the spin. Checking stays as
            // still words plus the open arc, never nothing at all.
            bool motion = SystemParameters.ClientAreaAnimation;
            spinner.Visibility = state == "checking" ? Visibility.Visible : Visibility.Collapsed;
            // Passing null removes any running spin, so leaving "checking" or lacking motion stops
            // the rotation.
            rotation.BeginAnimation(RotateTransform.AngleProperty, state == "checking" && motion ? new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever } : null);
            string data = state == "latest" ? "M3.5,9.5 L7.5,13.2 L14.5,5" : state == "available" ? "M9,3 L9,13.5 M4.8,9.4 L9,13.5 L13.2,9.4" : state == "failed" ? "M9,3.5 L9,10 M9,14 L9,14.2" : null;
            TextBlock status = Find<TextBlock>("UpdateStatus");
            // No mark for this state: it hides the icon and restores the status text's inherited
            // colour.
            if (data == null) {
                mark.Visibility = Visibility.Collapsed;
                status.ClearValue(TextBlock.ForegroundProperty);
                return;
            }
            Color color = state == "latest" ? Color.FromRgb(127, 220, 164) : state == "available" ? Color.FromRgb(171, 209, 255) : Color.FromRgb(240, 206, 145);
            var foreground = new SolidColorBrush(color);
            foreground.Freeze();
            mark.Data = Geometry.Parse(data);
            mark.Stroke = foreground;
            mark.Visibility = Visibility.Visible;
            status.Foreground = foreground;
            // Without motion the mark simply appears at full size.
            if (!motion) return;
            // Scales the mark from 0.3 to 1 with a slight overshoot, while the status text fades
            // in.
            var arrive = new System.Windows.Media.Animation.DoubleAnimation(0.3, 1, TimeSpan.FromMilliseconds(380)) { EasingFunction = new System.Windows.Media.Animation.BackEase { Amplitude = 0.6, EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
            ScaleTransform scale = (ScaleTransform)mark.RenderTransform;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, arrive);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, arrive);
            status.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
        }
        /// <summary>
        /// Lets timer and startup code begin a check without awaiting it.
        /// </summary>
        private async void CheckForUpdate(bool atStartup) {
            await RefreshUpdateOffer(atStartup);
        }
        /// <summary>
        /// Every tick runs a check with atStartup true. After dispose the next tick stops the timer
        /// instead of checking.
        /// </summary>
        private void ScheduleUpdateChecks() {
            updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(3) };
            updateTimer.Tick += delegate {
                if (disposed) {
                    updateTimer.Stop();
                    return;
                }
                CheckForUpdate(true);
            };
            updateTimer.Start();
        }
    }
}
