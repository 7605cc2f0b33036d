/*
 * Draws a candy-cane icon, builds the cursor picker and the daily-gift calendar, routes pages
 * through one shared detail panel, and controls the snow animation on the photo layer. A cursor
 * choice goes through SavePointerChoice or ApplyCursorChoice. Both set trialCursor and
 * prefs.CursorIndex, undo them if the pointer cannot be applied, and then refresh the cursor
 * labels. Every gift view is built by GiftsContent and GiftTile and shown with ShowDetail, whose
 * close callback clears giftsVisible. Snow runs only while the photo layer is visible, the window
 * is not minimized and no settings, detail or preview pane is visible.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SystemWindow = System.Windows.Window;
using Media = System.Windows.Media;
using Drawing = System.Drawing;
using Point = System.Windows.Point;

namespace PeldaRo {
sealed partial class Studio : IDisposable {
  /// <summary>
  /// Widens a stroked curve, 9 wide with round caps, into a closed outline. The outline is filled
  /// with a cream gradient, clipped to, and striped in red. The result is rendered at 256 px and
  /// 384 DPI, which is 64 device-independent units square, enough for the drawing's roughly 0–60
  /// extent. The bitmap is frozen before it is returned.
  /// </summary>
  internal static BitmapSource CandyCane() {
    Pen outline = new Pen(Brushes.White, 9) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
    Geometry shape = Geometry.Parse("M8,17 C6,7 17,2 24,10 C27,13 27,16 29,20 L47,55").GetWidenedPathGeometry(outline);
    DrawingVisual artwork = new DrawingVisual();
    using (DrawingContext g = artwork.RenderOpen()) {
      g.DrawGeometry(
        new LinearGradientBrush(Color.FromRgb(255, 255, 249), Color.FromRgb(216, 209, 201), 30),
        new Pen(new SolidColorBrush(Color.FromArgb(175, 105, 78, 85)), 1), shape);
      g.PushClip(shape);
      Pen stripe = new Pen(new LinearGradientBrush(Color.FromRgb(251, 77, 80), Color.FromRgb(168, 24, 46), 45), 4.5);
      // Draws 14 slanted stripes, with offsets from -44 to 73 in steps of 9. Each stripe rises 23
      // units over 60 across, and the wide offset range keeps the clipped cane covered at both
      // ends.
      for (int offset = -44; offset < 80; offset += 9) g.DrawLine(stripe, new Point(0, offset), new Point(60, offset - 23));
      g.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)), 1.3), Geometry.Parse("M6,16 C5,6 16,4 21,11 L44,55"));
      // Pops the clip pushed above; every push must be popped before the drawing context is
      // disposed.
      g.Pop();
    }
    RenderTargetBitmap icon = new RenderTargetBitmap(256, 256, 384, 384, PixelFormats.Pbgra32);
    icon.Render(artwork); icon.Freeze(); return icon;
  }

  /// <summary>
  /// When cursorStop is null, the system-cursor label is shown instead of a cursor name. The
  /// accessible name joins the prompt and the active name, so a screen reader hears the current
  /// choice.
  /// </summary>
  void CursorLabels() {
    string active = cursorStop != null ? cursorNames[language][ActiveCursorIndex] : T("SystemCursor");
    Button status = Find<Button>("CursorStyle");
    status.Content = active + "  ›";
    status.ToolTip = T("PickCursor");
    System.Windows.Automation.AutomationProperties.SetName(status, T("PickCursor") + ". " + active);
  }

  /// <summary>
  /// Builds a borderless, transparent picker window and fills the fields cursorProgress, giftMarks,
  /// cursorReward, trialProgress, cursorLocks and cursorTiles before RefreshCursorChoices reads
  /// them. The select callback gets 0–5 for a tile or -1 for the system cursor. Setting
  /// DialogResult closes the window only when it was shown with ShowDialog.
  /// </summary>
  SystemWindow BuildCursorDialog(Action<int> select) {
    // Width is clamped to the work area. MaxHeight plus height-to-content sizing lets the
    // ScrollViewer below scroll when the page is taller than the screen.
    SystemWindow dialog = new SystemWindow { Title = T("PickCursor"), WindowStartupLocation = WindowStartupLocation.CenterOwner,
        WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, AllowsTransparency = true, ShowInTaskbar = false,
        Background = Brushes.Transparent, Width = Math.Min(512, SystemParameters.WorkArea.Width),
        MaxHeight = SystemParameters.WorkArea.Height, SizeToContent = SizeToContent.Height,
        FontFamily = Panel.FontFamily, Foreground = Panel.Foreground };
    StackPanel page = new StackPanel(); dialog.Content = new Border { CornerRadius = new CornerRadius(20),
        Background = Panel.Background, BorderThickness = new Thickness(1), BorderBrush = selectedNav,
        Padding = new Thickness(21), Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = page } };
    DockPanel header = new DockPanel { Margin = new Thickness(3, 0, 0, 12) }; page.Children.Add(header);
    // Reuses the Button style found from Panel so the dialog's buttons match the main window.
    Style button = (Style)Panel.FindResource(typeof(Button)); Button close = new Button {
        Content = "\u00D7", Style = button, Padding = new Thickness(11, 4, 11, 4), IsCancel = true, ToolTip = T("Dismiss") };
    DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
    header.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = T("PickCursor"),
        FontFamily = (FontFamily)Panel.FindResource("WinterDisplay"), FontSize = 24, FontWeight = FontWeights.Bold,
        VerticalAlignment = VerticalAlignment.Center });
    DockPanel progressRow = new DockPanel();
    page.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(27, 49, 68)), CornerRadius = new CornerRadius(13),
        Padding = new Thickness(12, 10, 15, 10), Margin = new Thickness(3, 0, 3, 9), Child = progressRow });
    Image giftIcon = new Image { Source = Gpu.GuideGift, Width = 44, Height = 44, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
    RenderOptions.SetBitmapScalingMode(giftIcon, BitmapScalingMode.HighQuality);
    progressRow.Children.Add(giftIcon);
    StackPanel progress = new StackPanel(); progressRow.Children.Add(progress);
    cursorProgress = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15, FontWeight = FontWeights.SemiBold };
    // A polite live setting lets screen readers announce later updates to the progress text.
    System.Windows.Automation.AutomationProperties.SetLiveSetting(cursorProgress, System.Windows.Automation.AutomationLiveSetting.Polite); progress.Children.Add(cursorProgress);
    UniformGrid ledger = new UniformGrid { Rows = 1, Columns = 5, Margin = new Thickness(0, 6, 0, 5) };
    // Creates five marks, so giftMarks must hold at least five entries.
    for (int i = 0; i < 5; i++) { giftMarks[i] = new Border { Height = 4, Margin = new Thickness(0, 0, 3, 0), CornerRadius = new CornerRadius(2) }; ledger.Children.Add(giftMarks[i]); }
    progress.Children.Add(ledger);
    cursorReward = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brushes.LightSteelBlue }; progress.Children.Add(cursorReward);
    trialProgress = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brushes.Wheat, Margin = new Thickness(0, 3, 0, 0) }; progress.Children.Add(trialProgress);
    UniformGrid grid = new UniformGrid { Columns = 3, Rows = 2 }; page.Children.Add(grid);
    // Copies i into index so each click handler keeps its own tile number; the loop variable is
    // shared by all iterations. Six tiles fill a 3×2 grid, so cursorNames[language], cursorIcons,
    // cursorLocks and cursorTiles each need six entries.
    for (int i = 0; i < 6; i++) { int index = i; StackPanel art = new StackPanel(); string name = cursorNames[language][i];
      Grid icon = new Grid { Width = 59, Height = 59, Margin = new Thickness(0, 0, 0, 6) };
      Image preview = new Image { Source = cursorIcons[i] }; RenderOptions.SetBitmapScalingMode(preview, BitmapScalingMode.HighQuality);
      icon.Children.Add(preview); art.Children.Add(icon);
      art.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = name, FontSize = 12, TextAlignment = TextAlignment.Center });
      cursorLocks[i] = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, TextAlignment = TextAlignment.Center, Foreground = Brushes.LightSteelBlue };
      art.Children.Add(cursorLocks[i]);
      Button tile = new Button { Style = button, Content = art, Margin = new Thickness(3), Padding = new Thickness(6, 10, 6, 10) };
      // A tile with no icon is collapsed but still stored in cursorTiles.
      if (cursorIcons[i] == null) tile.Visibility = Visibility.Collapsed;
      // When cursorStop is null the comparison value is -1, so no tile is highlighted.
      if (index == (cursorStop == null ? -1 : ActiveCursorIndex)) tile.Background = new SolidColorBrush(Color.FromRgb(43, 91, 154));
      System.Windows.Automation.AutomationProperties.SetName(tile, name);
      // A click on a tile that CanChooseCursor rejects does nothing and leaves the dialog open.
      tile.Click += (_, __) => { if (CanChooseCursor(index)) { select(index); dialog.DialogResult = true; } }; grid.Children.Add(tile); cursorTiles[i] = tile; }
    Button defaultCursor = new Button { Style = button, Content = T("SystemCursor"), Margin = new Thickness(3, 12, 3, 0), HorizontalAlignment = HorizontalAlignment.Left };
    defaultCursor.Click += (_, __) => { select(-1); dialog.DialogResult = true; }; page.Children.Add(defaultCursor);
    // Runs last, after every field it updates has been assigned.
    RefreshCursorChoices(); return dialog;
  }

  /// <summary>
  /// Sends the user to the market's cursor group instead of opening the picker dialog.
  /// </summary>
  void ChooseCursor() {
    ShowMarket();
    OpenMarketGroup("CURSOR");
  }

  /// <summary>
  /// A cursor that is not owned becomes a trial and is not saved in prefs.CursorIndex. For example,
  /// with index 2 saved and unowned 4 chosen, trialCursor becomes true and 2 stays saved. If
  /// SetPointerPose returns false or anything throws, both trialCursor and CursorIndex go back to
  /// their earlier values. Preferences are saved in every case.
  /// </summary>
  async void SavePointerChoice(int index) {
    int previous = prefs.CursorIndex; bool trialPrevious = trialCursor;
    trialCursor = !CursorOwned(index);
    if (!trialCursor) prefs.CursorIndex = index;
    try {
      // With no active pointer hook, the custom cursor is switched on; otherwise the new pose is
      // applied to the running one.
      if (cursorStop == null) EnableCursor();
      else if (!SetPointerPose(index)) { trialCursor = trialPrevious; prefs.CursorIndex = previous; }
    } catch { trialCursor = trialPrevious; prefs.CursorIndex = previous; }
    CursorLabels(); MarkSettings();
    // The pending offer and order key are cleared only when the choice ended as a trial.
    prefs.Save(data); if (trialCursor) pendingOffer = pendingOrderKey = null;
  }

  /// <summary>
  /// A negative choice restores the system cursor and ends any trial. Otherwise it works like
  /// SavePointerChoice, except that failure is rethrown to the outer handler. That handler restores
  /// the system cursor, shows an error and returns false. Preferences are only marked here, not
  /// saved.
  /// </summary>
  bool ApplyCursorChoice(int choice) {
    try {
      if (choice < 0) { RestoreCursor(); trialCursor = false; }
      else {
        int previous = prefs.CursorIndex; trialCursor = !CursorOwned(choice);
        if (!trialCursor) prefs.CursorIndex = choice;
        try {
          if (cursorStop == null) EnableCursor();
          else if (!SetPointerPose(choice)) throw new InvalidOperationException();
        } catch { trialCursor = false; prefs.CursorIndex = previous; throw; }
      }
    } catch (Exception) {
      RestoreCursor(); CursorLabels();
      ShowDetail(T("App"), new TextBlock { Text = T("CursorError"), TextWrapping = TextWrapping.Wrap }); return false;
    }
    CursorLabels(); MarkSettings(); return true;
  }

  void InitDailyGifts() {
    Find<Button>("MarketGifts").Click += (_, __) => ShowGifts(false);
    Find<Button>("TestDailyGift").Click += (_, __) => ShowGiftsTest();
  }
  /// <summary>
  /// True only with an account and an online inventory that belongs to the current profile, and
  /// when PresentWinterDay reports the progress day as having a gift.
  /// </summary>
  bool GiftWaiting { get {
    return pipAccount != null && inventory != null && !inventory.offline && inventoryOwner == pipAccount.Profile &&
      pipAccount.PresentWinterDay(inventory.progress); } }
  void PromptGiftInWindow() {
    // Does not prompt while a gift view is open, while the window is hidden, or while any overlay
    // view is not sleeping.
    if (!GiftWaiting || giftsVisible || !Panel.IsVisible || overlays.Exists(o => !o.View.Sleeping)) return;
    string day = inventory.progress.lastVisitDay;
    // giftPromptDay keeps the automatic prompt to once per lastVisitDay value.
    if (giftPromptDay == day) return;
    giftPromptDay = day; ShowGifts(false);
  }
  void OpenGiftHere() {
    // If MarkWinterDayShown returns false, nothing changes and no view opens.
    if (!GiftWaiting || !pipAccount.MarkWinterDayShown(inventory.progress)) return;
    // After this, no overlay world allows or holds a daily gift.
    foreach (Overlay overlay in overlays) { overlay.View.World.GiftAllowed = false; overlay.View.World.DailyGift = null; }
    ShowGifts(true);
  }
  /// <summary>
  /// Without progress, an account or a current base license, an unavailable message is shown
  /// instead. giftsVisible is set after ShowDetail because ShowDetail first closes any open detail
  /// page and runs its callback, which would clear the flag.
  /// </summary>
  void ShowGifts(bool justOpened) {
    WinterProgress progress = inventory == null ? null : inventory.progress;
    StackPanel content = new StackPanel { Margin = new Thickness(4, 0, 4, 10), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
    SolidColorBrush muted = new SolidColorBrush(Color.FromRgb(184, 203, 226));
    if (progress == null || pipAccount == null || !pipAccount.BaseLicenseCurrent) {
      content.Children.Add(new TextBlock { Text = T("GiftsUnavailable"), TextWrapping = TextWrapping.Wrap, Foreground = muted, FontSize = 14 });
      ShowDetail(T("GiftsTitle"), content, () => giftsVisible = false); giftsVisible = true; return;
    }
    ShowDetail(T("GiftsTitle"), GiftsContent(progress, GiftWaiting, justOpened), () => giftsVisible = false); giftsVisible = true;
  }
  /// <summary>
  /// Streak is clamped to zero or more. The banner appears when a gift is waiting or was just
  /// opened; only a waiting gift gets the Open button, and only a just-opened one gets the animated
  /// GiftBurst.
  /// </summary>
  FrameworkElement GiftsContent(WinterProgress progress, bool waiting, bool justOpened) {
    StackPanel content = new StackPanel { Margin = new Thickness(4, 0, 4, 10), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
    SolidColorBrush muted = new SolidColorBrush(Color.FromRgb(184, 203, 226));
    int streak = Math.Max(0, progress.streakDays);
    if (waiting || justOpened) {
      Border reveal = new Border { CornerRadius = new CornerRadius(16), Padding = new Thickness(18, 14, 18, 14),
        Margin = new Thickness(0, 0, 0, 16), BorderBrush = new SolidColorBrush(Color.FromRgb(232, 190, 92)),
        BorderThickness = new Thickness(1),
        Background = new LinearGradientBrush(Color.FromRgb(58, 74, 108), Color.FromRgb(40, 58, 88), 0) };
      DockPanel row = new DockPanel();
      FrameworkElement icon = justOpened
        ? (FrameworkElement)new GiftBurst(80) { Margin = new Thickness(4, 0, 22, 0), VerticalAlignment = VerticalAlignment.Center }
        : new Image { Source = GiftIcon(true), Width = 64, Height = 64, Margin = new Thickness(0, 0, 16, 0) };
      // Dock order matters: the icon goes left, the optional button right, and the text block,
      // added last, fills the space between.
      DockPanel.SetDock(icon, Dock.Left); row.Children.Add(icon);
      if (waiting) {
        Button open = new Button { Content = T("GiftsOpen"), Background = new SolidColorBrush(Color.FromRgb(47, 116, 224)),
          Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 15, MinHeight = 40, MinWidth = 170,
          Padding = new Thickness(18, 6, 18, 6), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        System.Windows.Automation.AutomationProperties.SetAutomationId(open, "GiftsOpen"); open.Click += (_, __) => OpenGiftHere();
        DockPanel.SetDock(open, Dock.Right); row.Children.Add(open);
      }
      StackPanel copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
      copy.Children.Add(new TextBlock { Text = T(waiting ? "GiftsWaiting" : "MarketDayConfirmed"), FontSize = 19,
        FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
      copy.Children.Add(new TextBlock { Text = T(waiting ? "GiftsWaitingHint" : "GiftsOpenedHint"), FontSize = 13, Foreground = muted,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
      row.Children.Add(copy); reveal.Child = row; content.Children.Add(reveal);
    }
    content.Children.Add(new TextBlock { Text = string.Format(T("GiftsStreak"), streak), FontSize = 20, FontWeight = FontWeights.SemiBold });
    // Days to the next milestone never go below zero; for example, streak 3 and milestone 5 give
    // 2. With no milestone left, the completed text is shown.
    content.Children.Add(new TextBlock { Text = progress.nextMilestone.HasValue
        ? string.Format(T("GiftsNext"), Math.Max(0, progress.nextMilestone.Value - streak))
        : T("MarketStreakComplete"), FontSize = 13, Foreground = muted, Margin = new Thickness(0, 3, 0, 10), TextWrapping = TextWrapping.Wrap });
    // The bar's value is capped at GiftCalendarDays so a longer streak still shows as full.
    content.Children.Add(new ProgressBar { Minimum = 0, Maximum = GiftCalendarDays, Value = Math.Min(streak, GiftCalendarDays), Height = 6,
      BorderThickness = new Thickness(0), Foreground = new SolidColorBrush(Color.FromRgb(240, 196, 92)),
      Background = new SolidColorBrush(Color.FromRgb(46, 68, 96)), Margin = new Thickness(0, 0, 0, 14) });
    WrapPanel calendar = new WrapPanel();
    // Adds one tile per day, from day 1 through GiftCalendarDays.
    for (int day = 1; day <= GiftCalendarDays; day++)
      calendar.Children.Add(GiftTile(day, streak, waiting));
    content.Children.Add(calendar);
    content.Children.Add(new TextBlock { Text = T("GiftsHint"), FontSize = 12, Foreground = muted, TextWrapping = TextWrapping.Wrap,
      Margin = new Thickness(0, 10, 0, 0) });
    return content;
  }
  /// <summary>
  /// With streak 6 and a gift waiting, days 1–5 are collected, day 6 is today and later days are
  /// future. With no gift waiting, day 6 counts as collected too. Day 5 and the last day are
  /// milestones with a gold border.
  /// </summary>
  FrameworkElement GiftTile(int day, int streak, bool waiting) {
    bool collected = day < streak || day == streak && !waiting;
    bool today = day == streak && waiting;
    bool milestone = day == 5 || day == GiftCalendarDays;
    Color gold = Color.FromRgb(232, 190, 92);
    Border tile = new Border { Width = 96, Height = 112, Margin = new Thickness(0, 0, 8, 8),
      CornerRadius = new CornerRadius(14), Padding = new Thickness(6),
      Background = new SolidColorBrush(collected ? Color.FromRgb(44, 70, 104) : Color.FromRgb(33, 52, 77)),
      BorderBrush = new SolidColorBrush((today || milestone) ? gold : Color.FromRgb(58, 84, 116)),
      BorderThickness = new Thickness(today ? 2 : 1) };
    if (today) tile.Effect = new Media.Effects.DropShadowEffect { Color = gold, BlurRadius = 16,
      ShadowDepth = 0, Opacity = 0.55 };
    StackPanel body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
    body.Children.Add(new TextBlock { Text = string.Format(T("GiftsDay"), day), FontSize = 11, FontWeight = FontWeights.SemiBold,
      HorizontalAlignment = HorizontalAlignment.Center,
      Foreground = new SolidColorBrush(collected || today ? Colors.White : Color.FromRgb(140, 162, 190)) });
    body.Children.Add(new Image { Source = GiftIcon(collected || today), Width = 40, Height = 40, Margin = new Thickness(0, 6, 0, 4),
      Opacity = collected || today ? 1.0 : 0.45 });
    // A milestone's reward label replaces the collected or today marker; plain future days get no
    // marker.
    string marker = milestone ? T(day == 5 ? "GiftsReward5" : "GiftsReward14")
      : collected ? T("GiftsCollected") : today ? T("GiftsToday") : "";
    if (marker.Length > 0) body.Children.Add(new TextBlock { Text = marker, FontSize = 10, TextAlignment = TextAlignment.Center,
      TextWrapping = TextWrapping.Wrap,
      Foreground = new SolidColorBrush(milestone ? gold : Color.FromRgb(184, 203, 226)) });
    tile.Child = body;
    // The accessible name repeats the day label plus any marker.
    System.Windows.Automation.AutomationProperties.SetName(tile,
      string.Format(T("GiftsDay"), day) + (marker.Length > 0 ? ". " + marker : ""));
    return tile;
  }
  /// <summary>
  /// Loads GiftBurst.Closed into the static giftIcon field on the first call and returns that
  /// cached image.
  /// </summary>
  static ImageSource GiftIcon(bool bright) {
    if (giftIcon == null) giftIcon = GiftBurst.Closed;
    return giftIcon;
  }
  /// <summary>
  /// Uses real progress when it exists, else a sample streak of 6 whose next milestone is the
  /// calendar's last day. Passing waiting false and justOpened true shows the burst banner without
  /// an Open button.
  /// </summary>
  void ShowGiftsTest() {
    WinterProgress progress = inventory != null && inventory.progress != null ? inventory.progress
      : new WinterProgress { streakDays = 6, nextMilestone = GiftCalendarDays };
    Show();
    ShowDetail(T("GiftsTitle"), GiftsContent(progress, false, true), () => giftsVisible = false); giftsVisible = true;
  }

  /// <summary>
  /// Closes any current page first, which runs its callback. The focused element is kept so focus
  /// can go back to it, and the back button takes focus.
  /// </summary>
  void ShowDetail(string title, FrameworkElement content, Action closed = null) {
    CloseDetail(); detailSource = Keyboard.FocusedElement;
    detailClosed = closed;
    Find<TextBlock>("DetailTitle").Text = title; Find<ContentControl>("DetailContent").Content = content;
    Find<Border>("DetailPage").Visibility = Visibility.Visible; Find<Button>("DetailBack").Focus();
  }
  /// <summary>
  /// Does nothing when the page is already hidden. Clearing the content releases the page's element
  /// tree.
  /// </summary>
  void CloseDetail() {
    Border page = Find<Border>("DetailPage");
    if (page.Visibility != Visibility.Visible) return;
    page.Visibility = Visibility.Collapsed; Find<ContentControl>("DetailContent").Content = null;
    // The callback is cleared before it runs, so it runs at most once even if it opens another
    // detail page.
    Action closed = detailClosed; detailClosed = null;
    if (detailSource != null) Keyboard.Focus(detailSource); detailSource = null;
    if (closed != null) closed();
  }

  /// <summary>
  /// Size and DPI changes restart a 160 ms timer, so RefreshEffectPhoto runs once, 160 ms after the
  /// last change. Changes in visibility or window state recheck whether snow should run, and
  /// closing the window stops both the timer and the snow.
  /// </summary>
  void InitEffectPhoto() {
    Grid layer = Find<Grid>("PhotoSnow"); photoFlakes = new PhotoSnowLayer(Find<FrameworkElement>("SnowCopyArea"), Find<FrameworkElement>("SnowSwitchArea")); layer.Children.Add(photoFlakes);
    photoResize = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
    photoResize.Tick += (_, __) => { photoResize.Stop(); RefreshEffectPhoto(); };
    layer.SizeChanged += (_, __) => { photoResize.Stop(); photoResize.Start(); };
    Panel.DpiChanged += (_, __) => { photoResize.Stop(); photoResize.Start(); };
    foreach (FrameworkElement view in new FrameworkElement[] { photoFlakes, Find<Border>("SettingsPane"),
      Find<Border>("DetailPage"), Find<Border>("EventPreview") })
      view.IsVisibleChanged += (_, __) => UpdatePhotoAnimation();
    Panel.StateChanged += (_, __) => UpdatePhotoAnimation();
    Panel.Closed += (_, __) => { photoResize.Stop(); photoFlakes.SetRunning(false); };
  }
  /// <summary>
  /// Returns early until InitEffectPhoto has created the snow layer. The snow preference must be on
  /// and prefs loaded.
  /// </summary>
  void UpdatePhotoAnimation() {
    if (photoFlakes == null) return;
    Border settings = Find<Border>("SettingsPane"), detail = Find<Border>("DetailPage"), preview = Find<Border>("EventPreview");
    photoFlakes.SetRunning(prefs != null && prefs.Snow && photoFlakes.IsVisible &&
      Panel.WindowState != WindowState.Minimized && !settings.IsVisible && !detail.IsVisible && !preview.IsVisible);
  }
}
}
