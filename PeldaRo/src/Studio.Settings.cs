/*
 * Loads saved preferences and the localized string table, wires the settings and navigation
 * controls, and keeps on-screen text and the profile sign-in area in step with the current state.
 * LoadSettings runs once: it fills labels, builds cursor art, attaches handlers, runs the Init*
 * routines and Translate, and only then sets readyToSave. Control handlers call ReadOptions, which
 * copies checkbox states into prefs, pushes them to every overlay's world and calls MarkSettings.
 * MarkSettings restarts saveTimer, so a burst of changes ends in a single prefs.Save. Translate
 * sets translating while it relabels, and MarkSettings ignores calls made during that window.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace PeldaRo
{
    internal sealed partial class Studio : IDisposable
    {
        /// <summary>
        /// Reads the string for key in the current language from the table built in LoadSettings;
        /// each row has one entry per LangCodes slot, so the language index picks the column
        /// directly.
        /// </summary>
        private string T(string key) { return labels[key][language]; }

        /// <summary>
        /// Swaps 0 and 1 and passes every other index through, because the combo box lists the
        /// first two languages in the reverse of their LangCodes order. Example: combo 0 gives
        /// language 1, combo 4 gives language 4.
        /// </summary>
        private static int ComboToLang(int i)
        {
            if (i == 1) return 0;
            if (i == 0) return 1;
            return i;
        }

        /// <summary>
        /// Inverse of ComboToLang, and the same swap, since exchanging 0 and 1 undoes itself.
        /// Example: a stored language 0 selects combo item 1.
        /// </summary>
        private static int LangToCombo(int l)
        {
            if (l == 1) return 0;
            if (l == 0) return 1;
            return l;
        }

        /// <summary>
        /// Folds the language index into the range 0 to 2: any index of 3 or more reports 2, and
        /// smaller indexes pass through.
        /// </summary>
        private int Lang3 { get { return language >= 3 ? 2 : language; } }

        /// <summary>
        /// Rebuilds the sign-in code card, status line and buttons from pipAccount, pipMessage and
        /// the signing/syncing flags, and finishes by refreshing the gate view.
        /// </summary>
        private void RenderProfileCode()
        {
            TextBox code = this.Find<TextBox>("PipCode");
            Button login = this.Find<Button>("PipLogin"), resend = this.Find<Button>("ProfileResendCode");
            TextBlock status = this.Find<TextBlock>("ProfileAuthStatus");
            bool waiting = pipAccount?.Challenge != null;
            bool validCode = ValidLoginCode(code.Text);
            string message = pipMessage;
            // An explicit pipMessage always wins; otherwise the first matching case is used, in
            // this order: waiting for a code, verified license, signed in without a license,
            // device problem. With none of these, the status is blank.
            if (message == null && waiting) message = validCode ? "ProfileCodeReady" : "PipCodePrompt";
            if (message == null && pipAccount?.BaseLicenseCurrent == true) message = "WallVerified";
            if (message == null && pipAccount?.Unlicensed == true) message = "ProfileSignedInNoLicense";
            if (message == null && pipAccount?.DeviceProblem != null) message = "ProfileDeviceElsewhere";
            StackPanel card = this.Find<StackPanel>("ProfileCodeCard");
            this.Find<TextBlock>("ProfileCodeTitle").Text = T("ProfileCodeTitle");
            card.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
            // Fades the card in only on the render where it changes from hidden to visible, which
            // is why codeCardVisible records the previous state; FillBehavior.Stop returns opacity
            // to its local value once the fade ends.
            if (waiting && !codeCardVisible && SystemParameters.ClientAreaAnimation)
                card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
                { FillBehavior = FillBehavior.Stop });
            codeCardVisible = waiting;
            ProgressBar progress = this.Find<ProgressBar>("CodeProgress");
            // The bar shows how many digits have been typed so far; letters and spaces are not
            // counted.
            progress.Value = code.Text.Count(c => c >= '0' && c <= '9');
            progress.IsIndeterminate = waiting && pipSigning;
            bool success = message == "ProfileCodeSuccess" || message == "WallVerified";
            bool failure = message == "ProfileCodeRejected" || message == "ProfileCodeNetwork"
                || message == "ProfileCodeRateLimited" || message == "CodeEmailLimit"
                || message == "ProfileCodeAcceptedSyncFailed";
            // Status colour: green for the two success keys, peach for the listed failure keys,
            // steel blue for any other message, including none.
            status.Foreground = success ? System.Windows.Media.Brushes.PaleGreen
                : failure ? System.Windows.Media.Brushes.PeachPuff : System.Windows.Media.Brushes.LightSteelBlue;
            status.Text = message == null ? "" : AuthText(message);
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
            bool wantsStatusPulse = pipSigning && SystemParameters.ClientAreaAnimation;
            // The pulse is started or removed only when the wanted state changes, so repeated
            // renders don't restart it; passing null to BeginAnimation clears the running pulse.
            if (wantsStatusPulse != authStatusAnimated)
            {
                authStatusAnimated = wantsStatusPulse;
                DoubleAnimation pulse = wantsStatusPulse ? new DoubleAnimation(0.64, 1,
                    TimeSpan.FromMilliseconds(420)) { AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever } : null;
                status.BeginAnimation(UIElement.OpacityProperty, pulse);
            }
            // Flashes the status only when a success message first appears, compared against the
            // message kept from the last render.
            if (success && message != previousAuthMessage && SystemParameters.ClientAreaAnimation)
                status.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.25, 1,
                    TimeSpan.FromMilliseconds(260)) { FillBehavior = FillBehavior.Stop });
            previousAuthMessage = message;
            code.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
            code.IsReadOnly = pipSigning;
            AutomationProperties.SetName(code, T("PipCodePrompt"));
            login.Visibility = pipConfig != null && pipAccount != null ? Visibility.Visible : Visibility.Collapsed;
            // Button caption: while signing it shows checking or sending, depending on pipMessage;
            // while waiting it shows confirm; a signed-in, attached account with an accessible
            // session gets sync; any other state gets sign-in.
            login.Content = T(pipSigning ? (pipMessage == "ProfileCodeChecking" ? "ProfileCodeChecking" : "ProfileCodeSending")
                : waiting ? "PipConfirm"
                : pipAccount != null && pipAccount.SignedIn && !pipAccount.DeviceDetached && pipAccount.AccessibleSession ? "PipSync" : "PipSignIn");
            // While a code is awaited, the button stays disabled until the typed text passes
            // ValidLoginCode.
            login.IsEnabled = !pipSigning && !pipSyncing && (!waiting || validCode);
            // The countdown shows 60 minus whole elapsed seconds, never less than 1. Example:
            // after 42.7 s it reads 18, and after 60 s or more it stays at 1 until resendElapsed
            // is cleared.
            resend.Content = resendElapsed != null
                ? string.Format(T("ProfileResendCountdown"), Math.Max(1, 60 - (int)resendElapsed.Elapsed.TotalSeconds))
                : T("ProfileResendCode");
            resend.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
            resend.IsEnabled = !pipSigning && !pipSyncing && resendCooldown == null;
            this.Find<Button>("OpenProfile").IsEnabled = !pipSigning;
            RenderGateAuth();
        }

        /// <summary>
        /// Highlights the navigation button whose id equals name and clears the others; a name
        /// outside the list leaves every tab transparent.
        /// </summary>
        private void MarkSection(string name)
        {
            string[] tabs = { "Effects", "Walls", "MarketNav", "ProfileNav", "GuideNav", "Options" };
            foreach (string tab in tabs) this.Find<Button>(tab).Background =
                tab == name ? selectedNav : Brushes.Transparent;
        }
        /// <summary>
        /// Hides the settings pane and re-highlights the tab for whatever page is now showing:
        /// profile first, then market, then wallpapers, then effects.
        /// </summary>
        private void LeaveSettings()
        {
            this.Find<Border>("SettingsPane").Visibility = Visibility.Collapsed;
            MarkSection(this.Find<ScrollViewer>("ProfilePage").IsVisible ? "ProfileNav"
                : this.Find<ScrollViewer>("MarketPage").IsVisible ? "MarketNav"
                : wallpapersPage ? "Walls" : "Effects");
        }

        /// <summary>
        /// Startup wiring; it must run once, before any save, because it is what sets readyToSave
        /// at its end.
        /// </summary>
        private void LoadSettings()
        {
            // The density read from disk is replaced by the level of the nearest snow mode, so
            // prefs.Density always holds one of the densityLevels values.
            prefs = Preferences.Read(data);
            prefs.Density = densityLevels[NearestSnowMode()];
            using (var reader = new StreamReader(Asset("Strings.tsv")))
            for (string line; (line = reader.ReadLine()) != null;)
            {
                if (line.Length == 0) continue;
                string[] cells = line.Split('\t');
                string[] values = new string[LangCodes.Length];
                // Column 0 is the key and column i+1 holds language i; a missing or empty cell
                // falls back to cells[3], the language-2 column. Example: a row with only key and
                // two languages gives languages 2 and up the cells[3] text.
                for (int i = 0; i < values.Length; i++) values[i] = cells.Length > i + 1 && cells[i + 1].Length > 0 ? cells[i + 1] : cells[3];
                labels.Add(cells[0], values);
            }
            cursorIcons[Preferences.CandyCaneIndex] = CandyCane();
            string[] publicSkus = { "mitten", null, "snowman-hand", "carrot" };
            for (int i = 0; i < publicSkus.Length; i++)
                cursorIcons[i] = publicSkus[i] == null ? null : ProductArt("cursor-public-" + publicSkus[i]);
            mittenClick = PointerFrames(ProductArt("cursor-public-mitten-click"));
            handClick = PointerEffects.SnowmanHandClick(cursorIcons[2]);
            caneClick = PointerEffects.CandyCaneClick(cursorIcons[Preferences.CandyCaneIndex]);
            var lang = this.Find<ComboBox>("Lang");
            // Languages from index 3 on are appended in LangCodes order, so for them the combo
            // index equals the language index.
            for (int i = 3; i < LangCodes.Length; i++) lang.Items.Add(new ComboBoxItem { Content = LangNames[i] });
            AddLanguageSegments();
            int persisted = Array.IndexOf(LangCodes, prefs.Language);
            // A saved language code not found in LangCodes gives -1, which falls back to language
            // 2 before it is turned into a combo index.
            lang.SelectedIndex = LangToCombo(persisted < 0 ? 2 : persisted);
            PipCloud.Locale = prefs.Language;
            // Both SelectionChanged handlers run on every change: one relabels and schedules a
            // save, the other syncs the segment buttons.
            this.Find<ComboBox>("Lang").SelectionChanged += (_, __) => { Translate(); MarkSettings(); };
            foreach (RadioButton option in this.Find<WrapPanel>("LangSegments").Children.OfType<RadioButton>())
                option.Checked += (_, __) =>
                {
                    // Each segment's Tag holds a combo index as an integer string. The equality
                    // check stops a loop, since SyncLanguageSegments sets IsChecked, which fires
                    // Checked again.
                    int selected = int.Parse((string)option.Tag);
                    var combo = this.Find<ComboBox>("Lang");
                    if (combo.SelectedIndex != selected) combo.SelectedIndex = selected;
                };
            this.Find<ComboBox>("Lang").SelectionChanged += (_, __) => SyncLanguageSegments();
            SyncLanguageSegments();
            this.Find<Button>("CursorStyle").Click += (_, __) => ChooseCursor();
            var viewport = this.Find<ScrollViewer>("EffectsViewport");
            viewport.PreviewMouseWheel += (_, e) =>
            {
                // Shift plus wheel scrolls the effects strip sideways, at half the wheel delta.
                // Example: one notch up (delta 120) moves 60 units left. Without Shift, or with
                // nothing to scroll, normal vertical scrolling proceeds.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 || viewport.ScrollableWidth <= 0) return;
                viewport.ScrollToHorizontalOffset(viewport.HorizontalOffset - e.Delta * 0.5);
                e.Handled = true;
            };
            var login = this.Find<CheckBox>("OpenAtLogin");
            login.Click += (_, __) =>
            {
                bool on = login.IsChecked == true;
                // If the startup setting can't be changed, the box is reset to the real startup
                // state and the hint shows the error text instead.
                if (!LoginStartup.SetEnabled(on))
                {
                    login.IsChecked = LoginStartup.Enabled();
                    this.Find<TextBlock>("LoginHint").Text = T("LoginError");
                }
            };

            var snow = this.Find<CheckBox>("Snow");
            if (QaFirstRun) prefs.ProfileCheckSnowActivated = true;
            // In profile-check runs, snow stays off until it has been switched on once; QaFirstRun
            // marks it as already switched on. The box is set before writeState is attached, so
            // this assignment triggers no handler.
            if (Program.ProfileCheck && !prefs.ProfileCheckSnowActivated) prefs.Snow = false;
            snow.IsChecked = prefs.Snow;
            RoutedEventHandler writeState = (_, __) =>
            { if (Program.ProfileCheck && snow.IsChecked == true) prefs.ProfileCheckSnowActivated = true;
                ReadOptions();
                // In profile-check runs, turning snow on also rebuilds the scene.
                if (Program.ProfileCheck && prefs.Snow) Rebuild(); };
            snow.Checked += writeState; snow.Unchecked += writeState;
            this.Find<CheckBox>("Variable").IsChecked = prefs.Variable;
            this.Find<CheckBox>("Battery").IsChecked = prefs.BatterySaver;
            foreach (string id in new[] { "Variable", "Battery" }) this.Find<CheckBox>(id).Click += (_, __) => ReadOptions();
            this.Find<CheckBox>("SnowmanDrop").IsChecked = prefs.SnowmanDrop;
            this.Find<CheckBox>("YetiPrank").IsChecked = prefs.YetiPrank;
            foreach (string id in new[] { "SnowmanDrop", "YetiPrank" }) this.Find<CheckBox>(id).Click += (_, __) => ReadOptions();
            InitWind();
            for (int i = 0; i < modes.Length; i++)
            {
                // Copied into a per-iteration local so each mode button's handler keeps its own
                // level rather than sharing the loop variable.
                double density = densityLevels[i];
                this.Find<RadioButton>(modes[i]).Click += (_, __) => { prefs.Density = density; ReadOptions(); };
            }
            this.Find<Button>("Clear").Click += (_, __) => { foreach (var o in overlays) o.View.World.Clear(); };
            this.Find<CheckBox>("SoftWindows").IsChecked = prefs.SoftWindows;
            this.Find<CheckBox>("SoftWindows").Click += (_, __) => ReadOptions();
            var fullscreenSnow = this.Find<CheckBox>("HideSnowFullscreen");
            fullscreenSnow.IsChecked = prefs.HideSnowFullscreen;
            RoutedEventHandler writeFullscreenSnow = (_, __) => ReadOptions();
            fullscreenSnow.Checked += writeFullscreenSnow;
            fullscreenSnow.Unchecked += writeFullscreenSnow;
            foreach (string id in new[] { "TestGift", "TestYeti", "TestPlow" })
                this.Find<Button>(id).Click += (_, __) => PreviewEvent(id);
            this.Find<Button>("TestPip").Click += (_, __) => OpenPipPreview();
            InitSystemSections();
            Panel.IsVisibleChanged += (_, __) => { if (!Panel.IsVisible) { ClosePipPlayer(); CloseDetail(); } };
            InitPipAccounts();
            this.Find<StackPanel>("DeveloperScenes").Visibility = Visibility.Collapsed;
            this.Find<Button>("DetailBack").Click += (_, __) => CloseDetail();
            // Opening settings first closes the player, the detail view and any tour. The startup
            // box is re-read from the system each time, so outside changes show up.
            this.Find<Button>("Options").Click += (_, __) => { ClosePipPlayer(); CloseDetail(); if (this.Find<Border>("TourCard").Visibility == Visibility.Visible) CloseTour();
                var pane = this.Find<Border>("SettingsPane");
                login.IsChecked = LoginStartup.Enabled();
                pane.Visibility = Visibility.Visible; MarkSection("Options"); SelectSystemSection(settingsSection); CheckForUpdate(false); };
            this.Find<Button>("Done").Click += (_, __) => LeaveSettings();
            this.Find<Button>("Minimize").Click += (_, __) => Panel.WindowState = WindowState.Minimized;
            this.Find<Button>("ClosePanel").Click += (_, __) => Panel.Hide();
            this.Find<Button>("Exit").Click += (_, __) => Panel.Close();
            // Escape closes the detail page if it is shown, otherwise the settings pane, and is
            // marked handled only in those two cases.
            Panel.PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Escape) return;
                if (this.Find<Border>("DetailPage").IsVisible)
                { e.Handled = true; CloseDetail(); }
                else if (this.Find<Border>("SettingsPane").IsVisible)
                { e.Handled = true; LeaveSettings(); }
            };
            // Stopping first makes each burst of MarkSettings calls produce a single save.
            saveTimer.Tick += (_, __) => { saveTimer.Stop(); prefs.Save(data); };

            foreach (string id in new[] { "EffectPage", "ProfilePage", "MarketPage", "SettingsPane", "DetailPage", "WallPage" })
                Motion.EaseIn(this.Find<FrameworkElement>(id));
            foreach (string id in new[] { "EffectsViewport", "ProfilePage", "MarketPage", "SettingsScroll" })
                Motion.SmoothScroll(this.Find<ScrollViewer>(id));

            InitGallery();
            InitProfile();
            InitDailyGifts();
            InitAccountGate();
            InitTrial();
            InitMarketControls();
            Translate();
            InitGuide();
            // Set only after every handler and the first Translate have run, so the setup work
            // schedules no save.
            readyToSave = true;
            ReportFunnelOnce("launch");
        }

        /// <summary>
        /// Checks the segment whose Tag equals the combo index and unchecks the rest; with no
        /// selection (-1), none is checked.
        /// </summary>
        private void SyncLanguageSegments()
        {
            int selected = this.Find<ComboBox>("Lang").SelectedIndex;
            foreach (RadioButton option in this.Find<WrapPanel>("LangSegments").Children.OfType<RadioButton>())
                option.IsChecked = int.Parse((string)option.Tag) == selected;
        }

        /// <summary>
        /// Relabels the whole panel for the selected language. translating is cleared in finally
        /// even on an exception, or MarkSettings would stay silenced.
        /// </summary>
        private void Translate()
        {
            translating = true;
            try
            {
                // A combo with no selection (-1) is treated as index 0, which maps to language 1.
                language = ComboToLang(Math.Max(0, this.Find<ComboBox>("Lang").SelectedIndex));
                prefs.Language = LangCodes[language];
                PipCloud.Locale = prefs.Language;
                Panel.Language = System.Windows.Markup.XmlLanguage.GetLanguage(prefs.Language);
                Panel.Title = T("App");
                tray.Text = T("App");
                this.Find<CheckBox>("OpenAtLogin").Content = T("OpenAtLogin");
                this.Find<TextBlock>("LoginHint").Text = T("LoginHint");
                foreach (string id in new[] { "Variable", "Battery" }) this.Find<CheckBox>(id).Content = T(id);
                foreach (string id in new[] { "Done", "Clear", "Exit" }) this.Find<Button>(id).Content = T(id);
                GalleryLabels();
                MarketLabels();
                ProfileLabels();
                this.Find<CheckBox>("SoftWindows").Content = T("SoftWindows");
                this.Find<CheckBox>("SoftWindows").ToolTip = T("SoftInfo");
                this.Find<CheckBox>("HideSnowFullscreen").Content = T("");
                this.Find<CheckBox>("HideSnowFullscreen").ToolTip = T("");
                foreach (string id in new[] { "SnowmanDrop", "YetiPrank" })
                {
                    this.Find<CheckBox>(id).Content = T(id);
                    this.Find<CheckBox>(id).ToolTip = T(id + "Info");
                }
                UpdateLabels();
                foreach (string id in new[] { "Variable", "Battery" })
                { string hint = T(id + "Hint"); this.Find<TextBlock>(id + "Hint").Text = hint; AutomationProperties.SetHelpText(this.Find<CheckBox>(id), hint); }
                foreach (string id in new[] { "TestGift", "TestYeti", "TestPlow", "TestDailyGift" })
                    this.Find<Button>(id).Content = T(id);
                this.Find<Button>("TestPip").ToolTip = T("PipPreviewHint");
                AutomationProperties.SetHelpText(this.Find<Button>("TestPip"), T("PipPreviewHint"));
                this.Find<TextBlock>("Brand").Text = T("App");
                this.Find<TextBlock>("Hint").Text = T("Hint");
                this.Find<TextBlock>("LangLabel").Text = T("Language");
                this.Find<TextBlock>("WindLabel").Text = T("Wind");
                this.Find<TextBlock>("SettingsTitle").Text = T("Options");
                SelectSystemSection(settingsSection);
                foreach (string id in new[] { "Prev", "Next", "Minimize", "ClosePanel" })
                { string name = T(id == "ClosePanel" ? "Tray" : id); Button button = this.Find<Button>(id);
                    button.ToolTip = name; AutomationProperties.SetName(button, name); }
                foreach (string key in WindKeys)
                { RadioButton wind = this.Find<RadioButton>(key); wind.ToolTip = T(key); AutomationProperties.SetName(wind, T(key)); }
                // A saved cursor is reset to the candy cane when it is out of range, or when its
                // icon slot is empty and it is not the star trail. Example: slot 1, whose public
                // sku is null, is reset unless it equals PointerTrail.StarIndex.
                if (prefs.CursorIndex < 0 || prefs.CursorIndex >= pointerSkus.Length || cursorIcons[prefs.CursorIndex] == null && prefs.CursorIndex != PointerTrail.StarIndex) prefs.CursorIndex = Preferences.CandyCaneIndex;
                CursorLabels();
                if (tray.ContextMenuStrip != null) FillTrayMenu(tray.ContextMenuStrip);
                Choose(prefs.Scene);
                if (this.Find<Border>("TourCard").Visibility == Visibility.Visible) Tour(tourPage);
            }
            finally { translating = false; }
        }

        /// <summary>
        /// Copies every option checkbox into prefs, then pushes the world settings to each overlay.
        /// </summary>
        private void ReadOptions()
        {
            prefs.SoftWindows = this.Find<CheckBox>("SoftWindows").IsChecked == true;
            prefs.HideSnowFullscreen = this.Find<CheckBox>("HideSnowFullscreen").IsChecked == true;
            prefs.Snow = this.Find<CheckBox>("Snow").IsChecked == true;
            prefs.Variable = this.Find<CheckBox>("Variable").IsChecked == true;
            prefs.BatterySaver = this.Find<CheckBox>("Battery").IsChecked == true;
            prefs.SnowmanDrop = this.Find<CheckBox>("SnowmanDrop").IsChecked == true;
            prefs.YetiPrank = this.Find<CheckBox>("YetiPrank").IsChecked == true;
            foreach (var o in overlays) SetWorldOptions(o);
            // Drops the cached previousWindows and zeroes nextScan, so logic keyed on them starts
            // again under the new options.
            previousWindows = null;
            nextScan = 0;
            MarkPreset();
            MarkSettings();
        }

        /// <summary>
        /// Copies equipped items, wind, the soft-window comfort flag and the yeti voice callback
        /// onto one overlay's world; it is called for each overlay after options change.
        /// </summary>
        private void SetWorldOptions(Overlay o)
        {
            Winter w = o.View.World;
            w.PlowDesign = EffectivePlowDesign();
            w.WinterSkin = WinterSkinEquipped();
            w.OutfitSku = EquippedOutfit();
            w.Wind = prefs.Wind; w.Comfort.Enabled = prefs.SoftWindows;
            w.YetiSays = YetiVoice.Play;
        }

        /// <summary>
        /// Debounce: each call restarts saveTimer, so the save happens one interval after the last
        /// change. Calls before startup finishes, or during Translate, are ignored.
        /// </summary>
        private void MarkSettings()
        {
            if (!readyToSave || translating) return;
            saveTimer.Stop();
            saveTimer.Start();
        }
    }
}
