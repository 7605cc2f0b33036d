/*
 * Runs the Pip companion: it binds a cloud account for the current profile and keeps it synced,
 * renders the Pip settings and purchase controls, and drives an animated actor over snow banks in
 * the desktop overlays. InitPipAccounts and InitPipDesktop hook events once, and BindPipAccount
 * rebuilds account state whenever the profile changes. PollDesktopPip takes a time in seconds from
 * its caller, picks a world, creates the PipBehavior and ticks it directly; while the actor stays
 * visible, pipClock and PipClockTick take over the ticking. Gating checks, power events and
 * session events all lead to ResetDesktopPip, which stops the clock, clears the layer and resets
 * per-visit timing. The file also synthesizes the two WAV tones, hosts an in-app scene preview
 * player, and writes a localized HTML preview page.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Window = System.Windows.Window;

namespace PeldaRo
{
    sealed partial class Studio : IDisposable
    {
        void BindPipAccount()
        {
            // The next steps reset state tied to the previous account before a new PipCloud is
            // built, so nothing from the old profile reaches the new one.
            RemovePrivateRigs(new string[0]);
            CancelMeasurement();
            ClearCodeCooldown();
            pipAccount = null;
            pipMessage = null; pipSigning = false; pipSyncing = false;
            Find<TextBox>("PipCode").Clear();
            // An account is built only when the service config loaded and a profile exists. If the
            // constructor throws, pipAccount stays null and only the message key is recorded.
            if (pipConfig != null && prefs.CurrentProfile() != null)
            {
                try { pipAccount = new PipCloud(pipConfig, data, prefs.MarketAccount, prefs.CurrentProfile().Email); }
                catch (Exception) { pipMessage = "PipAccountError"; }
            }
            // Only a signed-in account on an attached device is synced. Otherwise the controls
            // render from local state alone.
            if (pipAccount != null && pipAccount.SignedIn && !pipAccount.DeviceDetached) SyncPipAccount();
            // The detail card and account pane are shown only while the market group is "PIP".
            RefreshPipControls(marketGroup == "PIP");
            RefreshMeasurement();
        }
        void SignOutAfterUninstall()
        {
            if (string.IsNullOrEmpty(data) || prefs == null) return;
            string marker = Path.Combine(data, UninstallSignOutMarker);
            if (!File.Exists(marker)) return;
            string accounts = Path.Combine(data, "accounts");
            if (pipConfig != null && Directory.Exists(accounts))
                foreach (string file in Directory.GetFiles(accounts, "*.bin"))
                    try
                    {
                        // The file name without its extension is passed as the account key, with
                        // no email. A failure here is swallowed so one bad file does not stop the
                        // rest.
                        PipCloud account = new PipCloud(pipConfig, data,
                            Path.GetFileNameWithoutExtension(file), null);
                        if (account.SignedIn) account.SignOut();
                    }
                    catch (Exception) { }
            prefs.ActiveEmail = null;
            prefs.OnboardingSeen = false;
            prefs.Save(data);
            try { File.Delete(marker); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// A failed config load leaves pipConfig null, which disables account creation,
        /// stored-account sign-out and the refresh timer. SignOutAfterUninstall runs before
        /// BindPipAccount so the account it binds already sees the signed-out state.
        /// </summary>
        void InitPipAccounts()
        {
            WallpaperDelivery.Authorize = WallpaperAuthorization;
            try { pipConfig = PipServiceConfig.Load(); }
            catch (Exception) { }
            SignOutAfterUninstall();
            // Acts as a toggle. When Pip is enabled it passes 0, which RenderPipVisitSettings
            // shows as the off entry; otherwise it restores the saved visit minutes.
            Find<Button>("PipRest").Click += delegate { if (PipOwned) SetPipVisits(prefs.PipEnabled ? 0 : prefs.PipVisitMinutes); };
            CheckBox sound = Find<CheckBox>("PipSoundSwitch");
            sound.Click += delegate
            {
                prefs.PipSound = sound.IsChecked == true; MarkSettings();
            };
            ComboBox frequency = Find<ComboBox>("PipFrequency");
            frequency.SelectionChanged += delegate
            {
                int index = frequency.SelectedIndex;
                // frequencyUpdating is set while RenderPipVisitSettings replaces the items and
                // selection, so those programmatic changes do not loop back into SetPipVisits. An
                // index of -1 appears when the list is reset.
                if (!frequencyUpdating && PipOwned && index >= 0)
                    SetPipVisits(pipVisitChoices[index]);
            };
            InitProfileCode();
            Find<Button>("PipLogin").Click += delegate { PipLoginClick(false); };
            if (pipConfig != null)
            {
                pipRefresh = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
                // The closure captures the UTC day and compares it on each tick to detect a date
                // change.
                DateTime marketDay = DateTime.UtcNow.Date;
                pipRefresh.Tick += delegate
                {
                    // The timer stops itself once the Studio is disposed.
                    if (disposed) { pipRefresh.Stop(); return; }
                    if (pipAccount == null || !pipAccount.SignedIn || pipAccount.DeviceDetached) return;
                    // An IOException from the checkpoint is ignored so the sync and market checks
                    // below still run.
                    try { pipAccount.Checkpoint(); }
                    catch (IOException) { }
                    // Both branches call the same sync, so a tick syncs at most once: either when
                    // the crypto watch is due or when pipNextSync has passed.
                    if (CryptoWatchDue()) SyncPipAccount();
                    else if (DateTime.UtcNow >= pipNextSync) SyncPipAccount();
                    // marketDay advances only when a reload actually starts. While the base
                    // license has lapsed or the market is busy, the new day is retried on the next
                    // minute. Otherwise a market older than MarketStale(300) reloads.
                    if (DateTime.UtcNow.Date != marketDay && pipAccount.BaseLicenseCurrent
                        && !marketBusy)
                    { marketDay = DateTime.UtcNow.Date; ReloadMarket(); }
                    else if (pipAccount.BaseLicenseCurrent && !marketBusy && MarketStale(300)) ReloadMarket();
                };
                pipRefresh.Start();
            }
            // Binding comes last, after every handler and the timer are in place.
            BindPipAccount();
        }
        /// <summary>
        /// Saves the choice. When Pip ends up disabled, the actor is torn down and pip is dropped
        /// so the next poll builds a fresh PipBehavior; otherwise the running actor receives the
        /// new interval.
        /// </summary>
        void SetPipVisits(int minutes)
        {
            prefs.SelectPipVisits(minutes);
            if (!prefs.PipEnabled)
            {
                ResetDesktopPip();
                pip = null;
            }
            else if (pip != null) pip.SetVisitInterval(minutes);
            MarkSettings();
            RenderPipVisitSettings();
            RenderWinterSet();
        }
        void RenderPipVisitSettings()
        {
            ComboBox frequency = Find<ComboBox>("PipFrequency");
            string label = T("PipFrequencyLabel");
            Find<TextBlock>("PipFrequencyLabel").Text = label;
            AutomationProperties.SetName(frequency, label);
            // The flag brackets the programmatic changes, and the finally block clears it even if
            // a lookup throws, so user selections are never ignored afterwards.
            frequencyUpdating = true;
            try
            {
                frequency.ItemsSource = pipVisitChoices.Select(m => m == 0
                    ? T("PipFrequencyOff") : string.Format(T("PipFrequencyMinutes"), m)).ToArray();
                // While disabled, the 0 (off) entry is selected. A saved minute value that is not
                // in pipVisitChoices gives -1 and leaves no selection.
                frequency.SelectedIndex = Array.IndexOf(pipVisitChoices,
                    prefs.PipEnabled ? prefs.PipVisitMinutes : 0);
            }
            finally { frequencyUpdating = false; }
            Find<Button>("PipRest").Content = T(prefs.PipEnabled ? "PipRest" : "PipWake");
            CheckBox sound = Find<CheckBox>("PipSoundSwitch");
            sound.Content = T("PipSoundSwitch");
            sound.IsChecked = prefs.PipSound;
        }
        void RefreshPipControls(bool detail)
        {
            // Does nothing until the localized labels have loaded.
            if (labels == null || labels.Count == 0) return;
            Find<Border>("PipPreferencesCard").Visibility = detail ? Visibility.Visible : Visibility.Collapsed;
            Find<TextBlock>("PipPreferencesTitle").Text = T(PipOwned ? "PipPreferencesTitle" : "PipPremium");
            Find<Button>("SignOut").Visibility = pipAccount != null && pipAccount.SignedIn
                ? Visibility.Visible : Visibility.Collapsed;
            RefreshPlanView();
            bool owned = PipOwned;
            PipCover(owned);
            RenderPipVisitSettings();
            Find<StackPanel>("PipAccountPane").Visibility = detail ? Visibility.Visible : Visibility.Collapsed;
            Button offer = Find<Button>("PipOffer");
            offer.Visibility = detail && !owned ? Visibility.Visible : Visibility.Collapsed;
            // Looks for the Pip companion SKU. The result is null while the inventory or its
            // companion list is missing.
            MarketItem item = inventory == null || inventory.companions == null ? null
                : inventory.companions.FirstOrDefault(x => x.sku == "winter.companion.pip");
            offer.IsEnabled = CanBuy(item) && !checkoutBusy;
            string offerKey;
            // The label is buy when purchasable. It is buy-later when the price is not loading and
            // either the item is known or the market is idle. Otherwise it is loading, for example
            // when there is no item and the market is busy.
            if (CanBuy(item)) offerKey = "MarketBuy";
            else if (!PriceLoading(item) && (item != null || !marketBusy)) offerKey = "PipBuyLater";
            else offerKey = "MarketPriceLoading";
            // Minor units are divided by 100 and printed with up to two decimals: 499 gives "4.99"
            // and 500 gives "5".
            offer.Content = T(offerKey) + (item == null || item.price == null ? ""
                : " · " + ((decimal)item.price.amountMinor / 100m).ToString("0.##") + " " + item.price.currency);
            Find<StackPanel>("PipOwnerOptions").Visibility = owned ? Visibility.Visible : Visibility.Collapsed;
            // An owner sees owned. A signed-in account with an accessible session that lacks Pip
            // sees unowned. Every other case, including no account, sees not verified.
            Find<TextBlock>("PipOwnership").Text = T(owned ? "PipOwned"
                : pipAccount != null && pipAccount.SignedIn && pipAccount.AccessibleSession
                    ? "PipUnowned" : "PipNotVerified");
            RenderProfileCode();
            RenderAccountGate();
        }
        /// <summary>
        /// Returns an empty array when the cards asset is absent; otherwise it deserializes the
        /// JSON and returns its cards member.
        /// </summary>
        PipPostcard[] ReadPipCards()
        {
            using (Stream cards = Asset("pip/cards/cards.json"))
            {
                if (cards == null) return new PipPostcard[0];
                using (StreamReader reader = new StreamReader(cards))
                    return new JavaScriptSerializer().Deserialize<PipCardLibrary>(reader.ReadToEnd()).cards;
            }
        }
        void InitPipDesktop()
        {
            // The world host gets the server day only while the daily gift is available, and null
            // otherwise.
            pipWorld.Day = delegate { return PipDailyAvailable ? PipServerDay : null; };
            pipWorld.Visit = RecordPipVisit;
            pipWorld.Claim = ClaimPipGift;
            pipClock.Tick += PipClockTick;
            // These SystemEvents handlers are static subscriptions, and DisposeDesktopPip removes
            // them.
            SystemEvents.PowerModeChanged += PipPowerChanged;
            SystemEvents.SessionSwitch += PipSessionChanged;
        }
        void PipPowerChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Battery status changes are ignored. Suspend and resume both reset the actor, and
            // only Suspend marks it suspended.
            if (e.Mode == PowerModes.StatusChange) return;
            // BeginInvoke moves the update onto the app dispatcher. disposed is checked again
            // there because the queued work can run after disposal.
            app.Dispatcher.BeginInvoke((Action)delegate
            {
                if (disposed) return;
                pipSuspended = e.Mode == PowerModes.Suspend;
                ResetDesktopPip();
            });
        }
        void PipSessionChanged(object sender, SessionSwitchEventArgs e)
        {
            // Only lock, unlock and remote disconnect or connect matter. Lock and disconnect hide
            // Pip, and the other two let it resume.
            if (e.Reason != SessionSwitchReason.SessionLock && e.Reason != SessionSwitchReason.SessionUnlock
                && e.Reason != SessionSwitchReason.RemoteDisconnect && e.Reason != SessionSwitchReason.RemoteConnect) return;
            app.Dispatcher.BeginInvoke((Action)delegate
            {
                if (disposed) return;
                pipLocked = e.Reason == SessionSwitchReason.SessionLock || e.Reason == SessionSwitchReason.RemoteDisconnect;
                ResetDesktopPip();
            });
        }
        /// <summary>
        /// The PipBehavior is cancelled but kept. pipTime of -1 makes the next tick use a zero
        /// delta, and pipNextPoll of 0 lets the next poll run at once.
        /// </summary>
        void ResetDesktopPip()
        {
            if (pipWish != null) pipWish.Close();
            pipClock.Stop();
            if (pipLayer != null) pipLayer.Clear();
            if (pip != null) pip.Cancel();
            pipWorld.World = null; pipWorld.Art = null;
            pipTime = -1; pipNextPoll = 0; pipSoundPhase = null;
            pipStaticGift = pipVisitBound = false;
        }
        void PollDesktopPip(double now)
        {
            // When any gate fails, teardown runs only if a world or the clock is still live, so
            // repeated polls while off do nothing.
            if (!PipOwned || !prefs.PipEnabled || !prefs.Snow || pipLocked || pipSuspended)
            {
                if (pipWorld.World != null || pipClock.IsEnabled) ResetDesktopPip();
                return;
            }
            // A profile switch discards the actor so no behavior state carries between accounts.
            if (pipProfile != prefs.MarketAccount)
            {
                ResetDesktopPip(); pip = null; pipProfile = prefs.MarketAccount;
            }
            // Virtual key 1 is the left mouse button, and bit 0x8000 means it is down now. While a
            // static gift is shown, a press skips the 0.3 s poll throttle so the click is handled
            // promptly.
            bool pendingGift = pipStaticGift && (Native.GetAsyncKeyState(1) & 0x8000) != 0;
            if (now < pipNextPoll && !pendingGift) return;
            pipNextPoll = now + 0.3;
            // If the overlay owning the chosen world is gone, everything is reset before a new
            // world is picked.
            if (pipWorld.World != null && !overlays.Exists(o => o.View.World == pipWorld.World)) ResetDesktopPip();
            // A world is picked when none is set, and re-picked every 12 seconds while no visit is
            // bound to the current one.
            if (pipWorld.World == null || (!pipVisitBound && now >= pipNextDisplayChoice))
            {
                Winter choice = PickPipWorld();
                // With no eligible bank anywhere, nothing is shown.
                if (choice == null) return;
                pipWorld.World = choice;
                pipNextDisplayChoice = now + 12;
            }
            pipFullscreen = PipDesktopState.Presentation(
                pipWorld.World.Area, prefs.PipPauseFullscreen);
            pipActive = Comfort.InputIdle() < 120;
            if (pip == null)
            {
                pip = new PipBehavior(pipWorld, Environment.TickCount);
                BindPipWish(pip, pipWorld);
            }
            // Ticks from here when the clock is off, and also when fullscreen or idle, where
            // TickDesktopPip stops the clock. That keeps the actor's state current while it is
            // paused.
            if (!pipClock.IsEnabled || pipFullscreen || !pipActive) TickDesktopPip(now);
        }
        /// <summary>
        /// Weighted single-pass selection: each world with weight w replaces the current pick with
        /// probability w/total, so the final pick is proportional to weight. The first eligible
        /// world is always taken, because NextDouble is below 1.
        /// </summary>
        Winter PickPipWorld()
        {
            Winter result = null; double total = 0;
            foreach (Overlay overlay in overlays)
            {
                Winter world = overlay.View.World;
                double eligible = 0;
                foreach (Bank bank in world.Banks.Values)
                {
                    // Ceiling banks and banks with Y below 100 never count.
                    if (bank.Ceiling || bank.Y < 100) continue;
                    int run = 0; double load = 0;
                    // The loop runs one step past the end so a run that reaches the last cell is
                    // still flushed.
                    for (int i = 0; i <= bank.Open.Length; i++)
                    {
                        if (i < bank.Open.Length && bank.Open[i])
                        {
                            run += 7; load += Math.Min(8, bank.Snow[i]);
                        }
                        else
                        {
                            // Each open cell adds 7 to the run and up to 8 to the load. A run
                            // counts only at 90 or more, which means at least 13 cells. For
                            // example, 13 cells with snow 2 give 91 + 26 × 7 = 273.
                            if (run >= 90) eligible += run + load * 7;
                            run = 0; load = 0;
                        }
                    }
                }
                if (eligible <= 0) continue;
                total += eligible;
                if (visitRandom.NextDouble() * total < eligible) result = world;
            }
            return result;
        }
        void PipClockTick(object sender, EventArgs args)
        {
            if (disposed) return;
            // Same gate as PollDesktopPip, but here it resets unconditionally.
            if (!PipOwned || !prefs.PipEnabled || !prefs.Snow || pipLocked || pipSuspended)
            { ResetDesktopPip(); return; }
            TickDesktopPip(clock.Elapsed.TotalSeconds);
        }
        void TickDesktopPip(double now)
        {
            if (pip == null || pipWorld.World == null) return;
            // Delta is clamped to 0..1 s so a stalled clock cannot jump the animation. For
            // example, pipTime 10.0 and now 13.5 give 1, and the first tick after a reset gives 0.
            double delta = pipTime < 0 ? 0 : Math.Max(0, Math.Min(now - pipTime, 1));
            pipTime = now;
            pip.SetVisitInterval(prefs.PipVisitMinutes);
            pip.Tick(delta, PipOwned, prefs.PipEnabled, pipActive,
                pipFullscreen, pipLocked || pipSuspended);
            PipFrame frame = pip.Frame;
            // The visit binding is updated only while active and not fullscreen, so pausing does
            // not release the world.
            if (pipActive && !pipFullscreen)
                pipVisitBound = pip.Running || frame.Visible || frame.Props.Count != 0;
            // With nothing to draw, or while paused, the clock stops and the layer clears. The art
            // is kept while the behavior is still running.
            if (!frame.Visible && frame.Props.Count == 0 || pipFullscreen || !pipActive)
            {
                pipClock.Stop();
                if (pipLayer != null) pipLayer.Clear();
                if (!pip.Running) pipWorld.Art = null;
                pipSoundPhase = null; pipStaticGift = false;
                return;
            }
            // A static gift is a lone "gift" prop with Pip hidden. If it is already drawn at the
            // same spot, the redraw is skipped.
            bool staticGift = !frame.Visible && frame.Props.Count == 1
                && frame.Props[0].Key == "gift";
            if (staticGift && pipStaticGift && frame.Props[0].X == pipGiftX
                && frame.Props[0].Y == pipGiftY) return;
            DrawDesktopPip(pipWorld, pip);
            // The chime plays only on entering a happy, cheer or free clip while visible, and at
            // most once every 2 seconds.
            if (prefs.PipSound && frame.Visible && frame.Clip != pipSoundPhase
                && (frame.Clip == "happy" || frame.Clip == "cheer" || frame.Clip == "free")
                && now - pipLastSound > 2)
            { pipLastSound = now; PlayPipChime(); }
            pipSoundPhase = frame.Clip; pipStaticGift = staticGift;
            // A static gift stops the clock and leaves updates to polling. Any other frame keeps
            // the clock running.
            if (staticGift)
            {
                pipGiftX = frame.Props[0].X; pipGiftY = frame.Props[0].Y;
                pipClock.Stop();
            }
            else if (!pipClock.IsEnabled) pipClock.Start();
        }
        void DrawDesktopPip(PipWorldHost host, PipBehavior actor)
        {
            // The layer and art are created lazily. The art is reused across frames until a reset
            // or stop clears it.
            if (pipLayer == null) pipLayer = new PipLayer { Clicked = ClickDesktopPip };
            if (host.Art == null) host.Art = new PipDesktopArt();
            host.Art.Update(actor.Frame, actor.ActiveSurface);
            pipLayer.Present(host.Art, host.World.Area);
        }
        void ClickDesktopPip(double x, double y)
        {
            if (disposed || pipLocked || pipSuspended || !prefs.Snow) return;
            // Clicks count only under the display conditions, with fullscreen checked live rather
            // than from the cached flag. A click the behavior accepts ticks at once for immediate
            // feedback.
            if (pip != null && pipWorld.World != null && pipProfile == prefs.MarketAccount && PipOwned
                && prefs.PipEnabled && pipActive && !pipFullscreen
                && !PipDesktopState.Presentation(pipWorld.World.Area, prefs.PipPauseFullscreen)
                && pip.Click(x, y))
                TickDesktopPip(clock.Elapsed.TotalSeconds);
        }
        void ResolvePipGift(string visitId, bool success)
        {
            // Results are ignored after disposal or when they arrive for a different profile than
            // the actor's.
            if (disposed || pip == null || pipProfile != prefs.MarketAccount) return;
            pip.ResolveGift(visitId, success);
            if (pipWorld.World != null) TickDesktopPip(clock.Elapsed.TotalSeconds);
        }
        /// <summary>
        /// Builds a 16-bit mono PCM WAV in memory. The pat is a decaying chirp from 480 Hz, and the
        /// chime is 720 Hz plus a quarter-strength 1080 Hz. Both are shaped by a sin² fade in and
        /// out and normalized to 0.36 or 0.30 of full scale.
        /// </summary>
        static SoundPlayer PipTone(bool pat)
        {
            int samples = pat ? 2205 : 4400; // 100/200 ms at the player's 22.05 kHz.
            MemoryStream stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable by the SoundPlayer after the writer is
            // disposed.
            using (BinaryWriter writer = new BinaryWriter(
                stream, Encoding.ASCII, true))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size is the 36 header bytes after this field plus the data: the pat
                // gives 36 + 4410 = 4446.
                writer.Write(36 + samples * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // A fmt chunk of 16 bytes, PCM format 1, and one channel. The byte rate 44100 is
                // 22050 × 2 bytes, and the block align is 2.
                writer.Write(16); writer.Write((short)1); writer.Write((short)1);
                writer.Write(22050); writer.Write(44100);
                writer.Write((short)2); writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples * 2);
                double[] values = new double[samples];
                // peak starts just above zero so the scale division never divides by zero.
                double peak = 0.000000001;
                for (int i = 0; i < samples; i++)
                {
                    double seconds = i / 22050.0;
                    double envelope = Math.Sin(Math.PI * i / samples);
                    double value = pat
                        ? Math.Exp(-28 * seconds) * Math.Sin(2 * Math.PI
                            * (480 * seconds - 1450 * seconds * seconds))
                        : Math.Exp(-8 * seconds)
                            * (Math.Sin(2 * Math.PI * 720 * seconds)
                               + 0.25 * Math.Sin(2 * Math.PI * 1080 * seconds));
                    values[i] = value * envelope * envelope;
                    peak = Math.Max(peak, Math.Abs(values[i]));
                }
                double scale = (pat ? 0.36 : 0.30) * 32767 / peak;
                foreach (double v in values)
                    writer.Write((short)Math.Round(v * scale));
            }
            // The stream is rewound so the player reads from the RIFF header.
            stream.Position = 0;
            return new SoundPlayer(stream);
        }
        void PlayPipPat()
        {
            // The pat tone is built on first use and only while sound is on.
            if (!prefs.PipSound) return;
            if (pipPat == null) pipPat = PipTone(true);
            pipPat.Play();
        }
        void PlayPipChime()
        {
            // pipAudioReady makes the chime build once. The sound preference is checked by
            // TickDesktopPip, its caller here.
            if (!pipAudioReady)
            {
                pipAudioReady = true;
                pipChime = PipTone(false);
            }
            if (pipChime != null) pipChime.Play();
        }
        void DisposeDesktopPip()
        {
            if (pipWish != null) pipWish.Close();
            SystemEvents.PowerModeChanged -= PipPowerChanged;
            SystemEvents.SessionSwitch -= PipSessionChanged;
            pipClock.Stop();
            if (pipLayer != null) pipLayer.Close();
            // Each player's stream is taken before the player is disposed, and then the stream
            // itself is disposed.
            if (pipChime != null) { System.IO.Stream s = pipChime.Stream; pipChime.Dispose(); s.Dispose(); }
            if (pipPat != null) { System.IO.Stream s = pipPat.Stream; pipPat.Dispose(); s.Dispose(); }
        }
        void ClosePipPlayer()
        {
            // A no-op when no player is open. The delegate is cleared after it runs so cleanup
            // happens only once.
            if (releasePipPlayer == null) return;
            releasePipPlayer();
            releasePipPlayer = null;
            ContentControl player = Find<ContentControl>("PipPlayer");
            player.Content = null; player.Visibility = Visibility.Collapsed;
            Find<Button>("MarketPipPreview").Content = T("MarketPipPreview");
        }
        void SelectSceneChip(Button b, bool on)
        {
            if (on)
            {
                b.Background = pipSceneOn;
                b.Foreground = Brushes.White; b.BorderBrush = pipSceneOn;
            }
            else
            {
                // Clearing the local values lets the Chip style's brushes apply again.
                b.ClearValue(Control.BackgroundProperty); b.ClearValue(Control.ForegroundProperty);
                b.ClearValue(Control.BorderBrushProperty);
            }
        }
        /// <summary>
        /// Acts as a toggle. It builds six scene chips, a 660×252 stage over the current scene
        /// image scaled by a Viewbox, and a note that shows a wish card when a gift opens. Window
        /// activation pauses the stage, and releasePipPlayer undoes every hook.
        /// </summary>
        void OpenPipScenePreview()
        {
            if (releasePipPlayer != null) { ClosePipPlayer(); return; }
            StackPanel root = new StackPanel { Margin = new Thickness(10, 14, 10, 8), MaxWidth = 920 };
            WrapPanel choice = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
            Grid viewportStage = new Grid { Width = 660, Height = 252,
                Background = new ImageBrush(scenes[scene]) { Stretch = Stretch.UniformToFill } };
            PipFittingStage stage = new PipFittingStage(Environment.TickCount);
            TextBlock wish = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(206, 222, 240)),
                VerticalAlignment = VerticalAlignment.Center };
            stage.SetInteraction(true, () => { });
            Random visitChoices = new Random();
            PipWishDeck cards = new PipWishDeck();
            stage.GiftOpened += delegate { wish.Text = PipWishDeck.Text(cards.Next(visitChoices), LangCodes[language]); };
            Button[] chips = new Button[6];
            for (int index = 0; index < chips.Length; index++)
            {
                int choiceScene = index;
                Button b = new Button { Content = fittingScenes[Lang3][index],
                    Style = (Style)Panel.FindResource("Chip"),
                    Margin = new Thickness(0, 0, 8, 8) };
                AutomationProperties.SetAutomationId(b, "PipScene" + ((PipScene)choiceScene));
                b.Click += delegate
                {
                    // If the stage refuses the scene, the chip highlight and wish text stay as
                    // they were.
                    if (!stage.Start((PipScene)choiceScene, true)) return;
                    wish.Text = string.Empty;
                    for (int i = 0; i < chips.Length; i++) SelectSceneChip(chips[i], i == choiceScene);
                };
                chips[index] = b; choice.Children.Add(b);
            }
            for (int index = 0; index < chips.Length; index++) SelectSceneChip(chips[index], index == 0);
            viewportStage.Children.Add(stage);
            root.Children.Add(choice);
            viewportStage.ClipToBounds = true;
            root.Children.Add(LiveStageFrame(new Viewbox
                { Child = viewportStage, Stretch = Stretch.Uniform }));
            DockPanel note = new DockPanel { Margin = new Thickness(2, 14, 2, 0) };
            note.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M6,0 L7.4,4.6 12,6 7.4,7.4 6,12 4.6,7.4 0,6 4.6,4.6 Z"),
                Fill = new SolidColorBrush(Color.FromRgb(255, 214, 120)),
                Width = 13, Height = 13, Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 3, 9, 0), VerticalAlignment = VerticalAlignment.Top
            });
            note.Children.Add(wish);
            root.Children.Add(note);
            note.Visibility = Visibility.Collapsed;
            // The note follows TextBlock.Text through a descriptor handler. That handler must be
            // removed on release, as releasePipPlayer does.
            DependencyPropertyDescriptor textChanged = DependencyPropertyDescriptor.FromProperty(
                TextBlock.TextProperty, typeof(TextBlock));
            EventHandler showWish = delegate
            {
                note.Visibility = string.IsNullOrEmpty(wish.Text)
                    ? Visibility.Collapsed : Visibility.Visible;
            };
            textChanged.AddValueChanged(wish, showWish);
            // The stage runs only while the window is active and not minimized.
            EventHandler pause = delegate
            { stage.Active(Panel.IsActive && Panel.WindowState != WindowState.Minimized); };
            Panel.Activated += pause; Panel.Deactivated += pause; Panel.StateChanged += pause;
            {
            ContentControl player = Find<ContentControl>("PipPlayer");
            player.Content = root; player.Visibility = Visibility.Visible;
            Find<Button>("MarketPipPreview").Content = T("PipClosePlayer");
            releasePipPlayer = delegate
            {
                Panel.Activated -= pause; Panel.Deactivated -= pause;
                Panel.StateChanged -= pause;
                textChanged.RemoveValueChanged(wish, showWish);
                stage.Dispose();
            };
            stage.Start(PipScene.Broom, true);
            }
        }
        /// <summary>
        /// Writes a localized copy of the preview asset once per installed version (three
        /// components) and language, then opens it with the shell. Any failure is shown in a
        /// message box.
        /// </summary>
        void OpenPipPreview()
        {
            try
            {
                string versions = Path.Combine(data, "previews", LocalUpdate.Installed.ToString(3));
                Directory.CreateDirectory(versions);
                string[] codes = { "ru", "uk", "en" };
                string page = Path.Combine(versions, "Pip-" + codes[Lang3] + ".html");
                if (!File.Exists(page))
                {
                    // Content goes to a uniquely named temp file and is then moved into place, so
                    // a partly written page never sits at the final name. The finally block
                    // removes the temp file if the move did not happen.
                    string temporary = page + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        using (StreamReader source = new StreamReader(Asset("pip-preview.html"), Encoding.UTF8))
                        {
                            string html = source.ReadToEnd()
                                .Replace("<html lang=\"ru\">", "<html lang=\"" + codes[Lang3] + "\">");
                            File.WriteAllText(temporary, html, new UTF8Encoding(false));
                        }
                        File.Move(temporary, page);
                    }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                }
                Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(Panel, T("PipPreviewError") + Environment.NewLine
                    + ex.Message, T("App"));
            }
        }
    }
}
