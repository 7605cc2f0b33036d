/*
 * Runs the per-tick life of a desktop snow overlay. A timer-driven refresh keeps one Overlay per
 * active display in step with the display layout, rescans top-level windows at most every 15 ms to
 * feed edges and fullscreen checks into each overlay's world, and decides whether the frame clock
 * runs at all. Frame advances every awake or pointer-active world with a clamped step, schedules
 * plow and visitor events, presents the overlays and, when measuring, reports timing every five
 * seconds. Button events pass through FollowPointer so a held ball can follow the cursor between
 * screens. The file also enables and restores a custom cursor through a helper process, disposes
 * shared resources, and fills the buy card and the cursor tiles.
 */
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows;
using System;
using System.Windows.Media;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using WinFormsIcon = System.Drawing.Icon;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;

namespace PeldaRo
{
    sealed partial class Studio : IDisposable
    {
        /// <summary>
        /// Starts a second copy of this executable with "--cursor-guard", this process id and a
        /// unique event name, then waits for it to signal the "-ready" event. The manual-reset
        /// cursorStop event stays open so RestoreCursor can set it later. The active cursor is
        /// applied only after the helper answers. Does nothing in profile-check mode.
        /// </summary>
        void EnableCursor()
        {
            if (Program.ProfileCheck) return;
            // The GUID in "N" form gives each call its own event name, so separate instances do
            // not share a stop event.
            string name = "PeldaRoCursor-" + Guid.NewGuid().ToString("N");
            cursorStop = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, name);
            using (var ready = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, name + "-ready")) {
                var startInfo = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,
                    "--cursor-guard " + Process.GetCurrentProcess().Id + " " + name);
                startInfo.UseShellExecute = false; startInfo.CreateNoWindow = true;
                // The process handle is released at once, so only the ready event decides success.
                // If 4000 ms pass without it, InvalidOperationException is thrown before any
                // cursor is applied.
                using (Process process = Process.Start(startInfo)) if (!ready.WaitOne(4000)) throw new System.InvalidOperationException("Не удалось включить восстановление курсора.");
            }
            if (!SetPointerPose(ActiveCursorIndex, -1)) throw new System.InvalidOperationException("Windows не удалось применить курсор.");
        }
        /// <summary>
        /// Stops any pointer clip first. Only if EnableCursor created the stop event does it reload
        /// system cursors with SPI.SETCURSORS and signal and release the event. Nulling cursorStop
        /// makes repeated calls return early.
        /// </summary>
        void RestoreCursor()
        {
            StopPointerClip();
            if (cursorStop == null) return;
            Native.SystemParametersInfo(SPI.SETCURSORS, 0, null, 0);
            cursorStop.Set(); cursorStop.Dispose(); cursorStop = null;
        }
        /// <summary>
        /// Posts the work to the app dispatcher instead of running it inline. The disposed check
        /// inside the lambda covers a Dispose that runs between posting and execution. The
        /// wallpaper page and monitor settings are refreshed only while they are shown.
        /// </summary>
        void DisplaysChanged(object sender, EventArgs e)
        {
            app.Dispatcher.BeginInvoke(new Action(() => { if (!disposed) { Rebuild(); if (wallpapersPage) LoadWallPage(); if (this.Find<System.Windows.Controls.Border>("SettingsPane").IsVisible && settingsSection == "Monitors") ShowMonitorSettings(); } }));
        }
        /// <summary>
        /// Matches overlays to the displays from ActiveEffectDisplays. If the counts match and
        /// every display has an overlay with the same name, bounds and primary flag, it returns
        /// early. Otherwise it resets the plow, saves toys, replaces overlays that no longer match,
        /// rewires neighbours and forces a fresh window scan.
        /// </summary>
        void Rebuild()
        {
            // In profile-check mode, overlays are built only after snow has been activated for
            // that check.
            if (Program.ProfileCheck && !prefs.ProfileCheckSnowActivated) return;
            List<Native.Display> screens = ActiveEffectDisplays(Native.Displays());
            // Work areas are copied for every matching name even when the early return below is
            // taken.
            foreach (Overlay overlay in overlays)
                foreach (Native.Display screen in screens)
                    if (screen.DeviceName == overlay.DisplayName)
                        overlay.WorkArea = screen.Work;
            if (screens.Count == overlays.Count && System.Linq.Enumerable.All(screens, screen =>
                System.Linq.Enumerable.Any(overlays, overlay => overlay.DisplayName == screen.DeviceName && overlay.Area == screen.Bounds && overlay.Primary == screen.Primary)))
                return;
            plow.Reset();
            SaveToys();
            // ToArray copies the list because items are removed inside the loop. A display that
            // keeps its name but gets new bounds is closed here and recreated in the next loop.
            foreach (Overlay old in overlays.ToArray()) {
                if (!System.Linq.Enumerable.Any(screens, screen =>
                    screen.DeviceName == old.DisplayName && old.Area == screen.Bounds && old.Primary == screen.Primary)) {
                    // Clearing these stops later button and frame handlers from using a closed
                    // overlay.
                    if (pressedOn == old) pressedOn = null;
                    if (pointerScreen == old) pointerScreen = null;
                    old.Close();
                    overlays.Remove(old);
                }
            }
            foreach (Native.Display screen in screens) {
                // Skips displays whose overlay survived the removal pass.
                if (System.Linq.Enumerable.Any(overlays, overlay => overlay.DisplayName == screen.DeviceName)) continue;
                // Options and saved toys are applied before the overlay joins the list and is
                // shown.
                Overlay created = new Overlay(screen.Bounds) { WorkArea = screen.Work };
                SetWorldOptions(created);
                RestoreToys(created, screen);
                overlays.Add(created);
                // Converts the ball's local position to virtual-screen coordinates by adding this
                // overlay's origin. For example, origin (1920,0) and ball (-5,300) gives
                // (1915,300), and the ball goes to whichever other overlay contains that pixel.
                // Returns false when none does.
                created.View.World.TransferFlying = ball => {
                    double x = created.Area.X + ball.X, y = created.Area.Y + ball.Y;
                    Overlay target = overlays.Find(other => other != created && other.Area.Contains((int)System.Math.Floor(x), (int)System.Math.Floor(y)));
                    if (target == null) return false;
                    target.View.World.ReceiveBall(ball, x, y, true);
                    return true;
                };
                // Tells whether another overlay's top edge sits exactly on this overlay's bottom
                // edge and covers the given x. For example, if this area ends at y=1080 and
                // another starts at 1080 and spans that x, the answer is true.
                created.View.World.ScreenBelow = x => {
                    int screenX = created.Area.X + (int)System.Math.Floor(x);
                    foreach (Overlay other in overlays)
                        if (other != created && other.Area.Top == created.Area.Bottom && other.Area.Contains(screenX, created.Area.Bottom)) return true;
                    return false;
                };
                created.Show();
                if (measuring) Console.WriteLine("Screen {0} {1}", screen.DeviceName, screen.Bounds);
            }
            // A snapshot array for GiftAt, so hit-testing does not walk the live list.
            giftDisplays = overlays.ToArray();
            // Neighbour lists are rebuilt from scratch so removed overlays drop out.
            foreach (Overlay overlay in overlays) {
                Winter world = overlay.View.World;
                world.Neighbors.Clear();
                foreach (Overlay other in overlays) if (other != overlay) world.Neighbors.Add(other.View.World);
            }
            // A null previous list makes SameWindows report a change, so the next scan pushes
            // edges to every overlay, new ones included.
            nextScan = 0; previousWindows = null;
            QueueWallpaper(null);
        }

        /// <summary>
        /// Compares in order by Id and Box, so the same windows in a different order count as
        /// changed. A null first list always counts as changed. b must not be null.
        /// </summary>
        static bool SameWindows(List<Edge> a, List<Edge> b)
        {
            if (a == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i].Id != b[i].Id || a[i].Box != b[i].Box) return false;
            return true;
        }

        /// <summary>
        /// Timer handler. When measuring, the finally block records elapsed ticks and the call
        /// count even if RefreshNow throws.
        /// </summary>
        void Refresh(object sender, EventArgs e)
        {
            if (!measuring) { RefreshNow(); return; }
            long start = Stopwatch.GetTimestamp();
            try { RefreshNow(); }
            finally { refreshTicks += Stopwatch.GetTimestamp() - start; refreshCount++; }
        }
        /// <summary>
        /// Rebuilds the topology every 3 s and keeps snow layers visible every 0.6 s while snow is
        /// on. Window scans run at most every 15 ms. Each scan sets every overlay's sleep state
        /// (snow off, or covered by a fullscreen window) and pushes edges only when the window list
        /// changed or the overlay just woke. It then starts or stops the frame clock and picks the
        /// timer interval.
        /// </summary>
        void RefreshNow()
        {
            double now = clock.Elapsed.TotalSeconds;
            if (now >= nextTopology) { nextTopology = now + 3; Rebuild(); }
            RefreshGiftDate();
            PollDesktopPip(now);
            // && binds tighter than ||, so GateSnow turns snow on even when prefs, the account
            // gate or the lock would turn it off.
            bool snowOn = prefs.Snow && !accountGate && !SnowLocked || GateSnow;
            if (snowOn && now >= nextLayerCheck) {
                nextLayerCheck = now + 0.6;
                snowLayers.Clear();
                foreach (Overlay overlay in overlays)
                    if (overlay.VisibleLayer != IntPtr.Zero) snowLayers[overlay.VisibleLayer] = overlay.Area;
                if (pipLayer != null) pipLayer.IncludeVisibleLayer(snowLayers);
                Native.KeepSnowVisible(snowLayers);
            }
            // Battery mode needs the preference and the power line offline. Frame then scales
            // density by 0.65.
            battery = prefs.BatterySaver && System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Offline;
            if (now >= nextScan) {
                // With snow off the scan uses an empty list, so worlds get no window edges.
                List<Edge> windows = snowOn ? Native.Windows() : new List<Edge>();
                bool changed = !SameWindows(previousWindows, windows);
                double inputIdle = Comfort.InputIdle();
                foreach (Overlay overlay in overlays) {
                    Comfort comfort = overlay.View.World.Comfort;
                    if (changed) comfort.SetWindows(windows);
                    // Comfort updates on every scan, even when the window list is unchanged.
                    comfort.Update(now, inputIdle);
                    bool coverHere = prefs.HideSnowFullscreen && Comfort.CoveredDisplay(overlay.WorkArea, windows);
                    overlay.SetCovered(coverHere);
                    bool shouldSleep = !snowOn || coverHere;
                    bool waking = overlay.View.Sleeping && !shouldSleep;
                    // When a fullscreen window newly covers an awake overlay, its click effect and
                    // trail are cleared. A ball held there is dropped at the cursor, converted to
                    // overlay coordinates, so the grab does not persist while the overlay sleeps.
                    if (coverHere && !overlay.View.Sleeping) {
                        overlay.View.World.ClickLeft = 0;
                        overlay.View.World.PointerTrail.Clear();
                        if (pressedOn == overlay) {
                            System.Drawing.Point p = System.Windows.Forms.Cursor.Position;
                            overlay.View.World.DropAt(new System.Windows.Point(p.X - overlay.Area.X, p.Y - overlay.Area.Y));
                            pressedOn = null;
                        }
                    }
                    // Presenting right after the change makes the new state visible even if Frame
                    // does not run.
                    if (shouldSleep != overlay.View.Sleeping) { overlay.View.Sleeping = shouldSleep; overlay.View.Present(); }
                    // A waking overlay gets edges even when the windows are unchanged, because
                    // edges were not pushed while it slept.
                    if (!shouldSleep && (changed || waking)) overlay.View.World.SetEdges(windows);
                }
                previousWindows = windows; nextScan = now + 0.015;
                // Keeps frames running for the star cursor trail when snow is off and input came
                // within 0.6 s. watchStar does not depend on o, so when it is true any non-empty
                // overlay list makes wanted true.
                bool watchStar = cursorStop != null && ActiveCursorIndex == PointerTrail.StarIndex && !prefs.Snow && inputIdle < 0.6;
                bool wanted = overlays.Exists(o => !o.View.Sleeping || o.View.World.HasPointerEffect || watchStar);
                // Resetting lastTick on restart keeps the first Frame from seeing the whole idle
                // gap as elapsed time.
                if (wanted != rendering) { rendering = wanted; if (wanted) lastTick = now; frameClock.SetActive(wanted); }
                // 0x01 is the left mouse button, and a negative GetAsyncKeyState means it is down.
                // The interval is 200 ms with nothing rendering, 10 ms while pressed and 80 ms
                // otherwise.
                int idle = !wanted ? 200 : Native.GetAsyncKeyState(0x01) < 0 ? 10 : 80;
                if (timer.Interval.TotalMilliseconds != idle) timer.Interval = System.TimeSpan.FromMilliseconds(idle);
            }
        }
        /// <summary>
        /// Draws a uniform delay between YetiMinSeconds and YetiMaxSeconds. For example, with
        /// bounds 60 and 180 and NextDouble 0.5, the delay is 120.
        /// </summary>
        double NextVisit() { return YetiMinSeconds + visitRandom.NextDouble() * (YetiMaxSeconds - YetiMinSeconds); }
        /// <summary>
        /// Finds the overlay containing the virtual-screen point. When the pointer enters a
        /// different overlay, the previous world, if it is still listed and has toys, may send its
        /// held ball across; if it does, pressedOn is cleared so the release is not dropped on the
        /// old screen. Outside every overlay it returns null and pointerScreen keeps its old value.
        /// </summary>
        Overlay FollowPointer(int x, int y)
        {
            Overlay screen = overlays.Find(overlay => overlay.Area.Contains(x, y));
            if (screen != null && screen != pointerScreen) {
                if (pointerScreen != null && overlays.Contains(pointerScreen) && pointerScreen.View.World.Toys &&
                    pointerScreen.View.World.SendPointerBall(screen.View.World, new System.Windows.Point(x, y)))
                    pressedOn = null;
                pointerScreen = screen;
            }
            return screen;
        }
        /// <summary>
        /// Returns the first gift display containing the point, with the point converted to that
        /// overlay's local coordinates, or null when no display contains it.
        /// </summary>
        VisibleGift GiftAt(int x, int y)
        {
            foreach (Overlay overlay in giftDisplays)
                if (overlay.Area.Contains(x, y)) return overlay.View.HitGift(new System.Windows.Point(x - overlay.Area.X, y - overlay.Area.Y));
            return null;
        }
        /// <summary>
        /// A press on the pip layer is swallowed, but a release there still goes on, so a press
        /// that started elsewhere gets its drop. The overlay pressed is remembered and receives the
        /// release even if the pointer moved.
        /// </summary>
        void ButtonChanged(bool down, int x, int y)
        {
            if (disposed) return;
            if (pipLayer != null && pipLayer.Hit(x, y)) { if (down) return; }
            buttonHeld = down;
            if (down && cursorStop != null) PlayPointerClip();
            Overlay screen = FollowPointer(x, y);
            if (down) pressedOn = screen;
            // under keeps the pressed overlay so the release can still reach it after pressedOn is
            // cleared.
            Overlay under = pressedOn;
            if (!down) pressedOn = null;
            // Contains guards against an overlay closed by Rebuild between press and release.
            if (under == null || !overlays.Contains(under)) return;
            System.Windows.Point point = new System.Windows.Point(x - under.Area.Left, y - under.Area.Top);
            Winter world = under.View.World;
            if (!under.View.Sleeping && world.Toys) {
                if (down) world.GrabAt(point); else world.DropAt(point);
            }
            // The click effect needs the custom cursor and shows on awake overlays, or on any
            // overlay when snow is off. ClickLeft is 0.34 s and counts down in Frame. Rendering
            // starts at once if it was stopped, with lastTick reset as in RefreshNow.
            if (down && cursorStop != null && (!under.View.Sleeping || !prefs.Snow)) {
                world.ClickPoint = point;
                world.ClickStyle = ActiveCursorIndex;
                world.ClickLeft = 0.34;
                if (!rendering) { lastTick = clock.Elapsed.TotalSeconds; rendering = true; frameClock.SetActive(true); }
            }
        }
        /// <summary>
        /// Clamps the step to 1–100 ms, so a 0.25 s stall advances only 0.1. Order matters:
        /// pointer, density, plow, visits, stepping, FinishTransfers after every world has stepped,
        /// then present.
        /// </summary>
        void Frame()
        {
            double now = clock.Elapsed.TotalSeconds;
            double elapsed = now - lastTick;
            double dt = System.Math.Max(0.001, System.Math.Min(0.1, elapsed));
            lastTick = now;
            if (measuring && !firstFrameReported) {
                firstFrameReported = true; Process current = Process.GetCurrentProcess();
                Report("first frame " + (System.DateTime.Now - current.StartTime).TotalMilliseconds.ToString("F0") +
                    " ms after process start; private memory " + (current.PrivateMemorySize64 / 1048576.0).ToString("F0") +
                    " MB, managed heap " + (GC.GetTotalMemory(false) / 1048576.0).ToString("F0") + " MB");
            }
            // While the left button is held, RefreshNow also runs each frame, keeping edges
            // current during drags; its own 15 ms gate still limits scans.
            if (Native.GetAsyncKeyState(0x01) < 0) RefreshNow();
            System.Drawing.Point pointer;
            // If the cursor position cannot be read, the frame is skipped after lastTick has
            // already moved on.
            if (!Native.GetCursorPos(out pointer)) return;
            FollowPointer(pointer.X, pointer.Y);
            bool shift = Native.GetAsyncKeyState(0x10) < 0;
            // Shift counts as pressed. With the button hook active, the state from ButtonChanged
            // is used; otherwise the left button is polled.
            bool pressed = shift || (buttons.Active ? buttonHeld : Native.GetAsyncKeyState(0x01) < 0);
            bool trial = TrialActive;
            // The base level comes from densityLevels[0] under the account gate, [1] in trial,
            // else prefs, times 0.65 on battery. Variable mode adds two slow sines with periods of
            // about 66 s and 20 s, so the factor ranges from 0.45 to 1.55.
            double density = (accountGate ? densityLevels[0] : trial ? densityLevels[1] : prefs.Density) *
                (battery ? 0.65 : 1) *
                (prefs.Variable && !trial ? 1 + 0.42 * System.Math.Sin(now * 0.095) + 0.13 * System.Math.Sin(now * 0.31) : 1);
            awakeWorlds.Clear();
            foreach (Overlay o in overlays) if (!o.View.Sleeping) awakeWorlds.Add(o.View.World);

            // In trial, with any world awake, a plow is requested every 120 s on the awake primary
            // overlay, or else on the first awake world, unless that world is already plowing. The
            // countdown resets whenever the trial is off or all worlds sleep.
            if (trial && awakeWorlds.Count > 0) {
                trialPlowIn -= dt;
                if (trialPlowIn <= 0) {
                    trialPlowIn = 120;
                    Overlay screen = overlays.Find(o => o.Primary && !o.View.Sleeping);
                    Winter world = screen != null ? screen.View.World : awakeWorlds[0];
                    if (!world.Plowing) plow.Request(world);
                }
            } else {
                trialPlowIn = 120;
            }
            plow.Advance(dt, awakeWorlds);
            // Visits run only in full snow mode outside the trial. A random target-ready ball from
            // any awake world hosts the visit; with none, a random awake world starts one with no
            // figure. The countdown still runs when no world is awake.
            if (prefs.Snow && !accountGate && !SnowLocked && !trial) {
                untilVisit -= dt;
                if (untilVisit <= 0) {
                    var visitors = System.Linq.Enumerable.ToList(System.Linq.Enumerable.SelectMany(awakeWorlds, w =>
                        System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(w.Balls, b => w.TargetReady(b)), b => new { World = w, Figure = b })));
                    if (visitors.Count > 0) {
                        var host = visitors[visitRandom.Next(visitors.Count)];
                        host.World.StartVisit(host.Figure);
                    } else if (awakeWorlds.Count > 0) awakeWorlds[visitRandom.Next(awakeWorlds.Count)].StartVisit(null);
                    untilVisit = NextVisit();
                }
            }
            StepCornerSnowman(dt);
            StepYetiPrank(dt);

            frameOverlays.Clear();
            long stepStart = measuring ? Stopwatch.GetTimestamp() : 0;
            // Overlays step when awake, when they have a pointer effect, or when the star trail
            // runs with snow off. Sleeping ones only advance their trail and click timer, and only
            // the overlay under the pointer draws the star trace.
            bool trace = cursorStop != null && ActiveCursorIndex == PointerTrail.StarIndex;
            foreach (Overlay overlay in overlays)
                if (!overlay.View.Sleeping || overlay.View.World.HasPointerEffect || trace && !prefs.Snow) {
                    frameOverlays.Add(overlay);
                    Winter world = overlay.View.World;
                    world.ClickLeft = System.Math.Max(0, world.ClickLeft - dt);
                    System.Windows.Point local = new System.Windows.Point(pointer.X - overlay.Area.Left, pointer.Y - overlay.Area.Top);
                    world.PointerTrail.Advance(dt, local, trace && overlay.Area.Contains(pointer.X, pointer.Y), world.DisplayScale);
                    // The last argument is true when Shift is held or the button hook is inactive.
                    if (!overlay.View.Sleeping) world.Step(dt, local, pressed, density, shift || !buttons.Active);
                }
            foreach (Overlay overlay in overlays) overlay.View.World.FinishTransfers();
            long presentStart = measuring ? Stopwatch.GetTimestamp() : 0;
            // Only overlays collected above are presented. Measurement follows the awake primary
            // overlay alone: frame gaps, present count from the Presented delta, and peak
            // primitives. After 5 s it reports and resets every counter, including SnowView's
            // static ticks.
            foreach (Overlay overlay in frameOverlays) {
                Gpu gpu = overlay.View.Backend;
                long before = gpu.Presented;
                overlay.View.Present();
                if (measuring && overlay.Primary && !overlay.View.Sleeping) {
                    if (measuredFrames == 0) measureStart = now; else intervals.Add(elapsed * 1000);
                    measuredFrames++;
                    measuredPresents += gpu.Presented - before;
                    measuredPrimitives = System.Math.Max(measuredPrimitives, overlay.View.PrimitiveCount);
                    if (now - measureStart >= 5) {
                        intervals.Sort();
                        double millisecondsPerTick = 1000.0 / Stopwatch.Frequency;
                        double meanBuild = SnowView.BuildTicks * millisecondsPerTick / System.Math.Max(1, measuredFrames);
                        double meanSubmit = SnowView.SubmitTicks * millisecondsPerTick / System.Math.Max(1, measuredFrames);
                        Report(gpu.Status + " " + overlay.Area.Width + "x" + overlay.Area.Height + " " + (measuredPresents / (now - measureStart)).ToString("F1") +
                            " presents/s; p95 " + intervals[(int)(intervals.Count * 0.95)].ToString("F1") + " ms; physics " +
                            (stepTicks * millisecondsPerTick / System.Math.Max(1, measuredFrames)).ToString("F2") + " ms/frame, present " +
                            (presentTicks * millisecondsPerTick / System.Math.Max(1, measuredFrames)).ToString("F2") + " ms/frame (build " +
                            meanBuild.ToString("F2") + ", native " + meanSubmit.ToString("F2") + "), worst frame " +
                            (worstFrameTicks * millisecondsPerTick).ToString("F1") + " ms; scan " +
                            (refreshCount == 0 ? 0 : refreshTicks * millisecondsPerTick / refreshCount).ToString("F2") + " ms x" + refreshCount +
                            "; flakes " + overlay.View.World.Flakes.Count + ", banks " + overlay.View.World.Banks.Count +
                            ", balls " + overlay.View.World.Balls.Count + ", primitives " + measuredPrimitives + ", overlays " + frameOverlays.Count +
                            "; ui tid " + Native.CurrentThreadId() + ", clock tid " + frameClock.NativeThreadId +
                            "; private " + (Process.GetCurrentProcess().PrivateMemorySize64 / 1048576.0).ToString("F0") +
                            " MB, managed " + (GC.GetTotalMemory(false) / 1048576.0).ToString("F0") + " MB; frames over 5 ms: " + slowFrames);
                        intervals.Clear(); measuredFrames = 0; measuredPresents = 0;
                        stepTicks = presentTicks = refreshTicks = worstFrameTicks = 0;
                        refreshCount = 0; measuredPrimitives = 0; slowFrames = 0;
                        SnowView.BuildTicks = SnowView.SubmitTicks = 0;
                    }
                }
            }
            // Step time runs from stepStart to presentStart (stepping and transfers), present time
            // covers the present loop, and frames over 5 ms are counted.
            if (measuring) {
                long after = Stopwatch.GetTimestamp();
                stepTicks += presentStart - stepStart; presentTicks += after - presentStart;
                worstFrameTicks = System.Math.Max(worstFrameTicks, after - stepStart);
                if ((after - stepStart) * 1000.0 / Stopwatch.Frequency > 5) slowFrames++;
            }
        }
        /// <summary>
        /// The disposed flag makes repeat calls return early, and ReportTrialQuit runs before it is
        /// set. Timers and the clock stop before display events are unhooked. Toys and prefs are
        /// saved only when readyToSave. The cursor is restored, then the tray icon is hidden before
        /// it and its menu are disposed.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            ReportTrialQuit();
            disposed = true;
            ClearCodeCooldown();
            CancelMeasurement();
            ClosePipPlayer();
            DisposeDesktopPip();
            if (pipRefresh != null) pipRefresh.Stop();
            if (marketClient != null) marketClient.Dispose();
            buttons.Dispose(); timer.Stop(); frameClock.Dispose();
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= DisplaysChanged;
            saveTimer.Stop();
            if (readyToSave) {
                SaveToys();
                prefs.Save(data);
            }
            showListener.Unregister(null);
            RestoreCursor(); tray.Visible = false; tray.ContextMenuStrip.Dispose(); tray.Dispose();
        }
        /// <summary>
        /// A frozen brush cannot be changed and may be shared across threads.
        /// </summary>
        static System.Windows.Media.Brush Frozen(System.Windows.Media.Color c) { var b = new System.Windows.Media.SolidColorBrush(c); b.Freeze(); return b; }
        /// <summary>
        /// True only with pip config and account present, the account unlicensed, and its profile
        /// equal to the selected market account.
        /// </summary>
        bool ShowBuyApp() { return pipConfig != null && pipAccount != null && pipAccount.Unlicensed && pipAccount.Profile == prefs.MarketAccount; }
        /// <summary>
        /// Hides the card and clears any pending message when it should not show. Otherwise it
        /// starts loading plans if none are loaded, none are loading and the retry time has passed,
        /// then fills at once with whatever is available.
        /// </summary>
        void RenderBuyApp()
        {
            System.Windows.Controls.Border card = this.Find<System.Windows.Controls.Border>("BuyAppCard"); bool show = ShowBuyApp();
            card.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (!show) { buyAppMessage = null; return; }
            if (storePlans == null && !storeLoading && DateTime.UtcNow >= storeRetryAt) LoadStorePlans();
            FillBuyApp(storePlans, pipAccount.SandboxCheckout);
        }
        /// <summary>
        /// Rebuilds the plan buttons. The status keeps an existing message; otherwise it reads
        /// unavailable when there are no offers, no sandbox, or nothing buyable, and loading or
        /// unavailable when offers are null. An open checkout overrides everything.
        /// </summary>
        void FillBuyApp(StorePlan[] offers, bool sandbox)
        {
            bool used = pipAccount != null && pipAccount.TrialState == "used";
            this.Find<System.Windows.Controls.TextBlock>("BuyAppTitle").Text = T(used ? "TrialOverTitle" : "BuyAppTitle");
            this.Find<System.Windows.Controls.TextBlock>("BuyAppText").Text = T(used ? "TrialOverText" : "BuyAppText");
            System.Windows.Controls.WrapPanel plans = this.Find<System.Windows.Controls.WrapPanel>("BuyAppPlans"); plans.Children.Clear();
            string message = buyAppMessage;
            if (offers != null) {
                // chosen is a per-plan copy so each click lambda captures its own plan.
                foreach (StorePlan storePlan in offers) { StorePlan chosen = storePlan;
                    // A plan is buyable only if it is purchasable, priced, in sandbox checkout,
                    // and no checkout is running.
                    bool buyReady = chosen.purchasable && chosen.price != null && sandbox && !planCheckout;
                    var labelBox = new System.Windows.Controls.StackPanel();
                    labelBox.Children.Add(new System.Windows.Controls.TextBlock { Text = T(chosen.deviceLimit > 1 ? "BuyAppDevices3" : "BuyAppDevices1"), FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White });
                    // amountMinor is in minor units, so 1999 with currency X becomes "19.99 X · ".
                    string priceText = chosen.price == null ? "" : ((decimal)chosen.price.amountMinor / 100m).ToString("0.00") + " " + chosen.price.currency + " · ";
                    labelBox.Children.Add(new System.Windows.Controls.TextBlock { Text = priceText + T("MarketBuy"), FontSize = 13, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 235, 255)), Margin = new System.Windows.Thickness(0, 2, 0, 0) });
                    var planButton = new System.Windows.Controls.Button {
                        Content = labelBox, MinWidth = 190, Padding = new System.Windows.Thickness(16, 9, 16, 9),
                        Margin = new System.Windows.Thickness(0, 0, 10, 8), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                        Background = buyReady ? buyAccent : buyAccentMuted, IsEnabled = buyReady
                    };
                    System.Windows.Automation.AutomationProperties.SetAutomationId(planButton, "BuyApp-" + chosen.offerId);
                    // TrimEnd removes the trailing " · ", so the accessible name ends in "19.99
                    // X".
                    System.Windows.Automation.AutomationProperties.SetName(planButton, T("MarketBuy") + " · " + T(chosen.deviceLimit > 1 ? "BuyAppDevices3" : "BuyAppDevices1") + (priceText == "" ? "" : " · " + priceText.TrimEnd(' ', '·')));
                    planButton.Click += (object sender, RoutedEventArgs e) => { BuyPlan(chosen); };
                    plans.Children.Add(planButton); }
                if (message == null && (offers.Length == 0 || !sandbox || Array.TrueForAll(offers, p => !p.purchasable || p.price == null))) message = "BuyAppUnavailable";
            } else if (message == null) message = storeLoading ? "BuyAppLoading" : "BuyAppUnavailable";
            if (planCheckout) message = "BuyAppOpening";
            System.Windows.Controls.TextBlock status = this.Find<System.Windows.Controls.TextBlock>("BuyAppStatus");
            status.Text = message == null ? "" : T(message);
            status.Visibility = message == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            status.Foreground = message == "BuyAppError" || message == "BuyAppPending" ? System.Windows.Media.Brushes.PeachPuff : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 218, 234));
            // The polite live setting lets screen readers announce status changes.
            System.Windows.Automation.AutomationProperties.SetLiveSetting(status, System.Windows.Automation.AutomationLiveSetting.Polite);
        }
        /// <summary>
        /// The trial cursor forces index 1.
        /// </summary>
        int ActiveCursorIndex { get { return trialCursor ? 1 : prefs.CursorIndex; } }
        /// <summary>
        /// Owned only when the index is in range, the inventory belongs to the current market
        /// account, and it lists that index's SKU.
        /// </summary>
        bool CursorOwned(int index) { return index >= 0 && index < pointerSkus.Length && inventory != null && inventoryOwner == prefs.MarketAccount && Array.IndexOf(inventory.collection.items, pointerSkus[index]) >= 0; }
        /// <summary>
        /// Index 1 also becomes choosable after five trial gifts are opened.
        /// </summary>
        bool CanChooseCursor(int index) { return CursorOwned(index) || (index == 1 && giftTrial.Opened >= 5); }
        /// <summary>
        /// Marks the first DailyGiftsOpened gift marks. Each tile's label is empty when owned, a
        /// try hint when choosable but not owned, the fifth-gift hint for tile 1, and locked
        /// otherwise. Empty labels collapse, locked tiles dim to 0.68, and the help text mirrors
        /// the label.
        /// </summary>
        void RefreshCursorChoices()
        {
            cursorProgress.Text = string.Format(T("GiftProgress"), prefs.DailyGiftsOpened);
            cursorReward.Text = T(prefs.CursorAvailable(1) ? (prefs.CurrentProfile() == null ? "BindCursor" : "ProfileReward") : "FifthGift");
            trialProgress.Text = string.Format(T("TrialProgress"), giftTrial.Opened); trialProgress.Visibility = giftTrial.Started ? Visibility.Visible : Visibility.Collapsed;
            for (int i = 0; i < giftMarks.Length; i++) {
                giftMarks[i].Background = i < prefs.DailyGiftsOpened ? System.Windows.Media.Brushes.PaleTurquoise : selectedNav;
            }
            for (int i = 0; i < cursorTiles.Length; i++) {
                bool chooseable = CanChooseCursor(i); var button = cursorTiles[i]; button.IsEnabled = chooseable;
                cursorLocks[i].Text = chooseable ? (CursorOwned(i) ? "" : T("TryCursor")) : (i == 1 ? T("FifthGiftShort") : T("CursorLocked"));
                cursorLocks[i].Visibility = cursorLocks[i].Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                button.Opacity = chooseable ? 1 : .68; System.Windows.Automation.AutomationProperties.SetHelpText(button, cursorLocks[i].Text);
            }
        }
    }
}
