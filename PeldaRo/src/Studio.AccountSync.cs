/*
 * Runs the account-related asynchronous UI workflows of Studio: usage measurement reporting, the
 * payment method picker, support thread loading and sending, gift claims, account synchronization
 * and the login code exchange. Most methods capture pipAccount before awaiting and afterwards
 * compare it by reference, so results that arrive after a sign-out or a new sign-in are dropped.
 * The pipSyncing and pipSigning flags keep sync and login from overlapping. supportRevision does
 * the same job for support views, letting stale replies be discarded once the view has been
 * redrawn. The two nested classes carry the state that support button click handlers need.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
namespace PeldaRo
{
    internal sealed partial class Studio : IDisposable
    {
        /// <summary>
        /// Reports usage at most once at a time, tracked through measurementRequest, and only when
        /// every consent, staging, profile and license condition holds.
        /// </summary>
        private async void TryMeasurement()
        {
            PipCloud account = pipAccount; LocalProfile profile = prefs.CurrentProfile();
            // The account must belong to the current profile's MarketId, be signed in, attached to
            // the device and hold a current base license.
            if (!disposed && measurementRequest == null && profile != null && profile.MeasurementConsent && PipCloud.MeasurementStaging(pipConfig) && account != null
                && account.Profile == profile.MarketId && account.SignedIn && !account.DeviceDetached && account.BaseLicenseCurrent)
            {
                var request = new CancellationTokenSource();
                // status stays null on cancellation, on a generic failure or on a false result, so
                // the previous measurementResponse is kept in those cases.
                measurementRequest = request; string status = null;
                try { if (await account.ReportUsage(request.Token).ConfigureAwait(true)) status = "HTTP 204"; }
                catch (OperationCanceledException) { }
                catch (PipHttpError error) { status = "HTTP " + error.Status.ToString(System.Globalization.CultureInfo.InvariantCulture); }
                catch (Exception) { }
                finally
                {
                    // Only the request still registered clears the field, and the response is
                    // shown only if the same account is active and consent is still given.
                    if (ReferenceEquals(measurementRequest, request)) { measurementRequest = null; if (!disposed && ReferenceEquals(account, pipAccount) && profile.MeasurementConsent) { if (status != null) measurementResponse = status; RefreshMeasurement(); } }
                    request.Dispose();
                }
            }
        }
        /// <summary>
        /// Returns PayCard without a dialog when the crypto check fails, reports false, or the
        /// Studio is disposed. Returns null when the dialog is closed with × or Escape.
        /// </summary>
        private async Task<string> ChoosePayMethod(PipCloud account)
        {
            bool crypto;
            try { crypto = await account.CryptoAvailable().ConfigureAwait(true); } catch (Exception) { crypto = false; }
            if (!crypto || disposed) return PayCard;
            string chosen = null; var dialog = new Window();
            dialog.Title = T("PayMethodTitle"); dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner; dialog.Owner = Panel;
            dialog.WindowStyle = WindowStyle.None; dialog.ResizeMode = ResizeMode.NoResize; dialog.AllowsTransparency = true; dialog.ShowInTaskbar = false;
            dialog.Background = Brushes.Transparent;
            dialog.Width = Math.Min(460, SystemParameters.WorkArea.Width); dialog.SizeToContent = SizeToContent.Height;
            dialog.FontFamily = Panel.FontFamily; dialog.Foreground = Panel.Foreground;
            var body = new StackPanel(); dialog.Content = new Border
            {
                CornerRadius = new CornerRadius(20), Background = Panel.Background, BorderThickness = new Thickness(1),
                BorderBrush = selectedNav,
                Padding = new Thickness(22), Child = body
            };
            // Reuses the panel's implicit Button style so the dialog matches the main window.
            var style = (Style)Panel.FindResource(typeof(Button));
            var header = new DockPanel(); header.Margin = new Thickness(0, 0, 0, 14); body.Children.Add(header);
            var close = new Button { Content = "×", Style = style, Padding = new Thickness(11, 4, 11, 4), IsCancel = true, ToolTip = T("PayMethodCancel") };
            DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
            header.Children.Add(new TextBlock { Text = T("PayMethodTitle"), TextWrapping = TextWrapping.Wrap, FontFamily = (FontFamily)Panel.FindResource("WinterDisplay"), FontSize = 22, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            // Builds one option button; its click stores the method in the captured chosen
            // variable and closes the dialog.
            Func<string, string, string, Brush, Button> addOption = (method, title, hint, background) =>
            {
                StackPanel label = new StackPanel();
                label.Children.Add(new TextBlock { Text = T(title), FontSize = 16, FontWeight = FontWeights.SemiBold });
                label.Children.Add(new TextBlock { Text = T(hint), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightSteelBlue, Margin = new Thickness(0, 3, 0, 0) });
                var option = new Button { Style = style, Content = label, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 9), Background = background };
                AutomationProperties.SetAutomationId(option, "PayMethod-" + method); AutomationProperties.SetName(option, T(title) + ". " + T(hint));
                option.Click += (s, e) => { chosen = method; dialog.Close(); };
                body.Children.Add(option); return option;
            };
            Button card = addOption(PayCard, "PayMethodCard", "PayMethodCardHint", buyAccent);
            addOption(PayCrypto, "PayMethodCrypto", "PayMethodCryptoHint", selectedNav);
            // ShowDialog blocks until a close, so chosen is read only after the user has picked an
            // option or cancelled.
            dialog.Loaded += (s, e) => card.Focus(); dialog.ShowDialog();
            return chosen;
        }
        /// <summary>
        /// revision is compared with supportRevision after the await so a reply for an outdated
        /// support view does not replace newer content.
        /// </summary>
        private async void ShowSupportThread(StackPanel host, int revision)
        {
            try
            {
                await pipAccount.SupportThreads().ConfigureAwait(true);
                if (revision != supportRevision) return;
                host.Children.Clear(); RenderSupportThread(host, revision, supportThread);
            }
            catch (Exception error)
            {
                if (revision != supportRevision) return;
                // On failure the open thread is forgotten and the error text is shown through a
                // full ShowSupport redraw.
                host.Children.Clear(); supportThread = null;
                supportStatus = SupportError(error); ShowSupport();
            }
        }
        private async void ClaimPipGift(string utcDay, string visitId)
        {
            PipCloud account = pipAccount; bool claimed = false;
            // claimed stays false when there is no account, the gift is not owned, or the claim
            // throws.
            try { if (account != null && PipOwned) claimed = await account.Claim(utcDay).ConfigureAwait(true); }
            catch (Exception) { }
            if (!disposed && ReferenceEquals(pipAccount, account)) ResolvePipGift(visitId, claimed);
        }
        private async void SyncPipAccount()
        {
            PipCloud account = pipAccount;
            // Skips the call while a sync or sign-in is already running, or when the device is
            // detached.
            if (account == null || account.DeviceDetached || pipSyncing || pipSigning) return;
            // The next sync time is pushed ten minutes ahead before awaiting, so success keeps
            // that interval and the failure paths shorten it.
            pipNextSync = DateTime.UtcNow.AddMinutes(10); pipSyncing = true;
            try
            {
                await account.Sync().ConfigureAwait(true);
                // A stale synchronization must not write into an account replaced (signed out or a new sign-in while it was in flight).
                if (ReferenceEquals(account, pipAccount)) { pipMessage = null; TryMeasurement(); }
            }
            catch (Exception error)
            {
                // A device problem retries in five minutes with no message. Other errors show a
                // message and retry in two minutes.
                if (ReferenceEquals(account, pipAccount)) { if (account.DeviceProblem != null) { pipMessage = null; pipNextSync = DateTime.UtcNow.AddMinutes(5); } else { pipMessage = error is PipDeviceKeyError ? "MarketKeyUnavailable" : "PipAccountError"; pipNextSync = DateTime.UtcNow.AddMinutes(2); } }
            }
            finally
            {
                // Clean-up and UI refresh run only for the account still active and a Studio that
                // is not disposed.
                if (ReferenceEquals(account, pipAccount) && !disposed)
                {
                    pipSyncing = false; RefreshPipControls(marketGroup == "PIP"); WallpaperAccountUpdated();
                    MarketAfterAuth();
                }
            }
        }
        private async void PipLoginClick(bool resend = false)
        {
            PipCloud account = pipAccount;
            // Without an account, the click is forwarded to the profile navigation button so the
            // user can set one up.
            if (account == null) { Find<Button>("ProfileNav").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); return; }
            if (pipSigning || pipSyncing || (resend && resendCooldown != null)) return;
            // An already usable session only needs a sync, not a new code.
            if (account.SignedIn && !account.DeviceDetached && account.Challenge == null && account.AccessibleSession) { SyncPipAccount(); return; }
            TextBox code = Find<TextBox>("PipCode");
            // A pending challenge means the entered code is exchanged; otherwise, or on resend, a
            // new code is requested.
            bool exchange = account.Challenge != null && !resend; string value = code.Text;
            // An invalid code is caught locally: the view is re-rendered and no request is sent.
            if (exchange && !ValidLoginCode(value)) { RenderProfileCode(); return; }
            pipSigning = true; pipMessage = exchange ? "ProfileCodeChecking" : "ProfileCodeSending"; RenderProfileCode();
            bool claim = false;
            try
            {
                // claim marks a completed sign-in so the wallpaper and market updates run in the
                // finally block.
                if (exchange) { await account.VerifyCode(value).ConfigureAwait(true); if (ReferenceEquals(account, pipAccount)) { claim = true; code.Clear(); ClearCodeCooldown(); pipMessage = "ProfileCodeSuccess"; TryMeasurement(); } }
                else { await account.RequestCode().ConfigureAwait(true); if (ReferenceEquals(account, pipAccount)) { code.Clear(); pipMessage = null; StartCodeCooldown(); } }
            }
            catch (Exception error)
            {
                if (ReferenceEquals(account, pipAccount))
                {
                    // Errors are mapped in order: 429 shows the email limit with its wait time,
                    // while 422, 400 or 401 during an exchange mark the code as rejected and
                    // select it for retyping. Anything else counts as a network problem.
                    PipHttpError http = error as PipHttpError;
                    // A valid login code remains successful even when the follow-up synchronization is unavailable.
                    if (exchange && account.Challenge == null && account.SignedIn) { claim = true; code.Clear(); ClearCodeCooldown(); pipMessage = error is PipDeviceKeyError ? "MarketKeyUnavailable" : "ProfileCodeAcceptedSyncFailed"; }
                    else if (http != null && http.Status == 429) { pipMessage = "CodeEmailLimit"; codeWaitMinutes =  WaitMinutes(http); }
                    else { if (exchange && http != null && (http.Status == 422 || http.Status == 400 || http.Status == 401)) { pipMessage = "ProfileCodeRejected"; code.SelectAll(); } else pipMessage = "ProfileCodeNetwork"; }
                }
            }
            finally
            {
                if (ReferenceEquals(account, pipAccount) && !disposed)
                {
                    pipSigning = false; RefreshPipControls(marketGroup == "PIP");
                    // Return focus to the single-use challenge field.
                    if (account.Challenge != null && code.IsVisible) code.Focus();
                    if (claim) { WallpaperAccountUpdated(); MarketAfterAuth(); }
                }
            }
        }
        /// <summary>
        /// Holds the controls of one support form so its click handlers share them. revision is
        /// compared with supportRevision to ignore replies once the form is outdated.
        /// </summary>
        private sealed class SupportComposer
        {
            public int revision; public ComboBox topic; public KeyValuePair<FrameworkElement, TextBox> text; public WrapPanel shots; public Button add; public Action redrawShots; public TextBlock status; public Button send; public Studio owner;
            public void DrawShots()
            {
                shots.Children.Clear();
                for (int k = 0; k < owner.supportShots.Count; k++)
                {
                    // index copies k so each remove handler deletes its own entry rather than the
                    // loop's final value.
                    int index = k;
                    Button remove = new Button { Content = "🖼 " + owner.supportShots[k].Key + "  ×", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 6), FontSize = 12, ToolTip = owner.T("SupRemoveShot") };
                    // The list is rebuilt after each removal because the remaining indices shift.
                    remove.Click += (rs, re) => { owner.supportShots.RemoveAt(index); redrawShots(); };
                    shots.Children.Add(remove);
                }
                // Adding more screenshots is disabled once SupportMaxShots is reached.
                add.IsEnabled = owner.supportShots.Count < SupportMaxShots;
            }
            /// <summary>
            /// PickShots returns error text or null; null clears the status line.
            /// </summary>
            public void AddShots(object s, RoutedEventArgs e) { string err = owner.PickShots(); redrawShots(); status.Text = err == null ? "" : err; }
            public async void Send(object s, RoutedEventArgs e)
            {
                string subject = text.Value.Text.Trim();
                if (subject.Length == 0) { status.Text = owner.T("SupEmpty"); text.Value.Focus(); return; }
                send.IsEnabled = false; status.Text = owner.T("SupSending");
                try
                {
                    List<string> visitIds = new List<string>();
                    // Uploads run one after another over a snapshot, so edits to supportShots
                    // during an await do not break the enumeration. Each returned id is passed to
                    // SupportCreate.
                    foreach (KeyValuePair<string, byte[]> shot in owner.supportShots.ToArray()) visitIds.Add(await owner.pipAccount.SupportUpload(shot.Value, "image/jpeg"));
                    // The topic comes from the selected item's Tag, and the installed version is
                    // sent with three components.
                    string thread = await owner.pipAccount.SupportCreate((string)((ComboBoxItem)topic.SelectedItem).Tag, subject, visitIds.ToArray(), LocalUpdate.Installed.ToString(3));
                    if (revision != owner.supportRevision) return;
                    owner.supportShots.Clear(); owner.supportThread = thread; owner.ShowSupport();
                }
                catch (Exception error)
                {
                    if (revision != owner.supportRevision) return;
                    // Send is re-enabled so the user can retry after an error.
                    send.IsEnabled = true; status.Text = owner.SupportError(error);
                }
            }
        }
        /// <summary>
        /// Binds one listed thread to its click handler; Open selects that thread's id and redraws
        /// the support view.
        /// </summary>
        private sealed class ThreadOpener
        {
            public SupportThread thread; public Studio owner;
            public void Open(object s, RoutedEventArgs e) { owner.supportThread = thread.id; owner.ShowSupport(); }
        }
    }
}
