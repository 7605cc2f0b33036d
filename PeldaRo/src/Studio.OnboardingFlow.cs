/*
 * Runs the onboarding guide overlay on the Studio panel: it animates slide changes, tints a sky
 * gradient, adds language and skip controls to the title bar, restyles the window chrome while the
 * guide is up, and tears it all down at the end. The field onboardLayer is the shared sign that
 * the guide is live. FinishOnboarding clears it at once, so fades still running, and any later
 * GoSlide or RetranslateOnboarding call, stop touching slides. The rest of the file holds a
 * one-time activation notice, a WM_MOVING hook that keeps the window on its monitor's work area,
 * an hour-long crypto purchase watch, a paste filter for email fields, and account-ownership
 * properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using SWF = System.Windows.Forms;

namespace PeldaRo
{
    internal sealed partial class Studio : IDisposable
    {
        // --- onboarding (guide slides) ---

    private void GoSlide(int index)
    {
        // Dropped rather than queued: any call with no overlay, a call made during the 170 ms fade
        // of a previous change, an index outside 0..OnboardSlides-1, or the slide already shown.
        if (onboardLayer == null || onboardMoving || index < 0 || index >= OnboardSlides || index == onboardIndex) return;
        // Moving forward gives +1 and backward gives -1; for example, going from slide 2 to 4
        // gives +1, so the old slide drifts to X = -60 while it fades.
        int direction = index > onboardIndex ? 1 : -1;
        // The index is stored before the fade starts so the Completed handler renders this target.
        onboardIndex = index;
        // The last child of the stage is taken as the slide now on screen.
        FrameworkElement old = onboardStage.Children.Count > 0 ? (FrameworkElement)onboardStage.Children[onboardStage.Children.Count - 1] : null;
        if (old != null)
        {
            onboardMoving = true;
            TranslateTransform hold = old.RenderTransform as TranslateTransform;
            // The slide's existing TranslateTransform is reused, or a new one is installed so its
            // X can be animated.
            if (hold == null) { hold = new TranslateTransform(); old.RenderTransform = hold; }
            var e = new CubicEase { EasingMode = EasingMode.EaseIn };
            DoubleAnimation fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(170)) { EasingFunction = e };
            // The fade releases the onboardMoving guard and renders the new slide only if the
            // overlay still exists, because FinishOnboarding may have cleared it during the fade.
            fade.Completed += delegate
            {
                onboardStage.Children.Remove(old);
                onboardMoving = false;
                if (onboardLayer != null) RenderSlide(onboardIndex, direction);
            };
            // The slide moves and fades over the same 170 ms with the same ease-in, so both end
            // together before the next slide appears.
            hold.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-direction * 60, TimeSpan.FromMilliseconds(170)) { EasingFunction = e });
            old.BeginAnimation(UIElement.OpacityProperty, fade);
        }
        else RenderSlide(index, direction);
    }

    /// <summary>
    /// Blends linearly from colour a to colour b by index/6, so index 0 gives a and index 6 gives
    /// b; for index 3 with top set, the red channel is 255 + (189-255)*0.5 = 222 and blue rounds
    /// 246.5 to the even 246.
    /// </summary>
    private static Color SkyAt(int index, bool top)
    {
        double t = index / 6d;
        Color a = top ? Color.FromRgb(255, 255, 255) : Color.FromRgb(238, 244, 251);
        Color b = top ? Color.FromRgb(189, 211, 238) : Color.FromRgb(163, 192, 229);
        return Color.FromRgb((byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t), (byte)Math.Round(a.B + (b.B - a.B) * t));
    }

    // Frozen once and shared.
    private static Brush FrozenPlate()
    {
        // An angle of 0 runs the gradient from left to right; once frozen, the brush can no longer
        // be changed, so a different plate needs a new brush.
        var b = new LinearGradientBrush(Color.FromRgb(255, 255, 255), Color.FromRgb(238, 244, 250), 0);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Animates the two stops of onbSky, index 0 for the top and index 1 for the bottom, with the
    /// same duration and ease; onbSky needs at least two stops, and a new call replaces any
    /// animation still running on them.
    /// </summary>
    private void SkyTo(Color top, Color bottom, int ms)
    {
        if (onbSky == null) return;
        var e = new CubicEase { EasingMode = EasingMode.EaseInOut };
        onbSky.GradientStops[0].BeginAnimation(GradientStop.ColorProperty, new ColorAnimation(top, TimeSpan.FromMilliseconds(ms)) { EasingFunction = e });
        onbSky.GradientStops[1].BeginAnimation(GradientStop.ColorProperty, new ColorAnimation(bottom, TimeSpan.FromMilliseconds(ms)) { EasingFunction = e });
    }

    private void OnbBarTools(bool on)
    {
        // The panel is cleared on every call, so false only removes the tools, and true rebuilds
        // them without duplicating earlier ones.
        StackPanel bar = Find<StackPanel>("TitleExtras");
        bar.Children.Clear();
        if (!on) return;
        Path globe = new Path { Data = Geometry.Parse("M0.75,8 A7.25,7.25 0 1 1 15.25,8 A7.25,7.25 0 1 1 0.75,8 Z M0.75,8 H15.25 M8,0.75 C4.8,4.5 4.8,11.5 8,15.25 M8,0.75 C11.2,4.5 11.2,11.5 8,15.25"), Stroke = onbInk, StrokeThickness = 1.2, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        // The badge TextBlock is kept in a field so RetranslateOnboarding can change its text
        // without rebuilding the bar.
        onbLangCode = new TextBlock { Text = LangBadge(), FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = onbInk, Margin = new Thickness(8, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        Path chevron = new Path { Data = Geometry.Parse("M0,0 L4,4 L8,0"), Stroke = onbInk, StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, VerticalAlignment = VerticalAlignment.Center };
        StackPanel face = new StackPanel { Orientation = Orientation.Horizontal };
        face.Children.Add(globe);
        face.Children.Add(onbLangCode);
        face.Children.Add(chevron);
        Button lang = new Button { Content = face, Padding = new Thickness(10, 5, 10, 5), Cursor = Cursors.Hand, Background = Brushes.Transparent, Focusable = false, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, Template = HoverTemplate(10, onbGhostHover, onbGhostPressed) };
        // The button itself is passed as the anchor so the language popup opens under it.
        lang.Click += (s, e) => ShowOnbLanguages(lang);
        bar.Children.Add(lang);
        onboardSkip = new Button { Content = T("OnbSkip"), FontSize = 14, FontWeight = FontWeights.Medium, Padding = new Thickness(16, 6, 16, 7), Cursor = Cursors.Hand, Foreground = onbInk, Focusable = false, Background = onbPillFill, BorderBrush = onbPillLine, BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center, Template = PillTemplate() };
        // The funnel event is reported before FinishOnboarding tears the overlay down.
        onboardSkip.Click += (s, e) => { ReportFunnelOnce("intro_skip"); FinishOnboarding(); };
        bar.Children.Add(onboardSkip);
        bar.Children.Add(new Border { Width = 1, Height = 28, Background = onbPillLine, Opacity = 0.45, Margin = new Thickness(18, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
    }

    private string LangBadge()
    {
        // Returns the saved language upper-cased, such as "de" becoming "DE"; a null or empty
        // setting gives "EN".
        return !string.IsNullOrEmpty(prefs.Language) ? prefs.Language.ToUpperInvariant() : "EN";
    }

    /// <summary>
    /// The Border named "shell" takes its background, border, thickness and padding from the Button
    /// through TemplatedParent bindings, so values set on the Button show through. The triggers
    /// target "shell" by name: hover paints white and press paints onbGhostPressed. The press
    /// trigger is added last, so it wins while both apply.
    /// </summary>
    private static ControlTemplate PillTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        var shell = new FrameworkElementFactory(typeof(Border), "shell");
        shell.SetValue(Border.CornerRadiusProperty, new CornerRadius(15));
        shell.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        shell.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        shell.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        shell.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var face = new FrameworkElementFactory(typeof(ContentPresenter));
        face.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        face.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        shell.AppendChild(face);
        t.VisualTree = shell;
        var over = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        over.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.White, "shell"));
        t.Triggers.Add(over);
        var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(Border.BackgroundProperty, onbGhostPressed, "shell"));
        t.Triggers.Add(pressed);
        return t;
    }

    private void ShowOnbLanguages(Button anchor)
    {
        ComboBox combo = Find<ComboBox>("Lang");
        // 358 is two 172-wide buttons plus the grid's 6 px margin on each side (344 + 12 = 356)
        // plus the card's 1 px border on each side.
        double w = 358;
        // The offset lines the visible card's right edge up with the anchor's right edge, allowing
        // for the card's 12 px outer margin; with a 90 px anchor it is 90 - 358 - 12 = -280.
        // StaysOpen false closes the popup on any click outside it.
        System.Windows.Controls.Primitives.Popup popup = new System.Windows.Controls.Primitives.Popup { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, VerticalOffset = -4, HorizontalOffset = anchor.ActualWidth - w - 12, PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade };
        System.Windows.Controls.Primitives.UniformGrid grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(6) };
        // Each cell keeps the combo's own index i, even when items without a ComboBoxItem string
        // label are skipped, so a click maps back to the right combo entry.
        for (int i = 0; i < combo.Items.Count; i++)
        {
            ComboBoxItem item = combo.Items[i] as ComboBoxItem;
            string label = item != null ? item.Content as string : null;
            if (label == null) continue;
            int index = i;
            bool chosen = combo.SelectedIndex == i;
            DockPanel cell = new DockPanel { Width = 148, LastChildFill = true };
            // The flag comes from the language code that ComboToLang maps this combo position to.
            Border chip = new Border { Width = 22, Height = 15, CornerRadius = new CornerRadius(3), ClipToBounds = true, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, BorderBrush = onbFlagEdge, BorderThickness = new Thickness(0.8), Child = Flag(LangCodes[ComboToLang(i)]) };
            DockPanel.SetDock(chip, Dock.Left);
            cell.Children.Add(chip);
            if (chosen)
            {
                Path tick = new Path { Data = Geometry.Parse("M0,4 L3.5,7.5 L10,0.5"), Stroke = payBlue, StrokeThickness = 1.8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, VerticalAlignment = VerticalAlignment.Center };
                // The tick is docked right before the label is added, because LastChildFill hands
                // the leftover width to the last child, which must be the text.
                DockPanel.SetDock(tick, Dock.Right);
                cell.Children.Add(tick);
            }
            cell.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            Button b = new Button { Content = cell, Width = 172, Height = 36, Padding = new Thickness(12, 0, 12, 0), FontSize = 13.5, FontWeight = chosen ? FontWeights.SemiBold : FontWeights.Normal, Foreground = chosen ? payBlue : onbInk, Background = chosen ? onbChosen : Brushes.Transparent, Cursor = Cursors.Hand, Focusable = false, Template = HoverTemplate(9, onbGhostHover, onbGhostPressed) };
            // The popup closes on every click, but the selection changes and the text is
            // re-translated only when a different language was picked.
            b.Click += (s, e) =>
            {
                popup.IsOpen = false;
                if (combo.SelectedIndex != index)
                {
                    combo.SelectedIndex = index;
                    RetranslateOnboarding();
                }
            };
            grid.Children.Add(b);
        }
        popup.Child = new Border { Width = w, Background = Brushes.White, CornerRadius = new CornerRadius(14), BorderBrush = onbLine, BorderThickness = new Thickness(1), Child = grid, Margin = new Thickness(12), Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 6, Direction = 270, Opacity = 0.16, Color = Color.FromRgb(20, 40, 70) } };
        // The popup and its cells are rebuilt on each opening, so the tick always follows the
        // current selection.
        popup.IsOpen = true;
    }

    private void RetranslateOnboarding()
    {
        // After FinishOnboarding has cleared the overlay, re-translating does nothing.
        if (onboardLayer == null) return;
        if (onbLangCode != null) onbLangCode.Text = LangBadge();
        if (onboardSkip != null) onboardSkip.Content = T("OnbSkip");
        onboardBack.Content = T("OnbBack");
        // The current slide is removed at once with no fade, and the same index is rendered with
        // direction 0 instead of ±1, so only the language of the page changes.
        if (onboardStage.Children.Count > 0) onboardStage.Children.RemoveAt(onboardStage.Children.Count - 1);
        RenderSlide(onboardIndex, 0);
        RenderAccountGate();
    }

    private void LightChrome(bool on)
    {
        // Repeated calls with the same value return early, so the saved originals are never
        // overwritten by the light styling.
        if (lightChrome == on) return;
        lightChrome = on;
        DockPanel split = Panel.Content as DockPanel;
        TextBlock brand = Find<TextBlock>("Brand");
        Image mark = Find<Image>("BrandEmblem");
        Border bar = Find<Border>("TitleBar");
        FrameworkElement titleRow = bar.Child as FrameworkElement;
        System.Windows.Shell.WindowChrome chrome = System.Windows.Shell.WindowChrome.GetWindowChrome(Panel);
        // The original brand colour and bar brushes are captured only on the first call, while
        // they still hold the normal look, so the off branch can put them back.
        if (brandInk == null) { brandInk = brand.Foreground; barFill = bar.Background; barLine = bar.BorderBrush; }
        if (on)
        {
            // The root DockPanel shows onbSky, so SkyTo's animation shows behind the whole window.
            if (split != null) split.Background = onbSky;
            brand.Foreground = onbInk;
            brand.FontSize = 21;
            brand.FontWeight = FontWeights.Bold;
            mark.Width = mark.Height = 30;
            mark.Margin = new Thickness(0, 0, 11, 0);
            bar.Height = OnbBarHeight;
            bar.Background = onbPlate;
            bar.BorderBrush = onbPlateLine;
            bar.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Direction = 270, Opacity = 0.07, Color = Color.FromRgb(20, 40, 70) };
            if (titleRow != null) titleRow.Margin = new Thickness(26, 0, 16, 0);
            // The draggable caption area grows to 50 to fit the taller onboarding title bar.
            if (chrome != null) chrome.CaptionHeight = 50;
            foreach (string n in new[] { "Minimize", "ClosePanel" }) Find<Button>(n).Foreground = onbInk;
        }
        else
        {
            // ClearValue falls back to the panel's style or default background rather than a
            // stored brush.
            if (split != null) split.ClearValue(System.Windows.Controls.Panel.BackgroundProperty);
            brand.Foreground = brandInk;
            brand.ClearValue(TextBlock.FontWeightProperty);
            brand.FontSize = 16;
            brand.FontWeight = FontWeights.SemiBold;
            mark.Width = mark.Height = 24;
            mark.Margin = new Thickness(0, 0, 8, 0);
            // The normal bar height 40 and caption height 34 are fixed values here, not saved
            // ones, so they must match the normal layout.
            bar.Height = 40;
            bar.Background = barFill;
            bar.BorderBrush = barLine;
            bar.Effect = null;
            if (titleRow != null) titleRow.Margin = new Thickness(16, 0, 8, 0);
            if (chrome != null) chrome.CaptionHeight = 34;
            foreach (string n in new[] { "Minimize", "ClosePanel" }) Find<Button>(n).ClearValue(Control.ForegroundProperty);
        }
    }

    private void FinishOnboarding()
    {
        // onboardDone and the saved seen flag are set before the overlay check, so calling this
        // with no overlay still records that onboarding was seen.
        onboardDone = true;
        MarkOnboardingSeen();
        if (onboardLayer == null) return;
        Grid gone = onboardLayer;
        // Clearing the field at once stops GoSlide, RetranslateOnboarding and pending slide fades,
        // and makes a second call return early at the check above.
        onboardLayer = null;
        Panel.PreviewKeyDown -= OnboardKeys;
        // The sky darkens over the same 260 ms as the overlay fade.
        SkyTo(Color.FromRgb(38, 62, 86), Color.FromRgb(28, 47, 69), 260);
        DoubleAnimation fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(260));
        // The layer is removed, the title-bar tools are cleared and the chrome is restored only
        // after the fade, so the bar does not change while the overlay is still visible.
        fade.Completed += delegate
        {
            panelLayers.Children.Remove(gone);
            OnbBarTools(false);
            LightChrome(false);
        };
        gone.BeginAnimation(UIElement.OpacityProperty, fade);
        TextBox email = Find<TextBox>("GateEmail");
        // Focus is queued at Input priority so it runs after the pending work, and only if the
        // email box is visible by then.
        Panel.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate { if (email.IsVisible) email.Focus(); }));
    }

    private void MarkOnboardingSeen()
    {
        // Only the first change is written, and it is saved only when data is a non-empty string.
        if (prefs == null || prefs.OnboardingSeen) return;
        prefs.OnboardingSeen = true;
        if (!string.IsNullOrEmpty(data)) prefs.Save(data);
    }

    private void MaybeStartPendingTrial(bool canTry)
    {
        // If the account already reports a running trial, the pending request is consumed and the
        // "Snow" box is turned on instead of starting a second trial.
        if (pendingTrialStart && pipAccount != null && pipAccount.TrialRunning)
        {
            pendingTrialStart = false;
            CheckBox cb = Find<CheckBox>("Snow");
            if (cb.IsChecked != true) cb.IsChecked = true;
            return;
        }
        if (!pendingTrialStart || !canTry || trialStarting) return;
        // The flag is cleared before StartTrialClick is queued, so repeated calls before it runs
        // queue it only once.
        pendingTrialStart = false;
        Panel.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(StartTrialClick));
    }

    /// <summary>
    /// Shows the notice once, only after an unlicensed state was seen while signed in and a later
    /// check finds the account licensed.
    /// </summary>
    private void CheckActivated()
    {
        if (pipAccount == null || !pipAccount.SignedIn) return;
        if (pipAccount.Unlicensed) { sawUnlicensed = true; return; }
        if (!sawUnlicensed || activatedShown) return;
        activatedShown = true;
        ShowActivated();
    }

    private void ShowActivated()
    {
        if (disposed) return;
        BringPanelForward();
        // The 40 px top margin leaves the 40 px title bar uncovered; the layer starts transparent
        // and fades in over 220 ms.
        Grid layer = new Grid { Background = new SolidColorBrush(Color.FromArgb(170, 12, 26, 44)), Margin = new Thickness(0, 40, 0, 0), Opacity = 0 };
        StackPanel plate = new StackPanel { Margin = new Thickness(36, 30, 36, 30) };
        plate.Children.Add(OnbImage(PipPortrait(), 140, 140));
        plate.Children.Add(new TextBlock { Text = T("OnbActivated"), FontSize = 24, FontWeight = FontWeights.Bold, Foreground = onbInk, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 20) });
        Button ok = OnbButton(T("OnbActivatedOk"), true);
        ok.HorizontalAlignment = HorizontalAlignment.Center;
        plate.Children.Add(ok);
        Border card = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(24), Child = plate, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 12, Direction = 270, Opacity = 0.45, Color = Color.FromRgb(5, 15, 35) } };
        layer.Children.Add(card);
        Action close = null;
        close = delegate
        {
            // Once the layer has been removed, a later OK click or timer tick does nothing.
            if (layer.Parent == null) return;
            DoubleAnimation fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
            fade.Completed += (s, e2) => panelLayers.Children.Remove(layer);
            layer.BeginAnimation(UIElement.OpacityProperty, fade);
        };
        ok.Click += (s, e) => close();
        // The notice closes by itself after 8 s; the timer stops on its first tick, and an earlier
        // OK click does not stop it, so that tick reaches the Parent guard.
        DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        timer.Tick += (s, e) => { timer.Stop(); close(); };
        timer.Start();
        PanelLayers().Children.Add(layer);
        layer.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
    }

    private static void KeepPanelOnScreen(Window window)
    {
        // The hook is added at SourceInitialized because the window's HWND does not exist earlier.
        window.SourceInitialized += delegate
        {
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
            if (source != null) source.AddHook(PanelMoving);
        };
    }

    private static IntPtr PanelMoving(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // During a drag, WM_MOVING's lParam points to the proposed window RECT, which the hook may
        // rewrite.
        if (msg != WmMoving || lParam == IntPtr.Zero) return IntPtr.Zero;
        MoveRect r = (MoveRect)Marshal.PtrToStructure(lParam, typeof(MoveRect));
        MonitorData info = new MonitorData();
        info.Size = Marshal.SizeOf(typeof(MonitorData));
        // Flag 2 is MONITOR_DEFAULTTONEAREST, so the rectangle is measured against the closest
        // monitor's work area.
        if (!GetMonitorInfo(MonitorFromRect(ref r, 2u), ref info)) return IntPtr.Zero;
        // A 1x1 probe just below this monitor's bottom edge, at the window's centre X; flag 0
        // (MONITOR_DEFAULTTONULL) returns a handle only if another monitor lies there, and then
        // the bottom clamp is skipped so the window can be dragged down onto it.
        MoveRect down = new MoveRect
        {
            Left = (r.Left + r.Right) / 2,
            Top = info.Monitor.Bottom + 1,
            Right = (r.Left + r.Right) / 2 + 1,
            Bottom = info.Monitor.Bottom + 2
        };
        bool overTheAir = MonitorFromRect(ref down, 0u) != IntPtr.Zero;
        MoveRect clamped = ClampToWork(r, info.Work, !overTheAir);
        // An unchanged position leaves Windows' rectangle alone; otherwise the clamped one is
        // written back and TRUE is returned.
        if (clamped.Left == r.Left && clamped.Top == r.Top) return IntPtr.Zero;
        Marshal.StructureToPtr(clamped, lParam, false);
        handled = true;
        return new IntPtr(1);
    }

    /// <summary>
    /// Keeps the width and height and shifts only the position. When bottom is set, the window is
    /// pulled up so it ends at work.Bottom, but the top is never above work.Top, and that wins:
    /// with work 0..1040, a 300-high window at Top 900 moves to 740, while a 1200-high one at Top
    /// 100 lands at 0 and still overhangs. Horizontally, at least min(MinVisible, width) pixels
    /// stay inside the work area.
    /// </summary>
    internal static MoveRect ClampToWork(MoveRect r, MoveRect work, bool bottom = true)
    {
        int w = r.Right - r.Left, h = r.Bottom - r.Top;
        int dx = 0, dy = 0;
        if (bottom && r.Bottom > work.Bottom) dy = work.Bottom - r.Bottom;
        if (r.Top + dy < work.Top) dy = work.Top - r.Top;
        int need = Math.Min(MinVisible, w);
        if (r.Right < work.Left + need) dx = work.Left + need - r.Right;
        else if (r.Left > work.Right - need) dx = work.Right - need - r.Left;
        return new MoveRect { Left = r.Left + dx, Top = r.Top + dy, Right = r.Left + dx + w, Bottom = r.Top + dy + h };
    }

    // Watch a crypto invoice until it settles, for at most an hour.
    private void WatchCryptoPurchase(Func<bool> bought)
    {
        // A new call replaces any earlier watch and its deadline.
        cryptoBought = bought;
        cryptoWatchUntil = DateTime.UtcNow.AddHours(1);
    }

    // False once the purchase landed or the window ran out; clears the memory either way.
    private bool CryptoWatchDue()
    {
        if (cryptoBought == null) return false;
        bool settled;
        // A check that throws counts as not settled, so failures keep the watch going until the
        // deadline.
        try { settled = cryptoBought(); } catch (Exception) { settled = false; }
        if (settled || DateTime.UtcNow > cryptoWatchUntil)
        {
            cryptoBought = null;
            return false;
        }
        return true;
    }

    private static void CleanEmailPaste(TextBox field)
    {
        DataObject.AddPastingHandler(field, (sender, e) =>
        {
            string text = e.DataObject.GetDataPresent(DataFormats.UnicodeText) ? e.DataObject.GetData(DataFormats.UnicodeText) as string : null;
            if (text == null) return;
            string first = null;
            // RemoveEmptyEntries drops the gaps between \r and \n, and the Trim test skips lines
            // that are only whitespace.
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string l = line.Trim();
                if (l.Length > 0) { first = l; break; }
            }
            if (first == null || first == text) return;
            DataObject fresh = new DataObject();
            fresh.SetData(DataFormats.UnicodeText, first);
            fresh.SetData(DataFormats.Text, first);
            // Both Unicode and plain text formats are set so the TextBox finds the trimmed line
            // whichever one it reads.
            e.DataObject = fresh;
        });
    }

    // --- payment, and what the UI asks of the account ---

    private bool PipOwned
    {
        // Ownership counts only when the signed-in account profile matches prefs.MarketAccount.
        get { return pipAccount != null && pipAccount.Profile == prefs.MarketAccount && pipAccount.Owns; }
    }

    private bool PipDailyAvailable
    {
        get { return PipServerDay != null; }
    }

    private string PipServerDay
    {
        // The daily offer exists only for an owned account whose OfferedDay is non-null.
        get { return PipOwned ? pipAccount.OfferedDay : null; }
    }

    private int RecordPipVisit(string utcDay, string visitId)
    {
        // With no daily offer, the account is not called and 0 is returned.
        return PipDailyAvailable ? pipAccount.Visit(utcDay, visitId) : 0;
    }
}

    }
