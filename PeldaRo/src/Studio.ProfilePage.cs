/*
 * Handles Pip wish cards, the timing of corner snowman hops and yeti pranks, and the profile page
 * of the studio window. A gift opened in a Pip world becomes a screen point for ShowPipWish, which
 * draws the next card from the current profile's deck or the guest deck, saves preferences and
 * keeps one tracked wish window. StepCornerSnowman and StepYetiPrank count down their own timers
 * by the step dt they are given, pause while events are blocked, and fall back to short retry
 * delays when a launch fails. The profile handlers open local profiles by email, import photos,
 * store plan choices and copy codes. When the profile changes, OpenEmail resets gift, cursor and
 * market state, and ProfileLabels and RefreshPlanView then redraw the page.
 */
using System;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Linq;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace PeldaRo
{
    internal sealed partial class Studio : IDisposable
    {
        /// <summary>
        /// The deck is created the first time it is needed and stored on the profile, or on the
        /// guest preferences when no profile is open, so the position that Next advances is kept by
        /// the Save call below.
        /// </summary>
        void ShowPipWish(System.Drawing.Point location)
        {
            if (disposed) return;
            var ownWishes = prefs.CurrentProfile();
            PipWishDeck wishes = ownWishes == null
                ? (prefs.GuestPipWishes ?? (prefs.GuestPipWishes = new PipWishDeck()))
                : (ownWishes.PipWishes ?? (ownWishes.PipWishes = new PipWishDeck()));
            string language = LangCodes[this.language];
            // Next draws a card index using pipWishRandom. The same index then selects both the
            // text in the chosen language and the card title key, built as "PipCard" plus the
            // value of Kind.
            int index = wishes.Next(pipWishRandom);
            string text = PipWishDeck.Text(index, language);
            prefs.Save(data);
            // Closing the previous note before assigning the new one leaves only one wish window
            // tracked in pipWish.
            if (pipWish != null) pipWish.Close();
            PipWishWindow note = new PipWishWindow(
                location, T("PipCard" + PipWishDeck.Kind(index)), text, language,
                Panel.FontFamily, ProductArt("pip-portrait"));
            pipWish = note;
            // The field is cleared only if it still refers to this note, so a replaced window that
            // closes later does not drop the reference to the newer one.
            note.Closed += delegate
            {
                if (pipWish == note) pipWish = null;
            };
            note.Show();
        }
        /// <summary>
        /// The stopwatch starts at bind time, so InputSeconds reports seconds since this actor was
        /// bound. Gift coordinates arrive relative to the world and are shifted by the world area's
        /// top-left corner. Example: an area at (1920, 0) and a gift at (100.6, 50.2) give the
        /// screen point (2021, 50).
        /// </summary>
        void BindPipWish(PipBehavior actor, PipWorldHost host)
        {
            var inputClock = Stopwatch.StartNew();
            actor.InputSeconds = () => inputClock.Elapsed.TotalSeconds;
            actor.Interactive = prefs.PipInteractive;
            actor.Tapped += PlayPipPat;
            actor.GiftOpened += (x, y) =>
            {
                // A host without a world has no area to offset from, so the gift shows no note.
                if (host.World == null) return;
                System.Drawing.Rectangle a = host.World.Area;
                ShowPipWish(new System.Drawing.Point(
                    a.Left + (int)Math.Round(x), a.Top + (int)Math.Round(y)));
            };
        }

        /// <summary>
        /// Returns a uniformly random delay from HopMinSeconds up to, but not including,
        /// HopMaxSeconds.
        /// </summary>
        double NextCornerSnowman() { return Winter.HopMinSeconds + visitRandom.NextDouble() * (Winter.HopMaxSeconds - Winter.HopMinSeconds); }
        void StepCornerSnowman(double dt)
        {
            // A negative timer means nothing is scheduled, so the first call draws a delay.
            if (untilCornerSnowman < 0) untilCornerSnowman = NextCornerSnowman();
            bool trial = TrialActive;
            // The flag makes the trial override happen once: the first tick with the trial active
            // replaces the timer with 60 to 90 seconds, and later ticks leave it alone.
            if (trial && !trialSnowmanArmed)
            {
                trialSnowmanArmed = true;
                untilCornerSnowman = TrialFirstSnowman(visitRandom);
            }
            // Returning before the decrement freezes the countdown while the feature, snow or any
            // blocking state is off. Time spent blocked therefore does not use up the delay.
            if (!EventsAllowed(prefs.SnowmanDrop, prefs.Snow, accountGate || SnowLocked
                || pipLocked || pipSuspended || awakeWorlds.Count == 0)) return;
            if ((untilCornerSnowman -= dt) > 0) return;
            // A 20-second retry delay is set before any attempt. A missing host, too many snowmen,
            // presentation mode or a refused launch all retry after 20 seconds instead of on every
            // tick. Only a successful launch draws a fresh random delay.
            untilCornerSnowman = 20;
            System.Drawing.Point cursor = Forms.Cursor.Position;
            // Prefers the awake overlay under the mouse cursor and otherwise falls back to the
            // awake primary overlay.
            Overlay host = overlays.Find(
                o => o.Area.Contains(cursor) && !o.View.Sleeping)
                ?? overlays.Find(o => o.Primary && !o.View.Sleeping);
            // The snowman count is summed over all overlays, so the HopLimit applies across all
            // displays together. The host is skipped while Presentation reports its area as
            // presenting.
            if (host == null || !SnowmanMayJump(overlays.Sum(o => o.View.World.CornerSnowmen),
                PipDesktopState.Presentation(host.Area, true))) return;
            if (host.View.World.LaunchSnowman(0)) untilCornerSnowman = NextCornerSnowman();
        }
        /// <summary>
        /// Example: on=true and snow=true with blocked=false gives true; any blocking condition
        /// gives false.
        /// </summary>
        internal static bool EventsAllowed(bool on, bool snow, bool blocked)
        { return on && snow && !blocked; }
        /// <summary>
        /// A jump needs strictly fewer than HopLimit snowmen on screen, so reaching the limit stops
        /// further jumps.
        /// </summary>
        internal static bool SnowmanMayJump(int onScreen, bool fullscreen)
        { return onScreen < Winter.HopLimit && !fullscreen; }
        /// <summary>
        /// NextDouble is in [0, 1), so the first trial snowman comes after at least 60 and less
        /// than 90 seconds.
        /// </summary>
        internal static double TrialFirstSnowman(Random r)
        { return 60 + r.NextDouble() * 30; }

        double NextPrank() { return Winter.PrankMinSeconds + visitRandom.NextDouble() * (Winter.PrankMaxSeconds - Winter.PrankMinSeconds); }
        void StepYetiPrank(double dt)
        {
            if (untilPrank < 0) untilPrank = NextPrank();
            // Unlike the snowman timer, an active trial blocks pranks completely and does not just
            // change when the first one comes.
            if (!EventsAllowed(prefs.YetiPrank, prefs.Snow, accountGate || SnowLocked
                || TrialActive || pipLocked || pipSuspended || awakeWorlds.Count == 0)) return;
            if ((untilPrank -= dt) > 0) return;
            // Gives a 30-second retry when a visitor is active, an awake overlay is presenting, or
            // no window accepts the prank.
            untilPrank = 30;
            if (overlays.Any(o => o.View.World.VisitorActive)) return;
            if (overlays.Any(o => !o.View.Sleeping
                && PipDesktopState.Presentation(o.Area, true))) return;
            if (StartPrankNow()) untilPrank = NextPrank();
        }
        /// <summary>
        /// Window candidates are matched to the awake overlay containing their point (X, Y). The
        /// descending sort puts windows that already carry a snowman first, because true orders
        /// before false. ThenBy with a random key shuffles the rest. Each target is tried in turn
        /// until a world accepts a prank.
        /// </summary>
        bool StartPrankNow(bool replacingVisits = false)
        {
            var targets = PrankWindows.Candidates(Native.Windows());
            Func<PrankWindows.Target, Overlay> displayOf = t => overlays.Find(
                o => !o.View.Sleeping && o.Area.Contains((int)t.X, (int)t.Y));
            foreach (var target in targets.OrderByDescending(
                t => {
                    Overlay ad = displayOf(t);
                    return ad != null && ad.View.World.HasSnowmanOn(t.Window);
                }).ThenBy(_ => visitRandom.Next()))
            {
                Overlay display = displayOf(target);
                if (display == null) continue;
                // The handle is copied to a local that the minimize callback captures, so the
                // callback acts on the window that was claimed.
                nint claimed = target.Window;
                // Converts the screen box to overlay-local coordinates. Example: an overlay at
                // (1920, 0) and a box at (2000, 100) give a local origin of (80, 100).
                Rect box = new Rect(target.Box.Left - display.Area.Left,
                    target.Box.Top - display.Area.Top, target.Box.Width,
                    target.Box.Height);
                // When asked to replace visits, the current visit on that display ends before the
                // prank starts.
                if (replacingVisits) display.View.World.EndVisit();
                if (display.View.World.StartPrank(claimed, box,
                    target.X - display.Area.Left, target.Y - display.Area.Top,
                    target.W, target.H,
                    () => PrankWindows.Minimize(claimed))) return true;
            }
            return false;
        }

        /// <summary>
        /// Handlers are attached with +=, so each call adds another set of handlers.
        /// </summary>
        void InitProfile()
        {
            InitProfileActions();
            // Switching to the profile section hides the gallery, tour card and effects page,
            // moves the selected-nav highlight, and then refreshes labels and devices.
            Find<Button>("ProfileNav").Click += (_, __) =>
            {
                ShowGallery(false);
                Find<Border>("TourCard").Visibility = Visibility.Collapsed;
                Find<Grid>("EffectPage").Visibility = Visibility.Collapsed;
                Find<Button>("Effects").Background = Brushes.Transparent;
                Find<Button>("ProfileNav").Background = selectedNav;
                Find<ScrollViewer>("ProfilePage").Visibility = Visibility.Visible;
                MarkSection("ProfileNav");
                ProfileLabels(); RefreshDevices();
            };
            Find<Button>("OpenProfile").Click += (_, __) => SubmitProfileEmail();
            var emailInput = Find<TextBox>("EmailInput");
            // Marking Return as handled stops the key from getting further default handling after
            // it submits the email.
            emailInput.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    SubmitProfileEmail();
                }
            };
            CleanEmailPaste(emailInput);
            Find<Button>("SwitchProfile").Click += (_, __) =>
            {
                Find<StackPanel>("EmailForm").Visibility = Visibility.Visible;
                Find<TextBox>("EmailInput").Focus();
                Find<TextBox>("EmailInput").SelectAll();
            };
            Find<Button>("ChangePhoto").Click += (_, __) => ChooseProfilePhoto();
            // The handler skips changes made by RefreshPlanView while updatingProfile is set,
            // changes with no open profile, and changes in cloud mode, where pipConfig is set.
            // Index 1 stores 3 devices and any other index stores 1.
            Find<ComboBox>("ProfilePlan").SelectionChanged += (_, __) =>
            {
                LocalProfile current = prefs.CurrentProfile();
                if (updatingProfile || current == null || pipConfig != null) return;
                current.Devices = Find<ComboBox>("ProfilePlan").SelectedIndex == 1
                    ? 3 : 1;
                Find<TextBlock>("DeviceCount").Text = string.Format(
                    T("DeviceCount"), current.Devices);
                prefs.Save(data);
            };
            Find<Button>("CopyCode").Click += (_, __) =>
            {
                LocalProfile current = prefs.CurrentProfile();
                if (current == null) return;
                // Clipboard.SetText can fail with an ExternalException-derived error, for example
                // when another process holds the clipboard, so the failure becomes a message
                // instead of a crash.
                try
                {
                    Clipboard.SetText(current.DemoCode);
                    ProfileMessage("CodeCopied");
                }
                catch (System.Runtime.InteropServices.ExternalException)
                { ProfileMessage("CopyFailed"); }
            };
        }
        /// <summary>
        /// pipSigning blocks a submit while a sign-in is in progress. In cloud mode, a profile that
        /// opens while the account is signed out and has no pending challenge starts a login
        /// request. The resend button passes true, and this path passes false.
        /// </summary>
        void SubmitProfileEmail()
        {
            if (pipSigning) return;
            if (OpenEmail() && pipConfig != null && pipAccount != null
                && !pipAccount.SignedIn && pipAccount.Challenge == null)
                PipLoginClick(false);
        }
        /// <summary>
        /// The explicit input is used when given, otherwise the email box text. If the email is
        /// invalid, nothing changes except the feedback message.
        /// </summary>
        bool OpenEmail(string input = null)
        {
            LocalProfile old = prefs.CurrentProfile();
            if (!prefs.OpenLocalProfile(input ?? Find<TextBox>("EmailInput").Text))
            {
                ProfileMessage("EmailInvalid");
                return false;
            }
            // The old and current profiles are compared by reference. Only a different profile
            // resets trial gifts, previews, world gifts, the gift check time, cursors and the
            // market.
            if (old != prefs.CurrentProfile())
            {
                giftTrial.Reset();
                StopPreview();
                foreach (Overlay o in overlays)
                {
                    Winter world = o.View.World;
                    world.DailyGift = world.TestGift = null;
                    world.OpeningGifts.Clear();
                }
                nextGiftCheck = DateTime.MinValue;
                RefreshGiftDate();
                // A trial cursor, or cursor inventory owned by a different market account, is
                // restored to the system cursor.
                if (trialCursor || inventoryOwner != prefs.MarketAccount)
                {
                    RestoreCursor(); trialCursor = false;
                }
                // An index outside pointerSkus, or one whose icon is missing (the star trail index
                // excepted), falls back to the candy cane cursor.
                if (prefs.CursorIndex < 0 || prefs.CursorIndex >= pointerSkus.Length
                    || (cursorIcons[prefs.CursorIndex] == null
                        && prefs.CursorIndex != PointerTrail.StarIndex))
                    prefs.CursorIndex = Preferences.CandyCaneIndex;
                marketPointerPending = true;
                CursorLabels(); BindPipAccount();
                ReloadMarket();
            }
            // A pending wallpaper request is moved to the market account of the profile that is
            // now open.
            if (requestedWallpaper != null)
                requestedProfile = prefs.MarketAccount;
            prefs.Save(data);
            ProfileLabels();
            return true;
        }
        void ProfileMessage(string key)
        {
            TextBlock feedback = Find<TextBlock>("ProfileFeedback");
            feedback.Text = T(key);
            feedback.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Rejects null, empty or over-240000-byte data. The OnLoad cache reads all pixels before
        /// the stream is disposed, and Freeze makes the frame immutable. Decode failures return
        /// null, so callers fall back to the colored initial.
        /// </summary>
        static BitmapSource ReadAvatar(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > 240000)
                return null;
            try
            {
                using (var stream = new System.IO.MemoryStream(bytes))
                {
                    BitmapFrame frame = BitmapFrame.Create(stream,
                        BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    frame.Freeze();
                    return frame;
                }
            }
            catch (System.IO.IOException) { }
            catch (NotSupportedException) { }
            catch (FormatException) { }
            catch (ArgumentException) { }
            return null;
        }
        /// <summary>
        /// Files over 16 MiB (16777216 bytes) or with more than 48,000,000 pixels are rejected
        /// through InvalidDataException. The image is center-cropped to a square, scaled to
        /// SupportShotWidth pixels square and stored as PNG bytes.
        /// </summary>
        void ChooseProfilePhoto()
        {
            LocalProfile current = prefs.CurrentProfile();
            if (current == null) return;
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = T("ChangePhoto"),
                Filter = "PNG, JPEG|*.png;*.jpg;*.jpeg"
            };
            if (dialog.ShowDialog(Panel) != true) return;
            try
            {
                using (var file = System.IO.File.OpenRead(dialog.FileName))
                {
                    if (file.Length > 16777216L)
                        throw new System.IO.InvalidDataException();
                    BitmapDecoder decoder = BitmapDecoder.Create(file,
                        BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    BitmapFrame original = decoder.Frames[0];
                    int side = Math.Min(original.PixelWidth, original.PixelHeight);
                    if (side < 1 || (long)original.PixelWidth
                        * original.PixelHeight > 48000000L)
                        throw new System.IO.InvalidDataException();
                    // Example: a 1200x800 image gives side 800 and a crop at x=200, y=0, so equal
                    // margins are removed on the long axis.
                    var crop = new CroppedBitmap(original, new Int32Rect(
                        (original.PixelWidth - side) / 2,
                        (original.PixelHeight - side) / 2, side, side));
                    var drawing = new DrawingVisual();
                    RenderOptions.SetBitmapScalingMode(
                        drawing, BitmapScalingMode.HighQuality);
                    using (var ctx = drawing.RenderOpen())
                        ctx.DrawImage(crop, new Rect(0, 0,
                            SupportShotWidth, SupportShotWidth));
                    // At 96 DPI one device-independent unit equals one pixel, so the drawing
                    // exactly fills the target bitmap.
                    var rendered = new RenderTargetBitmap(SupportShotWidth,
                        SupportShotWidth, 96, 96, PixelFormats.Pbgra32);
                    rendered.Render(drawing);
                    var encoded = new PngBitmapEncoder();
                    encoded.Frames.Add(BitmapFrame.Create(rendered));
                    using (var stored = new System.IO.MemoryStream())
                    {
                        encoded.Save(stored);
                        current.Avatar = stored.ToArray();
                    }
                }
                // The profile is saved and redrawn only after the whole decode, crop and encode
                // sequence succeeds. Every caught failure leaves the old avatar and shows
                // PhotoFailed.
                prefs.Save(data);
                ProfileLabels();
            }
            catch (System.IO.IOException) { ProfileMessage("PhotoFailed"); }
            catch (System.IO.InvalidDataException) { ProfileMessage("PhotoFailed"); }
            catch (UnauthorizedAccessException) { ProfileMessage("PhotoFailed"); }
            catch (NotSupportedException) { ProfileMessage("PhotoFailed"); }
            catch (FormatException) { ProfileMessage("PhotoFailed"); }
            catch (ArgumentException) { ProfileMessage("PhotoFailed"); }
            catch (System.Runtime.InteropServices.ExternalException)
            { ProfileMessage("PhotoFailed"); }
        }
        void ProfileLabels()
        {
            LocalProfile profile = prefs.CurrentProfile();
            string email = profile == null ? T("AddEmail") : profile.Email;
            Find<TextBlock>("ProfileNavLabel").Text = Find<TextBlock>("ProfileTitle").Text
                = T("Profile");
            Find<TextBlock>("NavEmail").Text = email;
            Find<Button>("ProfileNav").ToolTip = email;
            System.Windows.Automation.AutomationProperties.SetName(
                Find<Button>("ProfileNav"), T("Profile") + ". " + email);
            Find<TextBlock>("ProfileEmailView").Text = profile == null
                ? T(pipConfig == null ? "LocalProfile" : "ProfileSignedOut") : email;
            string[] local = { "LocalHint", "EmailPrompt", "LicenseLabel", "PlanLabel" };
            foreach (string key in local)
                Find<TextBlock>(key).Text = T(key);
            string[] actions = { "ChangePhoto", "SwitchProfile", "OpenProfile",
                "CopyCode" };
            foreach (string key in actions) Find<Button>(key).Content = T(key);
            // In cloud mode the open button reads as sign-in instead of open profile.
            if (pipConfig != null) Find<Button>("OpenProfile").Content = T("PipSignIn");
            System.Windows.Automation.AutomationProperties.SetName(
                Find<TextBox>("EmailInput"), T("EmailPrompt"));
            Find<FrameworkElement>("IdentityActions").Visibility = profile == null
                ? Visibility.Collapsed : Visibility.Visible;
            Find<Border>("ProfileLicense").Visibility = profile == null
                ? Visibility.Collapsed : Visibility.Visible;
            Find<StackPanel>("EmailForm").Visibility = profile == null
                ? Visibility.Visible : Visibility.Collapsed;
            Find<TextBox>("EmailInput").Text = profile == null ? "" : profile.Email;
            Find<TextBlock>("ProfileFeedback").Visibility = Visibility.Collapsed;
            BitmapSource photo = profile == null ? null
                : ReadAvatar(profile.Avatar);
            // Without a decodable photo a solid blue fallback is used. Freezing lets the one brush
            // be shared by all three avatar borders.
            Brush avatar = photo != null
                ? (Brush)new ImageBrush(photo) { Stretch = Stretch.UniformToFill }
                : new SolidColorBrush(Color.FromRgb(48, 106, 153));
            avatar.Freeze();
            Find<Border>("NavAvatar").Background = Find<Border>("LargeAvatar").Background
                = Find<Border>("SettingsAvatar").Background = avatar;
            // GetNextTextElement takes the first whole text element, so an initial made of a
            // surrogate pair or combining sequence is not split. A snowflake stands in when no
            // profile is open.
            string emailInitial = profile == null ? "❄"
                : System.Globalization.StringInfo.GetNextTextElement(
                    profile.Email).ToUpperInvariant();
            // Initials are cleared when a photo is shown so they do not draw over it.
            Find<TextBlock>("NavInitial").Text = Find<TextBlock>("LargeInitial").Text
                = photo == null ? emailInitial : "";
            Find<TextBlock>("LicenseHeading").Text = T("LicenseHeading");
            Find<Button>("ProfileSupport").Content = T("SysSupport");
            Find<Button>("SignOut").Content = T("ProfileSignOut");
            Find<Button>("SignOut").Visibility = pipAccount != null
                && pipAccount.SignedIn ? Visibility.Visible : Visibility.Collapsed;
            RenderAccountGate();
            // Without a profile there is no license code or plan to show, so the method stops
            // after the shared labels.
            if (profile == null) return;
            Find<TextBlock>("LicenseCode").Text = profile.DemoCode;
            RefreshPlanView();
        }
        /// <summary>
        /// A verified plan is used only when the signed-in account's profile matches the current
        /// market account. "PLAN_2" maps to three devices and any other non-null plan to one.
        /// </summary>
        void RefreshPlanView()
        {
            RenderBuyApp();
            LocalProfile profile = prefs.CurrentProfile();
            if (profile == null) return;
            bool premium = true;
            string verified = pipAccount != null
                && pipAccount.Profile == prefs.MarketAccount
                ? pipAccount.VerifiedPlan : null;
            Find<DockPanel>("DemoLicenseLine").Visibility = premium
                ? Visibility.Collapsed : Visibility.Visible;
            Find<TextBlock>("LicenseLabel").Visibility = premium
                ? Visibility.Collapsed : Visibility.Visible;
            TextBlock planText = Find<TextBlock>("VerifiedPlanText");
            planText.Visibility = premium ? Visibility.Visible : Visibility.Collapsed;
            TextBlock devices = Find<TextBlock>("DeviceCount");
            devices.Visibility = !premium || verified != null
                ? Visibility.Visible : Visibility.Collapsed;
            Find<TextBlock>("PlanLabel").Text = T(
                premium ? "CloudPlanLabel" : "PlanLabel");
            ComboBox plan = Find<ComboBox>("ProfilePlan");
            // updatingProfile is raised so that setting SelectedIndex below does not make the
            // SelectionChanged handler write the plan back. Each path clears the flag again.
            updatingProfile = true;
            plan.Visibility = premium ? Visibility.Collapsed : Visibility.Visible;
            if (premium)
            {
                // With no verified plan, the text depends on ShowBuyApp: "CloudPlanNone" when it
                // returns true, "CloudPlanUnverified" otherwise.
                planText.Text = verified == null
                    ? T(ShowBuyApp() ? "CloudPlanNone" : "CloudPlanUnverified")
                    : T(verified == "PLAN_2" ? "PlanThree" : "PlanOne");
                if (verified != null)
                    devices.Text = string.Format(T("CloudDeviceLimit"),
                        verified == "PLAN_2" ? 3 : 1);
                updatingProfile = false;
                return;
            }
            // The finally block clears the flag even if an item cast or selection change throws.
            try
            {
                ((ComboBoxItem)plan.Items[0]).Content = T("PlanOne");
                ((ComboBoxItem)plan.Items[1]).Content = T("PlanThree");
                plan.SelectedIndex = profile.Devices == 3 ? 1 : 0;
            }
            finally { updatingProfile = false; }
            Find<TextBlock>("DeviceCount").Text = string.Format(
                T("DeviceCount"), profile.Devices == 3
                    ? 3 : 1);
        }
        /// <summary>
        /// Converts the retry-after seconds to whole minutes, rounding up, with a minimum of 1. A
        /// value of zero or less counts as 60 seconds. Example: 90 gives 1.5, which rounds to 2; 0
        /// gives 1.
        /// </summary>
        static int WaitMinutes(PipHttpError error)
        {
            return Math.Max(1, (int)Math.Ceiling(
                (error.RetryAfter > 0 ? error.RetryAfter : 60) / 60.0));
        }
        /// <summary>
        /// Only the email-limit text has a placeholder, which is filled with codeWaitMinutes.
        /// </summary>
        string AuthText(string key)
        {
            return key == "CodeEmailLimit" ? string.Format(T(key), codeWaitMinutes)
                : T(key);
        }
        /// <summary>
        /// Requires exactly six characters from '0' to '9'. The explicit range excludes non-ASCII
        /// digits that char.IsDigit would accept.
        /// </summary>
        static bool ValidLoginCode(string value)
        {
            return value != null && value.Length == 6
                && value.All(c => c >= '0' && c <= '9');
        }
        /// <summary>
        /// Nulling the timer matters because resendCooldown == null is the condition that allows a
        /// resend.
        /// </summary>
        void ClearCodeCooldown()
        {
            if (resendCooldown != null)
            {
                resendCooldown.Stop(); resendCooldown = null;
            }
            resendElapsed = null;
        }
        /// <summary>
        /// Restarts the cooldown from zero. Each one-second tick redraws the code area, and after
        /// one minute the cooldown clears itself, with one more render showing that.
        /// </summary>
        void StartCodeCooldown()
        {
            ClearCodeCooldown();
            resendElapsed = Stopwatch.StartNew();
            resendCooldown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            resendCooldown.Tick += (_, __) =>
            {
                if (resendElapsed.Elapsed >= TimeSpan.FromMinutes(1))
                    ClearCodeCooldown();
                // Ticks that arrive after disposal skip rendering.
                if (!disposed) RenderProfileCode();
            };
            resendCooldown.Start();
        }
        /// <summary>
        /// The box is capped at six characters. Editing clears a rejected-code or network message,
        /// so the stale error goes away while the user types.
        /// </summary>
        void InitProfileCode()
        {
            var code = Find<TextBox>("PipCode");
            code.MaxLength = 6;
            code.TextChanged += (_, __) =>
            {
                if (pipMessage == "ProfileCodeRejected" || pipMessage == "ProfileCodeNetwork")
                    pipMessage = null;
                RenderProfileCode();
            };
            code.PreviewKeyDown += (s, e) =>
            {
                // Return is always marked handled. Held-down repeats are ignored, and a submit
                // needs a pending challenge and a valid six-digit code.
                if (e.Key != Key.Return) return;
                e.Handled = true;
                if (!e.IsRepeat && pipAccount != null && pipAccount.Challenge != null
                    && ValidLoginCode(code.Text))
                    PipLoginClick(false);
            };
            // Resend works only while a challenge is pending and no cooldown is running.
            Find<Button>("ProfileResendCode").Click += (_, __) =>
            {
                if (pipAccount != null && pipAccount.Challenge != null
                    && resendCooldown == null) PipLoginClick(true);
            };
        }
    }
}
