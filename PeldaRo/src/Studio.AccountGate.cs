/*
 * Runs the account gate and the studio panel's start-up and wallpaper pipeline. While
 * AccountGateRequired holds, the gate page replaces the navigation rail and disables the main
 * content. Sign-in then runs in two steps: the user enters an email, and then a six-digit code
 * that is checked against the account's pending Challenge. The constructor loads the panel from
 * embedded XAML before anything calls Find, then decodes the scenes, wires the tray, settings and
 * timers, and shows the panel. Wallpaper jobs pass through a queue that runs one job at a time on
 * an STA worker thread and finishes each job on the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.IO;
using Forms = System.Windows.Forms;
using Http = System.Net.Http;
using Media = System.Windows.Media;

namespace PeldaRo
{
    internal sealed partial class Studio : IDisposable
    {
        /// <summary>
        /// Wires the gate's controls once. The handlers share pipAccount, pipSigning, gateNotice
        /// and gateEditingEmail, and each change ends in RenderGateAuth so the two steps stay in
        /// sync with that state.
        /// </summary>
        private void InitAccountGate()
        {
            var email = Find<TextBox>("GateEmail");
            var code = Find<TextBox>("GateCode");
            Find<Button>("SnowLockBuy").Click += (_, _) => SnowLockPrimary();
            Find<Button>("SnowLockAlt").Click += (_, _) => PricingBuy();
            Panel.Activated += (_, _) =>
            {
                // Re-syncs the account when the window is activated while locked, at most once
                // every 30 seconds, because nextLockSync is pushed forward before each sync.
                if (!SnowLocked || pipAccount == null || DateTime.UtcNow < nextLockSync) return;
                nextLockSync = DateTime.UtcNow.AddSeconds(30);
                SyncPipAccount();
            };
            Find<Button>("GoogleSignIn").Click += (_, _) => StartGoogleSignIn();
            email.TextChanged += (_, _) =>
            {
                // Only the EmailInvalid notice clears as the user types. Any other notice stays
                // until the next submit.
                if (gateNotice == "EmailInvalid") gateNotice = null;
                RenderGateAuth();
            };
            email.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Return) return;
                // Marking Return as handled stops the key from being processed further once it has
                // submitted the email.
                e.Handled = true;
                GateSubmitEmail();
            };
            CleanEmailPaste(email);
            Find<Button>("GateContinue").Click += (_, _) => GateSubmitEmail();
            code.TextChanged += (_, _) =>
            {
                // Keeps at most the first six ASCII digits. For example, "12a3 456789" becomes
                // "123456". Assigning code.Text fires TextChanged again, so this pass returns. The
                // next pass sees digits equal to the text and continues.
                var digits = new string(code.Text.Where(c => c >= '0' && c <= '9').Take(6).ToArray());
                if (digits != code.Text)
                {
                    code.Text = digits;
                    code.CaretIndex = digits.Length;
                    return;
                }
                var profileCode = Find<TextBox>("PipCode");
                // Copies the digits to PipCode only when they differ, so the copy does not fire a
                // needless TextChanged on that box.
                if (profileCode.Text != digits) profileCode.Text = digits;
                RenderGateAuth();
                // Submits automatically as soon as the code is valid, unless a sign-in is already
                // running or there is no pending challenge.
                if (ValidLoginCode(digits) && !pipSigning && pipAccount != null && pipAccount.Challenge != null) PipLoginClick();
            };
            code.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Return) return;
                e.Handled = true;
                // IsRepeat blocks auto-repeat from a held Return key, so a held key cannot send
                // the same code again and again.
                if (!e.IsRepeat && ValidLoginCode(code.Text) && pipAccount != null && pipAccount.Challenge != null) PipLoginClick();
            };
            Find<Button>("GateCodeConfirm").Click += (_, _) =>
            {
                // PipCode is overwritten before validation, even when the code turns out to be
                // invalid.
                Find<TextBox>("PipCode").Text = code.Text;
                if (ValidLoginCode(code.Text) && pipAccount != null && pipAccount.Challenge != null) PipLoginClick();
            };
            Find<Button>("GateResend").Click += (_, _) =>
            {
                // The resend passes true, and only when a challenge exists and no cooldown is
                // running.
                if (pipAccount != null && pipAccount.Challenge != null && resendCooldown == null) PipLoginClick(true);
            };
            Find<Button>("GateChangeEmail").Click += (_, _) =>
            {
                // Setting gateEditingEmail makes RenderGateAuth show the email step again, even
                // though a challenge is still pending.
                gateEditingEmail = true; gateNotice = null; RenderGateAuth(); email.Focus(); email.SelectAll();
            };
        }
        private void GateSubmitEmail()
        {
            // Ignored while a sign-in request is running. Starting an email sign-in cancels any
            // Google sign-in in progress.
            if (pipSigning) return;
            if (googleSignIn != null) googleSignIn.Cancel();
            var email = Find<TextBox>("GateEmail").Text.Trim();
            // An invalid email sets the notice and stops here, so the code box and editing flag
            // stay unchanged.
            if (!OpenEmail(email)) { gateNotice = "EmailInvalid"; RenderGateAuth(); return; }
            gateEditingEmail = false; gateNotice = null;
            Find<TextBox>("GateCode").Clear();
            // With no config or account, or when already signed in, this only re-renders. With no
            // challenge it requests a code. With a challenge and no cooldown it resends. Otherwise
            // the cooldown is running and it just re-renders.
            if (pipConfig == null || pipAccount == null || pipAccount.SignedIn) RenderAccountGate();
            else if (pipAccount.Challenge == null) PipLoginClick();
            else if (resendCooldown == null) PipLoginClick(true);
            else RenderGateAuth();
        }
        private void RenderAccountGate()
        {
            // Does nothing until labels have loaded, because every T lookup below depends on them.
            if (labels == null || labels.Count == 0) return;
            RenderSnowLock();
            var locked = AccountGateRequired;
            Find<Border>("NavRail").Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
            Find<Grid>("AccountGatePage").Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
            if (!locked && pipAccount != null && pipAccount.SignedIn) MarkOnboardingSeen();
            var content = Find<Grid>("MainContent");
            if (locked) content.IsEnabled = false;
            else content.ClearValue(UIElement.IsEnabledProperty);
            if (locked)
            {
                // The texts are reapplied on every locked render, so a change to the labels shows
                // up without reopening the gate.
                Find<TextBlock>("GateTitle").Text = T("GateTitle");
                Find<TextBlock>("GateSubtitle").Text = T("GateSubtitle");
                Find<TextBlock>("GoogleSignInText").Text = T("GoogleSignIn");
                Find<TextBlock>("GateOr").Text = T("GateOr");
                Find<TextBlock>("GateEmailHint").Text = T("GateEmailHint");
                Find<TextBlock>("GateCodeTitle").Text = T("GateCodeTitle");
                Find<Button>("GateChangeEmail").Content = T("GateChangeEmail");
                Find<TextBlock>("GateFooter").Text = T("GateFooter");
                var logo = Find<Image>("BrandEmblem").Source;
                // Both gate images reuse the brand emblem that the constructor decoded and froze.
                Find<Image>("GateEmblem").Source = Find<Image>("GateBackdropEmblem").Source = logo;
                var wordmark = Find<Image>("GateBackdropWordmark");
                // The wordmark geometry is built only the first time it is needed.
                if (wordmark.Source == null) wordmark.Source = Wordmark(Panel.FontFamily);
            }
            // Everything below runs only when the locked state actually changes, not on every
            // render.
            if (locked != accountGate)
            {
                accountGate = locked;
                if (locked)
                {
                    // A cursor that is in effect gets restored, and marketPointerPending records
                    // that it should return later.
                    if (cursorStop != null) { RestoreCursor(); marketPointerPending = true; }
                    CloseDetail();
                    Find<Border>("SettingsPane").Visibility = Visibility.Hidden;
                    Find<Border>("TourCard").Visibility = Visibility.Hidden;
                    gateEditingEmail = false; gateNotice = null;
                    var email = Find<TextBox>("GateEmail");
                    var current = prefs.CurrentProfile();
                    // Prefills the email from the current profile only when the box is still
                    // empty, so text already typed is kept.
                    if (email.Text.Length == 0 && current != null) email.Text = current.Email;
                    // Focus is deferred to Input priority so the box is visible after layout. The
                    // IsVisible check skips focusing if the gate has closed by then.
                    Panel.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                    {
                        if (email.IsVisible) { email.Focus(); email.CaretIndex = email.Text.Length; }
                    }));
                    // Onboarding is queued at Loaded priority, which the dispatcher runs before
                    // the Input-priority focus above.
                    Panel.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ShowOnboarding));
                }
                else
                {
                    if (onboardLayer != null) FinishOnboarding();
                    // Unlocking raises a synthetic Click on the Effects button, which runs its
                    // handlers as if the user had clicked it.
                    Find<Button>("Effects").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    if (pipAccount != null && pipAccount.SignedIn) ReportFunnelOnce("signin");
                }
            }
            // Runs for both states, but RenderGateAuth returns immediately once accountGate is
            // false.
            RenderGateAuth();
        }
        private void RenderGateAuth()
        {
            if (!accountGate || labels == null || labels.Count == 0) return;
            // The code step shows only while a challenge is pending and the user is not editing
            // the email.
            var entering = pipAccount != null && pipAccount.Challenge != null && !gateEditingEmail;
            // This reads the code step's visibility before it is changed, so the focus below
            // happens only on the switch into the code step.
            var wasCode = Find<StackPanel>("GateCodeStep").Visibility == Visibility.Visible;
            Find<StackPanel>("GateEmailStep").Visibility = entering ? Visibility.Collapsed : Visibility.Visible;
            Find<StackPanel>("GateCodeStep").Visibility = entering ? Visibility.Visible : Visibility.Collapsed;
            var emailBox = Find<TextBox>("GateEmail");
            var codeBox = Find<TextBox>("GateCode");
            Find<TextBlock>("GateEmailHint").Visibility = emailBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var current = prefs.CurrentProfile();
            Find<TextBlock>("GateCodeText").Text = string.Format(T("GateCodeText"), current == null ? "" : current.Email);
            var cont = Find<Button>("GateContinue");
            // The "sending" label applies only to the email step. The confirm button below shows
            // "checking" only in the code step.
            cont.Content = T(pipSigning && !entering ? "ProfileCodeSending" : "GateContinueEmail");
            cont.IsEnabled = !pipSigning && emailBox.Text.Trim().Length > 0;
            Find<Button>("GoogleSignIn").IsEnabled = !pipSigning;
            Find<TextBlock>("GoogleSignInText").Text = T(googleSignIn != null ? "GoogleSignInCancel" : "GoogleSignIn");
            codeBox.IsReadOnly = pipSigning;
            var confirm = Find<Button>("GateCodeConfirm");
            confirm.Content = T(pipSigning && entering ? "ProfileCodeChecking" : "GateSignIn");
            confirm.IsEnabled = !pipSigning && ValidLoginCode(codeBox.Text);
            var resend = Find<Button>("GateResend");
            // Counts down from 60 in whole seconds and never shows less than 1. For example, 12.7
            // s elapsed gives 60 - 12 = 48, and 60.4 s gives 0, which is raised to 1.
            resend.Content = resendElapsed != null
                ? string.Format(T("ProfileResendCountdown"), Math.Max(1, 60 - (int)resendElapsed.Elapsed.TotalSeconds))
                : T("ProfileResendCode");
            resend.IsEnabled = !pipSigning && resendCooldown == null;
            Find<Button>("GateChangeEmail").IsEnabled = !pipSigning;
            // Progress keys are already shown on the buttons. Only other pip messages take the
            // status line; otherwise the gate notice shows.
            var text = pipMessage != null && pipMessage != "ProfileCodeSending" && pipMessage != "ProfileCodeChecking"
                ? pipMessage : gateNotice;
            var status = Find<TextBlock>("GateStatus");
            status.Text = text == null ? "" : AuthText(text);
            status.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
            // Known error keys are drawn reddish, Google waiting or cancelled messages amber, and
            // everything else pale blue.
            status.Foreground = new SolidColorBrush(gateErrors.Contains(text)
                ? Color.FromRgb(255, 180, 168) : text == "GoogleSignInWaiting" || text == "GoogleSignInCancelled"
                ? Color.FromRgb(240, 206, 145) : Color.FromRgb(191, 211, 234));
            if (entering && !wasCode) Panel.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => { if (codeBox.IsVisible) codeBox.Focus(); }));
        }
        private static ImageSource Wordmark(FontFamily family)
        {
            // Lays out the wordmark at 200 units in bold with the panel's font family, then turns
            // it into vector geometry so it scales without blurring.
            var text = new FormattedText("Wallpip", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(family, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 200, Brushes.White);
            var drawing = new GeometryDrawing(Brushes.White, null, text.BuildGeometry(new Point(0, 0)));
            // Freezing makes the image read-only, so it can be shared across threads and costs
            // less to render.
            var image = new DrawingImage(drawing); image.Freeze(); return image;
        }

        private void Report(string line)
        {
            // Writes to the console when no measure log is set. Otherwise it appends a timestamped
            // line, and any IOException is dropped so logging never throws into the caller.
            if (string.IsNullOrEmpty(measureLog)) Console.WriteLine(line);
            else try { File.AppendAllText(measureLog, DateTime.Now.ToString("HH:mm:ss ") + line + Environment.NewLine); }
            catch (IOException) { }
        }
        internal static Stream Asset(string id)
        {
            // Reads a resource embedded in the running assembly by its manifest name.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(id);
        }
        private T Find<T>(string id) where T : class
        {
            // Looks the name up in the panel's XAML namescope and casts the result. Asking for the
            // wrong type throws an InvalidCastException.
            return (T)Panel.FindName(id);
        }
        private readonly List<Overlay> overlays = new List<Overlay>();
        private readonly DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Background);
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Indexed in parallel with files, and filled with frozen bitmaps in the constructor.
        /// </summary>
        private readonly BitmapImage[] scenes = new BitmapImage[Wallpapers.Ids.Length];
        private readonly string[] files = Wallpapers.Ids;
        private readonly Forms.NotifyIcon tray = new Forms.NotifyIcon();
        private readonly string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeldaRoStudio");
        /// <summary>
        /// The whole array is replaced rather than changed in place, and volatile makes other
        /// threads see the newest array.
        /// </summary>
        private volatile Overlay[] giftDisplays = new Overlay[0];
        private readonly List<double> intervals = new List<double>();
        private readonly Random visitRandom = new Random();
        private readonly PlowRoute plow = new PlowRoute();
        private readonly List<Winter> awakeWorlds = new List<Winter>();
        private double trialPlowIn = 120;
        private readonly List<Overlay> frameOverlays = new List<Overlay>();
        private readonly HashSet<string> wallpaperMonitors = new HashSet<string>();
        private readonly Queue<WallpaperJob> wallpaperJobs = new Queue<WallpaperJob>();
        /// <summary>
        /// Keyed by native window handle.
        /// </summary>
        private readonly Dictionary<IntPtr, System.Drawing.Rectangle> snowLayers = new Dictionary<IntPtr, System.Drawing.Rectangle>();
        private readonly Border[] giftMarks = new Border[5];
        private readonly Button[] cursorTiles = new Button[6];
        private readonly TextBlock[] cursorLocks = new TextBlock[6];
        private int photoScene = -1;
        private readonly DispatcherTimer demoTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(25) };
        private readonly Stopwatch demoWatch = new Stopwatch();
        private readonly GiftTrial giftTrial = new GiftTrial();
        private DateTime marketFetched = DateTime.MinValue;
        private readonly Dictionary<string, BitmapSource> marketArt = new Dictionary<string, BitmapSource>();
        private int poseOwner = -1, poseFrame = -2;
        private readonly Dictionary<string, PrivateRigArt> privateRigs = new Dictionary<string, PrivateRigArt>();
        private readonly PipFrameClock pipClock = new PipFrameClock();
        private readonly PipWorldHost pipWorld = new PipWorldHost();
        private double pipTime = -1;
        private readonly Random pipWishRandom = new Random();
        private double untilCornerSnowman = -1, untilPrank = -1;
        private int codeWaitMinutes = 1;
        private readonly Dictionary<string, string[]> labels = new Dictionary<string, string[]>();
        private readonly DispatcherTimer saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
        private readonly BitmapSource[] cursorIcons = new BitmapSource[7];
        private string settingsSection = "General";
        private string statusKey = "UpdateChecking";
        private int downloadPercent = -1;
        private readonly List<KeyValuePair<string, byte[]>> supportShots = new List<KeyValuePair<string, byte[]>>();
        private int tourPage = -1;
        internal Studio(Application application, EventWaitHandle show, bool measure = false, bool startInTray = false, bool updateFailed = false)
        {
            // Wait handles use thread-pool completion callbacks. They may schedule
            // panel work, but the panel must return to its original WPF thread.
            System.Threading.SynchronizationContext.SetSynchronizationContext(
                new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
            app = application;
            showPanel = show;
            measuring = measure || !string.IsNullOrEmpty(measureLog);
            untilVisit = NextVisit();
            // Every Find call and every later panel handler depends on this load.
            using (var stream = Asset("Panel.xaml")) Panel = (Window)XamlReader.Load(stream);
            KeepPanelOnScreen(Panel);
            using (var iconStream = Asset("wallpip.png"))
            {
                var icon = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                icon.Freeze();
                Find<Image>("BrandEmblem").Source = icon;
                Panel.Icon = icon;
            }
            // OnLoad decodes each image before its stream is disposed, and Freeze lets the bitmaps
            // be used off the UI thread.
            for (var i = 0; i < files.Length; i++)
            {
                using (var stream = Asset(files[i] + ".png"))
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit(); image.Freeze(); scenes[i] = image;
                }
            }
            var workArea = SystemParameters.WorkArea;
            // Shrinks the panel to fit the work area, but never enlarges it.
            Panel.Width = Math.Min(Panel.Width, workArea.Width);
            Panel.Height = Math.Min(Panel.Height, workArea.Height);
            // Wraps around. With 5 files and scene 0, Prev picks (0 + 5 - 1) % 5 = 4.
            Find<Button>("Prev").Click += delegate { Choose((scene + files.Length - 1) % files.Length); };
            Find<Button>("Next").Click += delegate { Choose((scene + 1) % files.Length); };
            Find<Button>("Apply").Click += delegate { Wallpaper(); };
            tray.Text = "Wallpip";
            tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            tray.DoubleClick += delegate { Show(); };
            tray.Visible = true;
            InitEffectPhoto();
            LoadSettings();
            BuildTrayMenu();
            marketClient = new MarketClient(data);
            InitPipDesktop();
            prefs.Save(data);
            app.Dispatcher.BeginInvoke(new Action(ReloadMarket));
            Find<Button>("InstallUpdate").Click += delegate { ShowUpdate(); };
            Find<Button>("RefreshUpdate").Click += delegate { CheckForUpdate(false); };
            // Closing is refused while an update is installing.
            Panel.Closing += (_, e) => { if (installing) e.Cancel = true; };
            Panel.Closed += delegate { app.Shutdown(); };
            // The -1 timeout waits with no limit. Because executeOnlyOnce is false, every signal
            // of the handle brings the panel forward, and Show itself runs on the dispatcher.
            showListener = ThreadPool.RegisterWaitForSingleObject(showPanel, delegate { app.Dispatcher.BeginInvoke(new Action(Show)); }, null, -1, false);
            frameClock = new FrameClock(app.Dispatcher, Frame);
            // One hook for all buttons: left-only per-button APIs never hear right-clicks.
            buttons = new MouseButtons(app.Dispatcher, ButtonChanged,
                delegate(int px, int py) { return GiftAt(px, py); });
            if (Program.ProfileCheck && Environment.GetEnvironmentVariable("WALLPIP_QA_START_HIDDEN") == "1")
                startInTray = true;
            // Even a start in the tray shows the panel when the gate is required, because the user
            // must sign in first.
            if (!startInTray || AccountGateRequired)
            {
                Panel.Show();
                WelcomeToWallpapers();
            }
            Rebuild();
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += DisplaysChanged;
            timer.Tick += Refresh;
            timer.Interval = TimeSpan.FromMilliseconds(80);
            // Sets the baseline for the first Refresh, which is called right away instead of
            // waiting 80 ms for the first tick.
            lastTick = clock.Elapsed.TotalSeconds;
            timer.Start();
            Refresh(null, EventArgs.Empty);
            // The update check is deferred. After a failed update, the check runs with
            // !updateFailed, which is false, and an explanation appears in the detail view.
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (updateFailed)
                {
                    Show();
                    ShowDetail(T("App"), new TextBlock { Text = T("UpdateFailed"), TextWrapping = TextWrapping.Wrap }, null);
                }
                updateBroken = updateFailed;
                CheckForUpdate(!updateFailed);
                ScheduleUpdateChecks();
            }));
        }
        private void WelcomeToWallpapers()
        {
            // Runs once per profile and is skipped while the gate is up or pip config is missing.
            // Setting the flag before opening the wallpapers keeps it from repeating.
            if (pipConfig == null || prefs.WallpaperWelcomeSeen || accountGate) return;
            prefs.WallpaperWelcomeSeen = true;
            OpenWallpapers();
            MarkSettings();
        }
        private void Show()
        {
            if (disposed) return;
            // A pending update window takes focus in place of the panel.
            if (updateGate != null) { updateGate.Activate(); return; }
            Panel.Show(); Panel.WindowState = WindowState.Normal; Panel.Activate();
            WelcomeToWallpapers();
            PromptGiftInWindow();
        }

        private void Choose(int index)
        {
            // Also saves the index to prefs, so the choice survives a restart.
            scene = index;
            // Main-panel preview only. Desktop wallpapers never scale this image.
            var brush = new ImageBrush(scenes[index]) { Stretch = Stretch.UniformToFill };
            brush.Freeze();
            Find<Border>("Hero").Background = brush;
            RefreshEffectPhoto();
            Find<TextBlock>("SceneName").Text = T(files[index]);
            // The counter is 1-based. Index 0 of 5 reads as 1 of 5.
            Find<TextBlock>("Counter").Text = string.Format(T("Counter"), index + 1, files.Length);
            prefs.Scene = index; MarkSettings();
            Find<Button>("Apply").Content = T("Apply");
            var dots = Find<StackPanel>("WallpaperDots");
            while (dots.Children.Count < files.Length) dots.Children.Add(new Border { Height = 6, CornerRadius = new CornerRadius(3), Margin = new Thickness(2) });
            for (var i = 0; i < files.Length; i++)
            {
                var dot = (Border)dots.Children[i];
                dot.Width = i == index ? 22 : 6;
                dot.Background = i == index ? Brushes.SteelBlue : Brushes.LightSteelBlue;
            }
        }
        private void Wallpaper()
        {
            QueueWallpaper(files[scene]);
        }
        private void QueueWallpaper(string sceneId)
        {
            // A null scene means only re-apply the current wallpapers. It sets the pending flag
            // and does not queue a job.
            if (sceneId == null) { displayRefreshPending = true; RunWallpaperQueue(); return; }
            var choice = new WallpaperChoice { Scene = sceneId };
            SubmitWallpaper(null, choice, null);
        }
        private void SubmitWallpaper(string device, WallpaperChoice choice, Action<Exception> done, Action<int> progress = null)
        {
            wallpaperJobs.Enqueue(new WallpaperJob { Device = device, Choice = choice, Done = done, Progress = progress,
                Account = pipAccount });
            RunWallpaperQueue();
        }
        private void RunWallpaperQueue()
        {
            // wallpaperBusy lets only one apply run at a time. Later calls return, and each job's
            // completion runs the queue again.
            if (disposed || wallpaperBusy) return;
            var job = wallpaperJobs.Count > 0 ? wallpaperJobs.Dequeue() : null;
            if (job == null && !displayRefreshPending) return;
            // A pending display refresh runs only when no job is queued, and its flag is cleared
            // as it starts.
            if (job == null) displayRefreshPending = false;
            wallpaperBusy = true; activeWallpaperJob = job;
            if (job != null) Find<Button>("Apply").Content = T("Preparing");
            // Shutdown wins over completion. Prepare on STA, finish on WPF.
            var worker = new Thread(() =>
            {
                Exception error = null;
                try
                {
                    if (job == null) Wallpapers.Apply(data, null, wallpaperMonitors, ref lastWallpaper);
                    else Wallpapers.Apply(data, job.Device, job.Choice, wallpaperMonitors, ref lastWallpaper);
                }
                catch (Exception caught) { error = caught; }
                // If the dispatcher is already shutting down, the result is dropped and nothing is
                // posted.
                if (app.Dispatcher.HasShutdownStarted) return;
                app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The busy state is reset before the disposed check, so the queue never stays
                    // stuck in the busy state.
                    wallpaperBusy = false; activeWallpaperJob = null;
                    if (disposed) return;
                    // An old active-account callback cannot use a new account.
                    if (job != null && job.Account == pipAccount)
                    {
                        Find<Button>("Apply").Content = T(error == null ? "Applied" : "Apply");
                        // A caller's Done callback takes the place of the default error detail,
                        // which appears only when the panel is visible.
                        if (job.Done != null) job.Done(error);
                        else if (error != null && Panel.IsVisible) ShowDetail(T("ApplyError"), new TextBlock
                        { Text = T("WallDownloadFailed"), TextWrapping = TextWrapping.Wrap }, null);
                    }
                    // Starts the next queued job, or a pending refresh, after each completion.
                    RunWallpaperQueue();
                }));
            })
            { IsBackground = true };
            // STA apartment state has to be set before Start. IsBackground lets the process exit
            // without waiting for the worker.
            worker.SetApartmentState(ApartmentState.STA); worker.Start();
        }
    }
}
