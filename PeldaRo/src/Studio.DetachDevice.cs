/*
 * Runs the account-side steps for freeing a device slot, buying the upgrade plan and signing in
 * with Google. The nested dialog first tries an immediate revoke; when that returns false without
 * an error, it switches to an emailed six-digit code flow through send, which stores the challenge
 * that Confirm later verifies. Every async method captures pipAccount before awaiting and drops
 * its result if the account was replaced or the studio disposed meanwhile. The dialog's closed and
 * busy flags, and the studio's notice fields, are shared state that each step rechecks after every
 * await.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;

namespace PeldaRo
{
    internal sealed partial class Studio : IDisposable
    {
        private sealed partial class DetachDeviceDialog
        {
            /// <summary>
            /// Closes the detail view and refreshes devices; when the base license is not current,
            /// pip controls and the market are rebuilt first. An account resync follows only when
            /// the removed device is another machine and the account still reports a device
            /// problem.
            /// </summary>
            public void Finish()
            {
                studio.CloseDetail();
                if (owner.BaseLicenseCurrent)
                {
                    studio.RefreshDevices();
                }
                else
                {
                    studio.RefreshPipControls(false);
                    studio.ReloadMarket();
                    studio.RefreshDevices();
                }

                if (device.deviceId != owner.DeviceId && owner.DeviceProblem != null)
                {
                    studio.SyncPipAccount();
                }
            }

            public async void Confirm(object sender, RoutedEventArgs e)
            {
                // Ignores clicks after the dialog closes, while a request is running, or once the
                // signed-in account differs from the one the dialog was opened for.
                if (closed || busy || owner != studio.pipAccount)
                {
                    return;
                }

                if (quick)
                {
                    busy = true;
                    refresh();
                    status.Visibility = Visibility.Collapsed;
                    act.Content = studio.T("ProfileCodeChecking");
                    // Stays false when the revoke throws, so the checks below tell a thrown error
                    // from a plain refusal.
                    bool detached = false;
                    try
                    {
                        detached = await owner.RevokeDeviceAsync(device.deviceId);
                    }
                    catch (Exception)
                    {
                        if (!closed)
                        {
                            fail(studio.T("PipAccountError"));
                        }
                    }
                    finally
                    {
                        busy = false;
                        if (!closed)
                        {
                            act.Content = studio.T("DetachDevice");
                        }

                        refresh();
                    }

                    // The await may outlive the dialog or the account, so nothing more is touched
                    // in either case.
                    if (closed || owner != studio.pipAccount)
                    {
                        return;
                    }

                    if (detached)
                    {
                        done();
                        return;
                    }

                    // fail made the status visible, so the error stays on screen. A refusal
                    // without an error instead clears quick, so later clicks take the code path
                    // below.
                    if (status.Visibility == Visibility.Visible)
                    {
                        return;
                    }

                    quick = false;
                    text.Text = studio.T("DeviceConfirm");
                    await send();
                    return;
                }

                if (challenge == null)
                {
                    await send();
                    return;
                }

                // Accepts exactly six ASCII digits before any network call: "123456" passes, while
                // "12345" and "12a456" are refused locally.
                if (code.Text.Length != 6 || !code.Text.All(IsDigit))
                {
                    fail(studio.T("PipCodePrompt"));
                    return;
                }

                busy = true;
                refresh();
                act.Content = studio.T("ProfileCodeChecking");
                try
                {
                    await owner.VerifySensitiveActionAsync(device.deviceId, challenge, code.Text);
                    if (closed || owner != studio.pipAccount)
                    {
                        return;
                    }

                    done();
                }
                catch (Exception exc)
                {
                    PipHttpError error = exc as PipHttpError;
                    if (!closed)
                    {
                        // A 429 shows the rate-limit text with the minutes from WaitMinutes; any
                        // other failure is reported as a rejected code.
                        fail((error != null && error.Status == 429) ? string.Format(studio.T("CodeEmailLimit"), Studio.WaitMinutes(error)) : studio.T("ProfileCodeRejected"));
                    }
                }
                finally
                {
                    // Runs on the early return inside try as well, so busy never stays set.
                    busy = false;
                    if (!closed)
                    {
                        act.Content = studio.T("DetachDevice");
                    }

                    refresh();
                }
            }

            public void MarkClosed()
            {
                // Later awaits see closed and skip UI updates; stopping pause halts the resend
                // countdown that SendDetach starts.
                closed = true;
                pause.Stop();
            }

            private static bool IsDigit(char c)
            {
                // Only '0' through '9' pass, unlike char.IsDigit, which also accepts other Unicode
                // decimal digits.
                return c >= '0' && !(c > '9');
            }

            private async Task SendDetach()
            {
                busy = true;
                refresh();
                status.Visibility = Visibility.Collapsed;
                act.Content = studio.T("ProfileCodeSending");
                try
                {
                    // challenge changes only when the request succeeds, so a failed resend keeps
                    // the earlier challenge usable.
                    challenge = await owner.RequestReauthCodeAsync(device.deviceId);
                    if (closed || owner != studio.pipAccount)
                    {
                        return;
                    }

                    LocalProfile activeProfile = studio.prefs.CurrentProfile();
                    text.Text = ((activeProfile == null) ? studio.T("PipCodePrompt") : string.Format(studio.T("GateCodeText"), activeProfile.Email));
                    // Reveals the code box, marks and resend button together, then clears and
                    // focuses the box for the new code.
                    code.Visibility = (marks.Visibility = (resend.Visibility = Visibility.Visible));
                    code.Text = "";
                    code.Focus();
                    act.Content = studio.T("DetachDevice");
                    // The resend button stays disabled, its label formatted with this starting
                    // value of 60, and pause is started.
                    wait = 60;
                    resend.IsEnabled = false;
                    resend.Content = string.Format(studio.T("ProfileResendCountdown"), wait);
                    pause.Start();
                }
                catch (Exception exc)
                {
                    PipHttpError error = exc as PipHttpError;
                    if (!closed)
                    {
                        fail((error != null && error.Status == 429) ? string.Format(studio.T("CodeEmailLimit"), Studio.WaitMinutes(error)) : studio.T("PipLoginError"));
                    }

                    // With no challenge yet, the button offers sending again; when an earlier
                    // challenge survives a failed resend, it keeps the detach label so that code
                    // can still be entered.
                    if (challenge == null)
                    {
                        act.Content = studio.T("DeviceSend");
                    }
                    else
                    {
                        act.Content = studio.T("DetachDevice");
                    }
                }
                finally
                {
                    busy = false;
                    refresh();
                }
            }

            private async void ConfirmDetachNow()
            {
                // Same guards as Confirm, so this cannot start a second request or act for a
                // replaced account.
                if (closed || busy || studio.pipAccount != owner)
                {
                    return;
                }

                await send();
            }
        }

        /// <summary>
        /// Loads the upgrade price in the background while upgradeLoading is set; the flag is
        /// cleared in every case.
        /// </summary>
        private async void ReadUpgradePriceLater()
        {
            PipCloud owner = pipAccount;
            upgradeLoading = true;
            try
            {
                MarketPrice result = await owner.ReadUpgradePrice();
                // A result for a replaced account or a disposed studio is dropped; failures are
                // swallowed, leaving the previous upgradePrice.
                if (owner == pipAccount && !disposed)
                {
                    upgradePrice = result;
                    RenderSnowLock();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                upgradeLoading = false;
            }
        }

        /// <summary>
        /// Reads the account's devices and decides how to free a slot for this machine.
        /// </summary>
        private async void ProfileDeviceGuard()
        {
            PipCloud owner = pipAccount;
            if (owner == null)
            {
                return;
            }

            AccountDevice[] items;
            try
            {
                items = await owner.ReadDevices();
            }
            catch (Exception)
            {
                // The error notice is shown only if the same account is still signed in.
                if (owner == pipAccount)
                {
                    snowLockNotice = "PipAccountError";
                    RenderSnowLock();
                }

                return;
            }

            if (owner != pipAccount || disposed)
            {
                return;
            }

            // Devices other than this one: none means nothing to detach, so the account is
            // resynced; one opens the detach dialog for it; several open the profile page.
            AccountDevice[] kept = items.Where(d => d.deviceId != owner.DeviceId).ToArray();
            if (kept.Length == 0)
            {
                SyncPipAccount();
                return;
            }

            if (kept.Length == 1)
            {
                ShowDetach(owner, kept[0]);
            }
            else
            {
                // Raising ClickEvent runs the navigation button's click handlers as a user click
                // would.
                Find<Button>("ProfileNav").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }

        private async void PricingBuy()
        {
            PipCloud owner = pipAccount;
            if (owner == null)
            {
                return;
            }

            string method = await ChoosePayMethod(owner);
            if (method == null || owner != pipAccount || disposed)
            {
                return;
            }

            // Retries with the same pay method reuse the key, while a new method gets a new one.
            // For example, two card attempts share a key, and switching to crypto makes a fresh
            // 32-hex-digit "N" GUID.
            if (upgradeKey == null || upgradeMethod != method)
            {
                upgradeKey = Guid.NewGuid().ToString("N");
                upgradeMethod = method;
            }

            snowLockNotice = "BuyAppOpening";
            RenderSnowLock();
            try
            {
                Uri uri = await owner.OpenPlanOrder("plan.upgrade", upgradeKey, method);
                ProcessStartInfo start = new ProcessStartInfo(uri.ToString());
                // Shell execution opens the returned URL in the default browser; without it,
                // Process.Start would try to run the URL as an executable.
                start.UseShellExecute = true;
                Process.Start(start);
                snowLockNotice = ((method == PayCrypto) ? "BuyAppCryptoOpened" : "BuyAppOpened");
                if (method == PayCrypto)
                {
                    // The watcher's stop condition is true once the account is replaced or its
                    // plan code reads "PLAN_2".
                    WatchCryptoPurchase(() => owner != pipAccount || owner.PlanCode == "PLAN_2");
                }
            }
            catch (PipHttpError ex)
            {
                // A pending purchase error gets its own notice; every other failure shows the
                // generic buy error.
                snowLockNotice = ((ex.Code == "purchase_pending") ? "BuyAppPending" : "BuyAppError");
            }
            catch (Exception)
            {
                snowLockNotice = "BuyAppError";
            }

            if (owner == pipAccount && !disposed)
            {
                RenderSnowLock();
            }
        }

        private async void StartGoogleSignIn()
        {
            // A second call while a sign-in is waiting cancels it instead of starting another.
            if (googleSignIn != null)
            {
                googleSignIn.Cancel();
                return;
            }

            if (pipSigning)
            {
                return;
            }

            if (pipConfig == null)
            {
                gateNotice = "GoogleSignInFailed";
                RenderGateAuth();
                return;
            }

            CancellationTokenSource cancel;
            // The local copy lets finally dispose this exact source and clear the field only if it
            // still points here.
            googleSignIn = (cancel = new CancellationTokenSource());
            gateNotice = "GoogleSignInWaiting";
            pipMessage = null;
            RenderGateAuth();
            bool success = false;
            try
            {
                Dictionary<string, object> proof = await PipCloud.GoogleSignIn(pipConfig, cancel.Token);
                // An email that OpenEmail refuses, or a missing account, throws
                // InvalidDataException; pipSigning is still false then, so the catch below reports
                // failure.
                if (!OpenEmail(PipCloud.Field(proof, "email")) || pipAccount == null)
                {
                    throw new InvalidDataException("Profile");
                }

                pipSigning = true;
                RenderProfileCode();
                await pipAccount.AdoptGoogle(proof);
                success = true;
                gateNotice = null;
                pipMessage = "ProfileCodeSuccess";
                TryMeasurement();
            }
            catch (OperationCanceledException)
            {
                // Cancellation through this token, via the second call above, clears the notice;
                // an OperationCanceledException without it counts as cancelled by the user.
                gateNotice = (cancel.IsCancellationRequested ? null : "GoogleSignInCancelled");
            }
            catch (TimeoutException)
            {
                gateNotice = "GoogleSignInCancelled";
            }
            catch (Exception exception)
            {
                // Once pipSigning is set and the account reports signed in, the sign-in itself
                // stands even though a later step threw, so it is treated as success with a
                // warning message.
                if (pipAccount != null && pipAccount.SignedIn && pipSigning)
                {
                    success = true;
                    gateNotice = null;
                    pipMessage = ((exception is PipDeviceKeyError) ? "MarketKeyUnavailable" : "ProfileCodeAcceptedSyncFailed");
                }
                else
                {
                    gateNotice = "GoogleSignInFailed";
                }
            }
            finally
            {
                if (googleSignIn == cancel)
                {
                    googleSignIn = null;
                }

                cancel.Dispose();
                // After disposal the UI is left alone; otherwise the controls and gate are
                // redrawn, and post-login refreshes run only on success.
                if (!disposed)
                {
                    pipSigning = false;
                    RefreshPipControls(marketGroup == "PIP");
                    if (success)
                    {
                        WallpaperAccountUpdated();
                        MarketAfterAuth();
                    }

                    RenderAccountGate();
                }
            }
        }
    }
}
