/*
 * Builds two pieces of the interface: the display list in the settings window and the tray icon's
 * context menu. It also runs the in-app trial countdown and draws the art for the paywall and
 * toast popups. The display switches and the primary-display combo write into prefs, then call
 * MarkSettings and Rebuild. The tray menu is rebuilt on every open, and its entries send snow,
 * plow, yeti and PIP calls to the overlay under the cursor. A one-second DispatcherTimer created
 * in InitTrial drives RenderTrial and TrialTick; RenderTrial does nothing until InitTrial has run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using Size = System.Drawing.Size;


namespace PeldaRo
{
    sealed partial class Studio : IDisposable
    {
        // MARK: - Display settings

        void ShowMonitorSettings()
        {
            // The host is cleared first because a display switch calls this method again to redraw
            // the whole panel from the current prefs.
            StackPanel host = Find<StackPanel>("MonitorsBody");
            host.Children.Clear();
            List<Native.Display> displays = Native.Displays();

            StackPanel list = new StackPanel();
            host.Children.Add(new Border { Style = (Style)Panel.FindResource("SettingsGroup"), Child = list });

            // The combo is docked right and added before the label, so the label, as the
            // DockPanel's last child, fills the remaining width and wraps there.
            DockPanel topRow = new DockPanel { MinHeight = 46 };
            list.Children.Add(topRow);
            ComboBox primary = new ComboBox { MinWidth = 124, Height = 30, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(primary, Dock.Right);
            topRow.Children.Add(primary);
            topRow.Children.Add(new TextBlock
            {
                Text = T("SysMainScreen"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            });
            AutomationProperties.SetName(primary, T("SysMainScreen"));
            // Item 0 has no Tag, so choosing it makes the SelectionChanged handler store null as
            // PrimaryEffectDisplay. Because of this item, display i sits at combo index i + 1.
            primary.Items.Add(new ComboBoxItem { Content = T("SysAuto") });

            // Stays 0 (the item without a Tag) unless an enabled display matches the saved
            // primary. Example: with three displays and the second saved as primary and enabled,
            // selected becomes 2.
            int selected = 0;
            for (int i = 0; i < displays.Count; i++)
            {
                Native.Display d = displays[i];
                string title = T("WallScreen") + " " + (i + 1);
                // A display counts as on unless its EffectId is in the disabled list. The same
                // flag drives both the combo item and the switch.
                bool on = !prefs.DisabledEffectDisplays.Contains(d.EffectId);
                if (on && d.EffectId == prefs.PrimaryEffectDisplay)
                {
                    selected = i + 1;
                }
                // Disabled displays are still listed, only greyed out, so the i + 1 index mapping
                // holds for every display.
                primary.Items.Add(new ComboBoxItem { Content = title, Tag = d.EffectId, IsEnabled = on });

                list.Children.Add(new Border { Style = (Style)Panel.FindResource("RowDivider") });
                CheckBox row = new CheckBox
                {
                    Content = title + " · " + d.Bounds.Width + " × " + d.Bounds.Height,
                    IsChecked = on,
                    Style = (Style)Panel.FindResource("RowSwitch")
                };
                // d and row are declared inside the loop body, so each handler captures its own
                // display and its own switch.
                row.Click += (s, e) =>
                {
                    if (row.IsChecked == true)
                    {
                        prefs.DisabledEffectDisplays.Remove(d.EffectId);
                    }
                    else if (!prefs.DisabledEffectDisplays.Contains(d.EffectId))
                    {
                        prefs.DisabledEffectDisplays.Add(d.EffectId);
                    }
                    MarkSettings();
                    Rebuild();
                    // Redrawing updates the combo. If the saved primary was just disabled, the
                    // combo falls back to index 0, but prefs.PrimaryEffectDisplay itself is left
                    // unchanged here.
                    ShowMonitorSettings();
                };
                list.Children.Add(row);
            }

            // The index is set before the handler is attached, so the initial selection neither
            // writes prefs nor triggers a Rebuild.
            primary.SelectedIndex = selected;
            primary.SelectionChanged += (s, e) =>
            {
                ComboBoxItem picked = primary.SelectedItem as ComboBoxItem;
                prefs.PrimaryEffectDisplay = picked == null ? null : picked.Tag as string;
                MarkSettings();
                // Unlike the switch handler, this does not redraw the panel, because the combo
                // already shows the new choice.
                Rebuild();
            };
        }

        // MARK: - Tray menu

        /// <summary>A menu the way Windows builds its own: one sheet, soft edges, and room between the
        /// rows.</summary>
        void BuildTrayMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip
            {
                Renderer = new TrayRenderer(),
                ShowCheckMargin = false,
                ShowImageMargin = true,
                BackColor = TrayRenderer.Background,
                ForeColor = TrayRenderer.Text,
                Padding = new Padding(6, 8, 6, 8)
            };
            // RoundCorners takes a window handle, so it can only run once the strip's native
            // handle exists.
            menu.HandleCreated += (sender, args) => TrayRenderer.RoundCorners(menu.Handle);
            // Filling on Opening keeps every item in step with the state at that moment. The
            // direct call below makes sure the menu has content before its first open.
            menu.Opening += (sender, args) => FillTrayMenu(menu);
            FillTrayMenu(menu);
            tray.ContextMenuStrip = menu;
        }

        /// <summary>The menu's contents, rebuilt on every open so each switch reads the live state.</summary>
        void FillTrayMenu(ContextMenuStrip menu)
        {
            // The scale never drops below 1. Example: at 144 DPI the scale is 1.5, so the minimum
            // width becomes 348 and each entry's vertical padding becomes 7.
            float scale = Math.Max(1f, menu.DeviceDpi / 96f);
            Font font = new Font("Segoe UI", 9.75f);
            // Old items are removed so that repeated opens do not stack copies of the entries.
            menu.Items.Clear();
            menu.MinimumSize = new Size((int)(232 * scale), 0);
            // writable gates the snow switch and the mode radios. snowing also requires snow to be
            // on, and gates the plow, yeti and PIP calls.
            bool writable = !SnowLocked && !accountGate;
            bool snowing = writable && prefs.Snow;

            // Each entry gets its own kind string in Tag ("action", "switch", "radio" or "quiet"),
            // next to the "header" and "caption" tags on the labels.
            Func<string, EventHandler, bool, string, ToolStripMenuItem> entry = (text, click, enabled, kind) => new ToolStripMenuItem(
                text, null, click)
            {
                Enabled = enabled,
                Font = font,
                Tag = kind,
                Padding = new Padding(0, (int)(5 * scale), 0, (int)(5 * scale))
            };

            ToolStripLabel title = new ToolStripLabel("Wallpip")
            {
                Font = new Font("Segoe UI Semibold", 10.5f),
                Tag = "header",
                Image = TrayRenderer.Logo((int)(20 * scale)),
                ImageScaling = ToolStripItemImageScaling.None,
                Padding = new Padding((int)(4 * scale), (int)(4 * scale), 0, (int)(6 * scale))
            };
            menu.Items.Add(title);
            menu.Items.Add(entry(T("Open"), (sender, args) => Show(), true, "action"));
            menu.Items.Add(new ToolStripSeparator());

            // Snow is a LIVE checkbox, ticked when it is actually on — so the menu and the switch inside
            // the window can never disagree about what to do next.
            ToolStripMenuItem snow = entry(T("TraySnow"), (sender, args) =>
            {
                // The click flips the window's Snow checkbox rather than prefs.Snow itself. A null
                // state counts as unchecked, so null becomes true, true becomes false and false
                // becomes true.
                CheckBox mirror = Find<CheckBox>("Snow");
                mirror.IsChecked = mirror.IsChecked != true;
            }, writable, "switch");
            // The tick comes from prefs.Snow even when the entry is disabled, so a locked menu
            // still shows whether snow is on.
            snow.Checked = prefs.Snow;
            menu.Items.Add(snow);

            menu.Items.Add(Caption(T("TraySnowfall"), scale));
            // Only the mode whose index equals NearestSnowMode is ticked. If that value is outside
            // the range of modes, no mode is ticked.
            int current = NearestSnowMode();
            for (int i = 0; i < modes.Length; i++)
            {
                // The loop variable is copied because every lambda would otherwise share the same
                // i and, after the loop, see modes.Length.
                int index = i;
                ToolStripMenuItem mode = entry(T(modes[i]), (sender, args) => PickTrayMode(index), writable, "radio");
                mode.Checked = index == current;
                menu.Items.Add(mode);
            }
            menu.Items.Add(new ToolStripSeparator());

            menu.Items.Add(Caption(T("TrayCall"), scale));
            menu.Items.Add(entry(T("TestPlow"), (sender, args) => CallFromTray("TestPlow"), snowing, "action"));
            menu.Items.Add(entry(T("TestYeti"), (sender, args) => CallFromTray("TestYeti"), snowing, "action"));
            // The PIP call only appears when PipOwned is true, and it is enabled only while snow
            // is running and PIP is switched on.
            if (PipOwned)
            {
                menu.Items.Add(entry(T("MarketPIP"), (sender, args) => CallPipFromTray(),
                    snowing && prefs.PipEnabled, "action"));
            }
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(entry(T("Exit"), (sender, args) => Panel.Close(), true, "quiet"));
        }

        /// <summary>
        /// Section captions are uppercased with invariant rules and get a small top padding that
        /// grows with the scale.
        /// </summary>
        static ToolStripLabel Caption(string text, float scale)
        {
            return new ToolStripLabel(text.ToUpperInvariant())
            {
                Font = new Font("Segoe UI Semibold", 7.5f),
                Tag = "caption",
                Padding = new Padding(0, (int)(6 * scale), 0, (int)(1 * scale))
            };
        }

        /// <summary>Picks a snowfall mode from the tray: the matching choice in the settings window is
        /// selected too, and snow is switched on if it was off.</summary>
        void PickTrayMode(int index)
        {
            // Mode names double as the element names of the window's radio buttons. The density
            // comes from densityLevels at the same index.
            Find<RadioButton>(modes[index]).IsChecked = true;
            prefs.Density = densityLevels[index];
            // The Snow checkbox is only switched on when prefs say snow is off, so picking a mode
            // never turns snow off.
            if (!prefs.Snow)
            {
                Find<CheckBox>("Snow").IsChecked = true;
            }
            // ReadOptions runs before MarkSettings, so the settings that get marked already
            // include the new density.
            ReadOptions();
            MarkSettings();
        }

        // MARK: - Visits

        /// <summary>Runs on the overlay whose screen the cursor is on, or else on the primary one: the
        /// tray could otherwise trigger a plow that animated on the wrong display.
        /// With pranks on, every third yeti call from the tray makes a prank due; it runs unless a trial
        /// is running or another prank is already on screen.</summary>
        void CallFromTray(string action)
        {
            // Same guards as the menu's enabled flags. They are checked again because the state
            // can change between opening the menu and clicking an entry.
            if (!prefs.Snow || SnowLocked || accountGate)
            {
                return;
            }
            System.Drawing.Point cursor = Forms.Cursor.Position;
            // Forms.Cursor.Position gives screen pixels, matched against each overlay's Area. The
            // first overlay containing the cursor wins, and the primary overlay is the fallback.
            Overlay target = overlays.Find(o => o.Area.Contains(cursor));
            if (target == null)
            {
                target = overlays.Find(o => o.Primary);
            }
            if (target == null || target.View.Sleeping)
            {
                return;
            }
            Winter world = target.View.World;
            // Any action other than "TestYeti", including "TestPlow", goes to the plow request.
            if (action != "TestYeti")
            {
                plow.Request(world);
                return;
            }
            // With pranks on, calls 3, 6, 9 and so on set the due flag. The flag stays set until a
            // prank really starts, so a due prank blocked by a trial can start on a later call.
            trayYetiCalls++;
            if (trayYetiCalls % 3 == 0 && prefs.YetiPrank)
            {
                trayPrankDue = true;
            }
            if (trayPrankDue && prefs.YetiPrank && !TrialActive)
            {
                // While any overlay already shows a prank, this call is dropped entirely: no prank
                // and no ordinary visit.
                if (overlays.Exists(o => o.View.World.Prank != null))
                {
                    return;
                }
                // If StartPrankNow returns false, the due flag is kept and the call falls through
                // to an ordinary visit.
                if (StartPrankNow(true))
                {
                    trayPrankDue = false;
                    return;
                }
            }
            // This ordinary yeti visit runs on the world of the overlay chosen above.
            world.StartVisit(null);
        }

        void CallPipFromTray()
        {
            if (!PipOwned || !prefs.PipEnabled || !prefs.Snow || SnowLocked || accountGate)
            {
                return;
            }
            // Poll right away instead of waiting for the next scheduled poll.
            pipNextPoll = 0;
            // The poll gets the clock's current elapsed seconds, the same time base that
            // TickDesktopPip receives below.
            PollDesktopPip(clock.Elapsed.TotalSeconds);
            // Both pip and its world are needed for the call, so a poll that leaves either unset
            // ends here.
            if (pip == null || pipWorld.World == null)
            {
                return;
            }
            // When CallNow returns true, the method ticks right away so the visit starts without
            // waiting for the next scheduled tick.
            if (pip.CallNow())
            {
                pipActive = true;
                TickDesktopPip(clock.Elapsed.TotalSeconds);
            }
        }

        // MARK: - Trial (the whole flow, in the app)

        /// <summary>Whether a trial countdown is running.</summary>
        bool TrialActive => !accountGateSuspended && pipConfig != null && pipAccount != null && pipAccount.TrialRunning;

        /// <summary>
        /// Must run before RenderTrial does anything, since RenderTrial returns early while
        /// trialTimer is null.
        /// </summary>
        void InitTrial()
        {
            Find<Button>("SnowLockTrial").Click += (s, e) => StartTrialClick();
            // The buy button raises Click on ProfileNav, so buying goes through the same path as
            // pressing that navigation button.
            Find<Button>("TrialBuy").Click += (s, e) => Find<Button>("ProfileNav").RaiseEvent(
                new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // Background priority lets the one-second ticks run after the dispatcher's
            // higher-priority work such as input and rendering.
            trialTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            trialTimer.Tick += (s, e) => TrialTick();
        }

        void RenderTrial()
        {
            if (trialTimer == null)
            {
                return; // called before InitTrial has created the timer
            }
            // Read once, so the bar, the presets, the timer and the paywall check all act on the
            // same answer.
            bool running = TrialActive;
            Border bar = Find<Border>("TrialBar");
            bar.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            // The snowfall presets are locked while a trial runs.
            foreach (string preset in new[] { "Light", "Steady", "Heavy" })
            {
                Find<RadioButton>(preset).IsEnabled = !running;
            }
            if (running)
            {
                // Example: 3 min 7 s left shows "3:07". Since TotalMinutes is truncated, 65
                // seconds shows "1:05".
                TimeSpan left = pipAccount.TrialLeft;
                Find<TextBlock>("TrialTimer").Text = string.Format(
                    T("TrialTimer"), ((int)left.TotalMinutes) + ":" + left.Seconds.ToString("00"));
                Find<Button>("TrialBuy").Content = T("TrialBuyNow");
                // The timer is only started when stopped, so repeated renders do not restart its
                // interval.
                if (!trialTimer.IsEnabled)
                {
                    trialTimer.Start();
                }
                // Checked on every render while the countdown runs; the reminder itself limits how
                // often it shows.
                CheckTrialReminder(left);
            }
            else if (trialTimer.IsEnabled)
            {
                trialTimer.Stop();
            }
            // An open paywall closes once the account is licensed, unless it is only a preview.
            if (trialPaywallClose != null && !paywallPreview && pipAccount != null && !pipAccount.Unlicensed)
            {
                trialPaywallClose();
            }
            // The paywall opens by itself once per profile, with a null profile counted as the
            // empty string, and only when no trial runs and none is open.
            if (!running && trialPaywallClose == null && pipAccount != null
                && pipAccount.TrialState == "used"
                && !prefs.PaywallShown.Contains(pipAccount.Profile ?? ""))
            {
                ShowTrialPaywall(false);
            }
            CheckActivated();
            // Stored last, so the next TrialTick can compare this render's state with the state at
            // its own moment.
            trialWasRunning = running;
        }

        void TrialTick()
        {
            if (disposed)
            {
                // Once disposed, the timer is stopped so it stops ticking into a torn-down window.
                trialTimer.Stop();
                return;
            }
            // Read before any render can overwrite trialWasRunning, so the value still says
            // whether the trial ran at the last render.
            bool wasRunning = trialWasRunning;
            if (TrialActive)
            {
                RenderTrial();
            }
            else
            {
                RenderAccountGate();
                // TrialEnded fires only on the running-to-stopped edge, not on every idle tick
                // after the trial is over.
                if (wasRunning)
                {
                    TrialEnded();
                }
            }
        }

        /// <summary>Runs when the countdown stops: records the end once, clears the notices and the
        /// reminder, re-renders the gate and shows the paywall.</summary>
        void TrialEnded()
        {
            // Goes through ReportFunnelOnce, so "trial_end" is sent at most once even if the trial
            // ends again.
            ReportFunnelOnce("trial_end");
            snowLockNotice = null;
            buyAppMessage = null;
            // The reminder is closed and cleared so that it does not outlive the trial.
            if (trialReminder != null)
            {
                trialReminder.Close();
                trialReminder = null;
            }
            // The gate is re-rendered before the paywall is shown, and the account is synced last.
            RenderAccountGate();
            ShowTrialPaywall(false);
            SyncPipAccount();
        }

        /// <summary>Reports, once per bucket, how far into the ten-minute trial the buyer quit.</summary>
        void ReportTrialQuit()
        {
            if (pipConfig == null || pipAccount == null || !pipAccount.TrialRunning)
            {
                return;
            }
            // Minutes used, out of ten. Example: 6.5 min left means 3.5 used, which falls in the
            // "trial_quit_5" bucket; under 2 gives the "_2" bucket, and 5 or more gives "_10".
            double used = 10 - pipAccount.TrialLeft.TotalMinutes;
            string kind = used < 2 ? "trial_quit_2" : used < 5 ? "trial_quit_5" : "trial_quit_10";
            if (prefs.FunnelReported.Contains(kind))
            {
                return;
            }
            // The bucket is recorded before reporting, so a second quit in the same bucket sends
            // nothing.
            prefs.FunnelReported.Add(kind);
            // Short deadline, unawaited: the window may already be gone.
            PipCloud.ReportFunnelNow(pipConfig, kind, 1500);
        }

        /// <summary>
        /// Returns without recording anything while pipConfig is null, so a later call made with a
        /// config can still report this kind.
        /// </summary>
        void ReportFunnelOnce(string kind)
        {
            if (pipConfig == null || prefs.FunnelReported.Contains(kind))
            {
                return;
            }
            prefs.FunnelReported.Add(kind);
            MarkSettings();
            PipCloud.ReportFunnel(pipConfig, kind);
        }

        /// <summary>
        /// Lazily loaded and cached. A missing asset or a failed load leaves the cache null, so the
        /// next call tries again.
        /// </summary>
        BitmapSource PipPortrait()
        {
            if (pipPortrait != null)
            {
                return pipPortrait;
            }
            try
            {
                using (Stream stream = Asset("pip-portrait.png"))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the image stays usable
                    // after the using block disposes the stream.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    // Freezing makes the bitmap read-only and shareable across threads before it
                    // is cached.
                    image.Freeze();
                    pipPortrait = image;
                }
            }
            catch (Exception)
            {
                pipPortrait = null;
            }
            return pipPortrait;
        }

        void CheckTrialReminder(TimeSpan left)
        {
            // Once per countdown, between two minutes and fifteen seconds left, and never during a presentation.
            if (trialReminderShown || left > TimeSpan.FromMinutes(2) || left <= TimeSpan.FromSeconds(15))
            {
                return;
            }
            System.Drawing.Rectangle bounds = Forms.Screen.PrimaryScreen.Bounds;
            // Checked against the primary screen's bounds. During a presentation the flag stays
            // unset, so the reminder can still appear on a later tick inside the window.
            if (PipDesktopState.Presentation(bounds, true))
            {
                return;
            }
            trialReminderShown = true;
            ShowTrialReminder();
        }

        // MARK: - Art

        static System.Windows.Shapes.Path Flake(double size, double opacity)
        {
            // Three strokes of length 18 through the origin, one vertical and two at ±30°, form a
            // six-armed star. Stretch.Uniform scales it to the given size.
            return new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M0,-9 L0,9 M-7.8,-4.5 L7.8,4.5 M-7.8,4.5 L7.8,-4.5"),
                Stroke = Brushes.White,
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                Opacity = opacity,
                IsHitTestVisible = false
            };
        }

        Canvas PipSide(double width, double height, double pip, double radius, bool toast)
        {
            Canvas canvas = new Canvas { Width = width, Height = height, ClipToBounds = false };
            // The angle of 90 runs the gradient from top to bottom, from the lighter blue to the
            // deeper one.
            canvas.Background = new LinearGradientBrush(Color.FromRgb(234, 242, 252), Color.FromRgb(211, 228, 247), 90);
            // The rounded rectangle is 2 × radius wider than the canvas, so its right corners fall
            // outside the plain rectangle. Example: width 200, radius 12 gives a 224-wide
            // rectangle, so the intersection rounds only the left corners.
            canvas.Clip = new CombinedGeometry(GeometryCombineMode.Intersect,
                new RectangleGeometry(new Rect(0, 0, width + radius * 2, height), radius, radius),
                new RectangleGeometry(new Rect(0, 0, width, height)));

            // Two flakes for the toast, four for the paywall.
            double[][] flakes = toast
                ? new[] { new double[] { 70, 12, 14, 1.0 }, new double[] { 14, 22, 10, 1.0 } }
                : new[] { new double[] { 28, 34, 22, 1.0 }, new double[] { 180, 60, 16, 1.0 },
                          new double[] { 80, 120, 12, 0.85 }, new double[] { 200, 170, 12, 0.85 } };
            // Each flake row holds left, top, size and opacity, in that order.
            foreach (double[] flake in flakes)
            {
                System.Windows.Shapes.Path mark = Flake(flake[2], flake[3]);
                Canvas.SetLeft(mark, flake[0]);
                Canvas.SetTop(mark, flake[1]);
                canvas.Children.Add(mark);
            }

            double moonHeight = toast ? 46 : 130;
            double moonWidth = width + (toast ? 28 : 60);
            // The moon overhangs both sides of the card.
            Ellipse moon = new Ellipse
            {
                Width = moonWidth,
                Height = moonHeight,
                IsHitTestVisible = false,
                Fill = new RadialGradientBrush
                {
                    Center = new Point(0.5, 0.28),
                    GradientOrigin = new Point(0.5, 0.28),
                    RadiusX = 0.5,
                    RadiusY = 0.6,
                    // Softens through pale blue towards the border.
                    GradientStops =
                    {
                        new GradientStop(Colors.White, 0.50),
                        new GradientStop(Color.FromRgb(226, 236, 248), 0.80),
                        new GradientStop(Color.FromRgb(207, 223, 242), 1.0)
                    }
                }
            };
            // Centred: the moon overhangs each side by half the extra width, for example 14 on
            // each side for the toast.
            Canvas.SetLeft(moon, -(moonWidth - width) / 2);
            // Rises from the bottom edge, partly cut off by it.
            Canvas.SetTop(moon, height - moonHeight * (toast ? 0.43 : 0.54));
            // Added after the flakes, so the moon draws over any flake it overlaps.
            canvas.Children.Add(moon);

            // Without a portrait the card simply shows the moon and the flakes.
            BitmapSource portrait = PipPortrait();
            if (portrait != null)
            {
                Image picture = new Image
                {
                    Source = portrait,
                    Width = pip,
                    Height = pip,
                    IsHitTestVisible = false,
                    Effect = new DropShadowEffect
                    {
                        BlurRadius = 14,
                        ShadowDepth = 8,
                        Direction = 270,
                        Opacity = 0.28,
                        Color = Color.FromRgb(20, 40, 70)
                    }
                };
                RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);
                // The portrait is centred horizontally and added last, so it draws above the moon.
                Canvas.SetLeft(picture, (width - pip) / 2);
                // Sits clear of the bottom edge.
                Canvas.SetTop(picture, height - pip - (toast ? 4 : 40));
                canvas.Children.Add(picture);
            }

            return canvas;
        }

        /// <summary>
        /// A 30 × 30 button with a hover radius of 15 gives a round plate. Focusable is false, so
        /// the template's keyboard-focus trigger never lights for this button.
        /// </summary>
        Button CrossButton(Action close)
        {
            Canvas cross = new Canvas { Width = 12, Height = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            cross.Children.Add(new Line { X1 = 1, Y1 = 1, X2 = 11, Y2 = 11, Stroke = payCross, StrokeThickness = 1.8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
            cross.Children.Add(new Line { X1 = 11, Y1 = 1, X2 = 1, Y2 = 11, Stroke = payCross, StrokeThickness = 1.8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
            Button button = new Button
            {
                Content = cross,
                Width = 30,
                Height = 30,
                Padding = new Thickness(0),
                MinHeight = 0,
                BorderThickness = new Thickness(0),
                Background = payCrossBg,
                Cursor = Cursors.Hand,
                Focusable = false,
                ToolTip = T("PaywallClose"),
                Template = HoverTemplate(15, payCrossHover, payCrossPressed),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            };
            AutomationProperties.SetName(button, T("PaywallClose"));
            button.Click += (s, e) => close();
            return button;
        }

        /// <summary>A round plate behind the content that lights on hover or keyboard focus and darkens
        /// while pressed; the content itself never changes.</summary>
        static ControlTemplate HoverTemplate(double radius, Brush hover, Brush pressed)
        {
            // The Border is named "face" so the trigger setters can target it. Its Background is
            // bound to the button's Background while no trigger applies.
            var face = new FrameworkElementFactory(typeof(Border), "face");
            face.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            face.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The button's Padding becomes the content's margin inside the plate.
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            face.AppendChild(content);
            ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = face };
            var lit = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            lit.Setters.Add(new Setter(Border.BackgroundProperty, hover, "face"));
            var focused = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focused.Setters.Add(new Setter(Border.BackgroundProperty, hover, "face"));
            var down = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            down.Setters.Add(new Setter(Border.BackgroundProperty, pressed, "face"));
            // When several triggers set the same property, the one added later wins, so pressed
            // overrides hover, and hover overrides focus.
            template.Triggers.Add(focused);
            template.Triggers.Add(lit);
            template.Triggers.Add(down);
            return template;
        }

        /// <summary>
        /// WPF only allows AllowsTransparency together with WindowStyle.None. The width is fixed
        /// and the height follows the content.
        /// </summary>
        static Window PopupWindow(double width)
        {
            return new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = true,
                Width = width,
                SizeToContent = SizeToContent.Height,
                UseLayoutRounding = true
            };
        }

    }
}
