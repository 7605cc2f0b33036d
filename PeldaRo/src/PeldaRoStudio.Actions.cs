/*
 * Drives the studio's market detail pane, the winter-set profile tiles and the animated custom
 * pointer. RenderProductDetail fills named controls from the selected catalog item and the market
 * flags. RenderWinterSet builds one tile for each of four categories, and EditWinterSet opens a
 * chooser whose tiles send equip requests through ChangeMarket. SystemArrow draws and caches a
 * bitmap for the system-cursor option, which both views show. The pointer code decodes icon and
 * sprite-sheet data and caches native pointer handles by frame for one owner index and pointer
 * size. It plays an eight-frame clip on a dispatcher timer that ends on the passive image.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;

namespace PeldaRo {
 internal sealed partial class Studio {
  /// <summary>
  /// Recomputes every detail control on each call from the selection, the home and pip flags, and
  /// the market state, so callers can run it again whenever any of these change.
  /// </summary>
  void RenderProductDetail(MarketItem selected, bool home, bool pip) {
    // A standard pointer selected inside the CURSOR group, outside home and pip, gets its own
    // detail view and skips all controls below.
    if (!home && !pip && marketGroup == "CURSOR" && marketSku == StandardPointer) {
      RenderStandardPointerDetail();
      return;
    }
    // The variable buy holds the MarketEquip button, which equips or removes an item. The purchase
    // button is looked up separately as BuyMarket.
    var buy = Find<System.Windows.Controls.Button>("MarketEquip");
    // The detail border is collapsed on home, and otherwise shows only for pip or when an item is
    // selected.
    Find<System.Windows.Controls.Border>("MarketDetail").Visibility = !home && (pip || selected != null) ? Visibility.Visible : Visibility.Collapsed;
    Find<System.Windows.Controls.Button>("MarketPipPreview").Visibility = pip ? Visibility.Visible : Visibility.Collapsed;
    Find<System.Windows.Controls.TextBlock>("MarketName").Text = pip ? T("PipCompanionTitle") : selected == null ? "" : ProductName(selected);
    Find<System.Windows.Controls.TextBlock>("MarketStatus").Text = pip ? T("MarketPipDescription") : selected == null ? "" : ProductState(selected, true);
    Find<System.Windows.Controls.Button>("MarketTry").Visibility =
      selected == null || Concealed(selected) || !CanRenderProduct(selected.sku) ? Visibility.Collapsed : Visibility.Visible;
    bool owned = selected != null && Owned(selected);
    // Locking is skipped while CheckingCollection is true. Pip locks on PipOwned, an item locks
    // when not owned, and a null selection outside pip never locks.
    bool catalogLocked = !CheckingCollection() && (pip ? !PipOwned : selected != null && !owned);
    Find<System.Windows.Controls.Image>("MarketHeroArt").Source = pip ? CatalogArt("pip-portrait", false) : selected == null || Concealed(selected) ? null : CatalogArt(selected.sku, false);
    Find<System.Windows.Controls.Image>("MarketHeroLock").ToolTip = catalogLocked ? LockReason(selected) : null;
    Find<System.Windows.Controls.Image>("MarketHeroLock").Visibility = catalogLocked ? Visibility.Visible : Visibility.Collapsed;
    bool buyable = CanBuy(selected);
    // The buy button stays visible but disabled while the price is loading. It is clickable only
    // when the item is buyable and no checkout is in flight.
    var priceLoading = !pip && !buyable && PriceLoading(selected);
    var buyButton = Find<System.Windows.Controls.Button>("BuyMarket");
    buyButton.Content = T("MarketBuy");
    buyButton.Visibility = buyable || priceLoading ? Visibility.Visible : Visibility.Collapsed;
    buyButton.IsEnabled = buyable && !checkoutBusy;
    buy.Visibility = owned ? Visibility.Visible : Visibility.Collapsed;
    // loading means busy while the market is still usable, such as a background reload with the
    // collection already present and no change pending.
    bool loading = marketBusy && MarketUsable;
    buy.IsEnabled = MarketUsable && InventoryEditable && selected != null &&
      (Equipped(selected) || CanRenderProduct(selected.sku));
    // While this same sku is being changed, the label is the pending action's text key. A CURSOR
    // item reads Equip rather than Remove while the system cursor preference is on, because the
    // system pointer is then in use.
    buy.Content = T(marketBusy && changingAction != null && selected != null && selected.sku == changingSku
      ? changingAction
      : selected != null && Equipped(selected) && (selected.category != "CURSOR" || !prefs.SystemCursor)
        ? "MarketRemove" : "MarketEquip");
    // Example: busy with no collection loaded makes MarketUsable false, so status becomes
    // changingAction or MarketLoading. Busy with a collection and no change pending makes loading
    // true, so status falls back to marketFeedback.
    string status = marketBusy && !loading ? changingAction ?? "MarketLoading" : marketFeedback;
    // The offline and login fallbacks only fill an empty status, so offline wins over login.
    if (status == null && inventory != null && inventory.offline) status = "MarketOffline";
    if (status == null && pipConfig != null && (pipAccount == null || !pipAccount.SignedIn)) status = "MarketLogin";
    var feedback = Find<System.Windows.Controls.TextBlock>("MarketFeedback");
    feedback.Text = status == null ? "" : T(status);
    feedback.Visibility = status == null ? Visibility.Collapsed : Visibility.Visible;
    // Retry appears for error, offline and license-check states, or when owned art is missing
    // while the market is idle.
    Find<System.Windows.Controls.Button>("MarketRetry").Visibility =
      status == "MarketError" || status == "MarketOffline" || status == "MarketLicenseCheck" || (!marketBusy && MissingOwnedArt(selected))
      ? Visibility.Visible : Visibility.Collapsed;
    // One button serves both sign-in and the buy-app link, chosen by status.
    var signIn = Find<System.Windows.Controls.Button>("MarketSignIn");
    signIn.Content = T(status == "MarketBuyApp" ? "BuyAppGo" : "MarketSignIn");
    signIn.Visibility = status == "MarketLogin" || status == "MarketBuyApp" ? Visibility.Visible : Visibility.Collapsed;
    var items = Find<System.Windows.Controls.TextBlock>("MarketProfileItems");
    // The profile items line repeats the status text only when no inventory has loaded.
    items.Visibility = inventory == null && status != null ? Visibility.Visible : Visibility.Collapsed;
    items.Text = items.Visibility == Visibility.Visible ? T(status) : "";
  }
  /// <summary>
  /// Rebuilds the winter-set tiles from scratch. Clicking a tile opens the chooser filtered to its
  /// category, or the market group for pip.
  /// </summary>
  void RenderWinterSet() {
    var winterTiles = Find<System.Windows.Controls.Primitives.UniformGrid>("WinterSetTiles");
    winterTiles.Children.Clear();
    foreach (string category in new[] { "CURSOR", "SNOWMAN", "SNOWPLOW", "PIP" }) {
      MarketItem active = ActiveWinterItem(category);
      var tile = new System.Windows.Controls.Grid();
      tile.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
      tile.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
      // The preview is chosen in this order: pip portrait, the equipped item's art, the snowman
      // cover, then a default catalog sample. Tiles other than pip are dimmed to 55% when nothing
      // is equipped.
      var preview = new System.Windows.Controls.Image {
        Source = category == "PIP" ? (System.Windows.Media.ImageSource)CatalogArt("pip-portrait", !PipOwned)
          : active != null ? (System.Windows.Media.ImageSource)CatalogArt(active.sku, false)
          : category == "SNOWMAN" ? SnowmanKit.Cover()
          : CatalogArt(category == "CURSOR" ? "winter.cursor.candy-cane" : "winter.plow.classic", true),
        Opacity = category != "PIP" && active == null ? .55 : 1, Height = OnbBarHeight, Width = 68,
        Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(0, 0, 12, 0) };
      System.Windows.Media.RenderOptions.SetBitmapScalingMode(
        preview, System.Windows.Media.BitmapScalingMode.HighQuality);
      tile.Children.Add(preview);
      var label = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
      // With the system cursor preferred, the CURSOR tile shows the drawn arrow and the
      // SystemCursor label, whatever item is equipped.
      bool systemCursor = category == "CURSOR" && prefs.SystemCursor;
      if (systemCursor) preview.Source = SystemArrow(); // Show the gesture users get, not the OS artwork file.
      // Example: pip owned and enabled gives PipShown, owned but disabled gives Off, and not owned
      // gives NotEquipped.
      string choice = category == "PIP" ? T(PipOwned ? prefs.PipEnabled ? "PipShown" : "Off" : "NotEquipped")
        : systemCursor ? T("SystemCursor") : active == null ? T("NotEquipped") : ProductName(active);
      label.Children.Add(new System.Windows.Controls.TextBlock {
        Text = T("Market" + category), FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.LightSteelBlue });
      label.Children.Add(new System.Windows.Controls.TextBlock { Text = choice, FontSize = 15,
        FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
      System.Windows.Controls.Grid.SetColumn(label, 1);
      tile.Children.Add(label);
      var button = new System.Windows.Controls.Button {
        Content = tile, HorizontalContentAlignment = HorizontalAlignment.Stretch,
        ToolTip = T("ProfileOpenMarket"), Margin = new Thickness(0, 0, 7, 7),
        Style = (Style)Panel.FindResource("MarketTile"), Padding = new Thickness(10, 6, 8, 6)
      };
      // The accessible name fills the MarketEditGroup format with the localized category name.
      System.Windows.Automation.AutomationProperties.SetName(button, string.Format(T("MarketEditGroup"), T("Market" + category)));
      button.Click += (_, __) => {
        // The editor is the item chooser; profile rows already handle opt-in switches.
        if (category == "PIP") { ShowMarket(); OpenMarketGroup(category); }
        else EditWinterSet(category);
      };
      winterTiles.Children.Add(button);
    }
  }
  /// <summary>
  /// Draws the system-arrow bitmap once and keeps it in the static systemArrow field, so later
  /// calls return the same frozen image.
  /// </summary>
  static System.Windows.Media.Imaging.BitmapSource SystemArrow() {
    if (systemArrow != null) return systemArrow;
    // Path coordinates are in the 480-unit render canvas. The same frozen geometry also serves as
    // the sheen clip.
    var arrow = System.Windows.Media.Geometry.Parse(
      "M150,70 L150,370 L218,302 L268,410 L318,388 L268,282 L364,282 Z");
    arrow.Freeze();
    // Frozen geometry cannot take a transform, so each offset copy is a clone that gets a
    // TranslateTransform and is then frozen itself.
    Func<double, double, System.Windows.Media.Geometry> shifted = (dx, dy) => {
      var geometry = arrow.Clone(); geometry.Transform = new System.Windows.Media.TranslateTransform(dx, dy);
      geometry.Freeze(); return geometry;
    };
    var outline = new System.Windows.Media.Pen(
      new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 35, 61)), 9) {
      LineJoin = System.Windows.Media.PenLineJoin.Round };
    outline.Freeze();
    // The shadow is a separate visual because a BlurEffect applies to a whole visual. It holds a
    // translucent dark copy offset by (18, 24).
    var shadow = new System.Windows.Media.DrawingVisual {
      Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 22,
        KernelType = System.Windows.Media.Effects.KernelType.Gaussian } };
    using (var draw = shadow.RenderOpen())
      draw.DrawGeometry(new System.Windows.Media.SolidColorBrush(
        System.Windows.Media.Color.FromArgb(120, 6, 16, 32)), null, shifted(18, 24));
    var motion = new System.Windows.Media.DrawingVisual();
    using (var draw = motion.RenderOpen()) {
      var trail = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(
        System.Windows.Media.Color.FromArgb(210, 159, 211, 255)), 7) {
        StartLineCap = System.Windows.Media.PenLineCap.Round,
        EndLineCap = System.Windows.Media.PenLineCap.Round };
      var spark = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(
        System.Windows.Media.Color.FromArgb(130, 159, 211, 255)), 6) {
        StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round };
      // Two pale arcs above and left of the tip act as motion marks; the inner one is stronger and
      // wider.
      draw.DrawGeometry(null, trail, System.Windows.Media.Geometry.Parse("M108,62 A46,46 0 0 1 142,26"));
      draw.DrawGeometry(null, spark, System.Windows.Media.Geometry.Parse("M78,58 A76,76 0 0 1 138,0"));
      // A darker gradient copy offset by (9, 11) sits under the main arrow to give it depth.
      draw.DrawGeometry(new System.Windows.Media.LinearGradientBrush(
        System.Windows.Media.Color.FromRgb(138, 160, 192), System.Windows.Media.Color.FromRgb(74, 96, 130), 90),
        outline, shifted(9, 11));
      var fill = new System.Windows.Media.LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0),
        EndPoint = new System.Windows.Point(1, 1) };
      fill.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Colors.White, 0));
      fill.GradientStops.Add(new System.Windows.Media.GradientStop(
        System.Windows.Media.Color.FromRgb(244, 248, 253), .45));
      fill.GradientStops.Add(new System.Windows.Media.GradientStop(
        System.Windows.Media.Color.FromRgb(212, 225, 242), 1));
      draw.DrawGeometry(fill, outline, arrow);
      // Clipping to the arrow keeps the white sheen inside the outline. Pop balances this
      // PushClip.
      draw.PushClip(arrow);
      var sheen = new System.Windows.Media.LinearGradientBrush(
        System.Windows.Media.Color.FromArgb(200, 255, 255, 255),
        System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0);
      draw.DrawGeometry(sheen, null, System.Windows.Media.Geometry.Parse("M150,70 L150,330 L186,296 L190,110 Z"));
      draw.Pop();
    }
    // The shadow is added first so it renders beneath the arrow.
    var composite = new System.Windows.Media.ContainerVisual();
    composite.Children.Add(shadow); composite.Children.Add(motion);
    // At 96 dpi one drawing unit is one pixel, so the 480-unit canvas maps to 480 pixels with
    // premultiplied alpha.
    var target = new System.Windows.Media.Imaging.RenderTargetBitmap(
      480, 480, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
    target.Render(composite); target.Freeze();
    // The rendered bitmap is frozen and passed to SnowmanKit.Trim with 4, and that result is what
    // gets cached.
    return systemArrow = SnowmanKit.Trim(target, 4);
  }
  /// <summary>
  /// Builds the chooser tile for the operating system pointer, styled like item tiles and marked as
  /// worn when the preference is on.
  /// </summary>
  System.Windows.Controls.Button SystemCursorTile() {
    bool active = prefs.SystemCursor;
    var content = new System.Windows.Controls.StackPanel();
    var preview = new System.Windows.Controls.Image { Source = SystemArrow(), Height = 60,
      Stretch = System.Windows.Media.Stretch.Uniform };
    System.Windows.Media.RenderOptions.SetBitmapScalingMode(
      preview, System.Windows.Media.BitmapScalingMode.HighQuality);
    content.Children.Add(preview);
    content.Children.Add(new System.Windows.Controls.TextBlock {
      Text = T("SystemCursor"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
    if (active) content.Children.Add(new System.Windows.Controls.TextBlock {
      Text = "✓ " + T("MarketWearing"), FontSize = 11, Foreground = System.Windows.Media.Brushes.LightBlue,
      TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
    var button = new System.Windows.Controls.Button {
      Content = content, Width = 148, MinHeight = 108, Padding = new Thickness(7), Margin = new Thickness(0, 0, 8, 8),
      Background = active ? selectedNav : new System.Windows.Media.SolidColorBrush(
        System.Windows.Media.Color.FromRgb(42, 67, 93)),
      Style = (Style)Panel.FindResource("MarketTile") };
    System.Windows.Automation.AutomationProperties.SetAutomationId(button, "Equip-system-cursor");
    System.Windows.Automation.AutomationProperties.SetName(button, T("SystemCursor") + (active ? ". " + T("MarketWearing") : ""));
    // A click only acts when the system cursor is off. Index -1 asks ApplyCursorChoice for no
    // custom cursor, and RenderWinterSet then updates the profile tiles.
    button.Click += (_, __) => { CloseDetail(); if (!prefs.SystemCursor) {
      prefs.SystemCursor = true; MarkSettings(); ApplyCursorChoice(-1); RenderWinterSet();
    } };
    return button;
  }
  /// <summary>
  /// A null filter lists SNOWMAN, SNOWPLOW and CURSOR. Pip has no chooser here.
  /// </summary>
  void EditWinterSet(string filter = null) {
    var stack = new System.Windows.Controls.StackPanel { Margin = new Thickness(5) };
    // Without an inventory, only a message shows: the current feedback, or MarketLogin when there
    // is none.
    if (inventory == null) stack.Children.Add(new System.Windows.Controls.TextBlock {
      Text = T(marketFeedback ?? "MarketLogin"), TextWrapping = TextWrapping.Wrap });
    else foreach (string category in new[] { "SNOWMAN", "SNOWPLOW", "CURSOR" }.Where(value => filter == null || filter == value)) {
      stack.Children.Add(new System.Windows.Controls.TextBlock {
        Text = T("Market" + category), FontWeight = FontWeights.SemiBold, FontSize = 17, Margin = new Thickness(0, 10, 0, 6) });
      var gallery = new System.Windows.Controls.WrapPanel { };
      stack.Children.Add(gallery);
      // The system-cursor tile always leads the CURSOR gallery, so that gallery never reaches the
      // MarketNoItems case.
      if (category == "CURSOR") gallery.Children.Add(SystemCursorTile());
      foreach (MarketItem product in inventory.catalog.Where(value => value.category == category)) {
        // active also excludes the equipped cursor item while the system cursor is preferred, so
        // that item is not marked as worn.
        bool active = ActiveWinterItem(category) == product && (category != "CURSOR" || !prefs.SystemCursor);
        bool equippedNow = ActiveWinterItem(category) == product;
        var rowContent = new System.Windows.Controls.StackPanel();
        var rowArt = CatalogArt(product.sku, false);
        if (rowArt != null) {
          var rowPreview = new System.Windows.Controls.Image { Source = rowArt, Height = 60,
            Stretch = System.Windows.Media.Stretch.Uniform };
          System.Windows.Media.RenderOptions.SetBitmapScalingMode(
            rowPreview, System.Windows.Media.BitmapScalingMode.HighQuality);
          rowContent.Children.Add(rowPreview);
        }
        else rowContent.Children.Add(new System.Windows.Controls.TextBlock { Text = T("MarketArtUnavailable"), Height = 60, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
        rowContent.Children.Add(new System.Windows.Controls.TextBlock { Text = ProductName(product), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
        if (active) rowContent.Children.Add(new System.Windows.Controls.TextBlock {
          Text = "✓ " + T("MarketWearing"), FontSize = 11, Foreground = System.Windows.Media.Brushes.LightBlue,
          TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
        // Tag holds the sku. Tiles are enabled under the same market and inventory rules as the
        // Equip button, but also need art that can render.
        var button = new System.Windows.Controls.Button {
          Tag = product.sku, Content = rowContent, Width = 148, MinHeight = 108, Padding = new Thickness(7),
          Margin = new Thickness(0, 0, 8, 8), Background = active ? selectedNav
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 67, 93)),
          Style = (Style)Panel.FindResource("MarketTile"), IsEnabled = MarketUsable && InventoryEditable && CanRenderProduct(product.sku) };
        System.Windows.Automation.AutomationProperties.SetAutomationId(button, "Equip-" + product.sku);
        System.Windows.Automation.AutomationProperties.SetName(button, ProductName(product) + (active ? ". " + T("MarketWearing") : ""));
        // The request carries the product's slot. DELETE or an empty sku is only sent when active
        // holds and equippedNow does not; otherwise it is PUT with the product sku.
        button.Click += async (_, __) => await ChangeMarket(
          active && !equippedNow && (category == "SNOWMAN" || category == "SNOWPLOW") ? "DELETE" : "PUT",
          product.slot, active && !equippedNow ? "" : product.sku, false);
        gallery.Children.Add(button);
      }
      if (gallery.Children.Count == 0) gallery.Children.Add(new System.Windows.Controls.TextBlock { Text = T("MarketNoItems") });
    }
    ShowDetail(T("MarketProfileTitle"), stack);
  }
  /// <summary>
  /// Runs after authentication. It reopens a pending market group once the base license is current,
  /// then refreshes devices and reloads the market.
  /// </summary>
  void MarketAfterAuth() {
    if (marketReturnGroup != null && pipAccount != null && pipAccount.BaseLicenseCurrent) {
      // marketReturnGroup is cleared before ShowMarket so it cannot fire again. An empty string
      // stands for the market with no group chosen.
      string group = marketReturnGroup; marketReturnGroup = null; ShowMarket();
      OpenMarketGroup(group == "" ? null : group);
    }
    // Devices are only refreshed when the profile page is on screen, but the market reloads every
    // time.
    if (Find<System.Windows.Controls.ScrollViewer>("ProfilePage").IsVisible) RefreshDevices();
    ReloadMarket();
  }
  /// <summary>
  /// Usable when idle, or when busy with the collection loaded and no equip or remove action in
  /// flight.
  /// </summary>
  bool MarketUsable { get { return !marketBusy || (inventory != null && inventory.collection != null && changingAction == null); } }
  /// <summary>
  /// Editing needs an inventory. An offline inventory is only editable during a busy reload with no
  /// action pending and a current base license.
  /// </summary>
  bool InventoryEditable { get { return inventory != null &&
    (!inventory.offline || (marketBusy && changingAction == null && pipAccount != null && pipAccount.BaseLicenseCurrent)); } }
  /// <summary>
  /// Brings the live cursor in line with the equipped CURSOR item once a change is pending. It
  /// stays pending while the cursor cannot be applied.
  /// </summary>
  void ApplyPendingPointer() {
    if (!marketPointerPending) return;
    MarketItem item = prefs.SystemCursor ? null : ActiveWinterItem("CURSOR");
    // The target is -1 for the system cursor, for a sku not in pointerSkus, or when that pointer's
    // icon has not loaded.
    int index = item == null ? -1 : Array.IndexOf(pointerSkus, item.sku);
    if (index >= 0 && cursorIcons[index] == null) index = -1;
    // With target -1, work is only needed if a custom cursor is running. Otherwise work is needed
    // if none is running, a different index is active, or a trial cursor is shown.
    if ((index < 0 ? cursorStop != null : cursorStop == null || ActiveCursorIndex != index || trialCursor) &&
        !ApplyCursorChoice(index)) marketFeedback = "CursorError";
    // The pending flag stays set exactly while marketFeedback is CursorError, so a later call
    // tries again.
    marketPointerPending = marketFeedback == "CursorError";
  }
  /// <summary>
  /// Needs a 256x128 sheet of 64-pixel frames in four columns and two rows, and returns null for
  /// any other size. Example: frame 5 crops at x = 64, y = 64.
  /// </summary>
  static System.Windows.Media.Imaging.BitmapSource[] PointerFrames(System.Windows.Media.Imaging.BitmapSource sheet) {
    if (sheet == null || sheet.PixelWidth != 256 || sheet.PixelHeight != 128) return null;
    var frames = new System.Windows.Media.Imaging.BitmapSource[8];
    for (int frame = 0; frame < frames.Length; frame++) { var part = new System.Windows.Media.Imaging.CroppedBitmap(sheet,
      new System.Windows.Int32Rect((frame % 4) * 64, (frame / 4) * 64, 64, 64)); part.Freeze(); frames[frame] = part; }
    return frames;
  }
  /// <summary>
  /// OnLoad caching reads all pixels before the stream is disposed, and freezing lets the bitmap be
  /// shared.
  /// </summary>
  static System.Windows.Media.Imaging.BitmapSource DecodePointer(byte[] data) {
    using (var stream = new MemoryStream(data, false)) {
      var frame = System.Windows.Media.Imaging.BitmapFrame.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None,
        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
      frame.Freeze(); return frame;
    }
  }
  /// <summary>
  /// A star icon that is not 192x192 is ignored, leaving any earlier star state unchanged. An atlas
  /// of the wrong size leaves starClick null.
  /// </summary>
  void LoadStarPointer(byte[][] art) {
    var icon = DecodePointer(art[0]); if (icon.PixelWidth != 192 || icon.PixelHeight != 192) return;
    cursorIcons[PointerTrail.StarIndex] = icon;
    // The passive image stays usable without the animation atlas.
    starClick = art[1] == null ? null : PointerFrames(DecodePointer(art[1]));
  }
  /// <summary>
  /// Stops the clip only when the star currently owns the cached poses.
  /// </summary>
  void ClearStarPointer() { cursorIcons[PointerTrail.StarIndex] = null; starClick = null; if (poseOwner == PointerTrail.StarIndex) StopPointerClip(); }
  /// <summary>
  /// Indexes without a case return null, which makes PlayPointerClip return at once.
  /// </summary>
  System.Windows.Media.Imaging.BitmapSource[] PointerClip(int index) {
    switch (index) { case PointerTrail.StarIndex: return starClick; case Preferences.CandyCaneIndex: return caneClick; case 2: return handClick; case 0: return mittenClick; }
    return null;
  }
  /// <summary>
  /// Disposes every cached native handle. poseFrame -2 matches neither the passive frame (-1) nor
  /// any clip frame, so the next SetPointerPose always applies.
  /// </summary>
  void StopPointerClip() {
    if (pointerClock != null) { pointerClock.Stop(); pointerClock = null; }
    if (pointerPoses != null) { foreach (Native.PointerHandle handle in pointerPoses.Values) handle.Dispose();
      pointerPoses.Clear(); }
    poseOwner = -1; poseFrame = -2;
  }
  /// <summary>
  /// Applies frame -1 (the passive icon) or a clip frame for one pointer index. Handles are built
  /// lazily and reused per frame.
  /// </summary>
  bool SetPointerPose(int index, int frame = -1) {
    int size = Native.PointerSize;
    // The cache is valid for one owner index and one Native.PointerSize, so a change in either
    // flushes it first.
    if (poseOwner != index || poseSize != size) { StopPointerClip(); poseOwner = index; poseSize = size; }
    if (poseFrame == frame) return true;
    if (pointerPoses == null) pointerPoses = new System.Collections.Generic.Dictionary<int, Native.PointerHandle>();
    Native.PointerHandle pose;
    if (!pointerPoses.TryGetValue(frame, out pose)) {
      var icon = frame < 0 ? cursorIcons[index] : PointerClip(index)[frame];
      pose = Native.MakePointer(index, icon, size);
      // If no native handle can be made, the method reports failure without caching anything.
      if (pose == null) return false;
      pointerPoses.Add(frame, pose);
    }
    // poseFrame only advances after a successful Apply, so a failed frame is tried again on the
    // next call.
    if (!pose.Apply()) return false;
    poseFrame = frame; return true;
  }
  // Clip only owns the passive cursor; actions keep their explicit state.
  void PlayPointerClip() {
    // Needs a clip for the active index. If the first frame cannot be applied, the cursor is
    // restored and no timer starts.
    int index = ActiveCursorIndex;
    if (PointerClip(index) == null) return;
    // Any running clip is stopped, and pointerClock is replaced below, so old tick handlers also
    // stop through the identity check.
    if (pointerClock != null) pointerClock.Stop();
    if (!SetPointerPose(index, 0)) { RestoreCursor(); return; }
    // Frames come from elapsed time, not tick count, so late ticks skip frames instead of
    // stretching the clip. Example: 130 ms gives frame 3, and at 320 ms the clip ends.
    var elapsed = Stopwatch.StartNew();
    // One pass through the eight frames, then back to the passive image.
    var clock = new System.Windows.Threading.DispatcherTimer(
      System.Windows.Threading.DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(40) };
    pointerClock = clock;
    // The timer stops when a newer clip replaced it, when the custom cursor stopped, or when
    // another cursor became active.
    clock.Tick += (_, __) => { if (clock != pointerClock || cursorStop == null || ActiveCursorIndex != index) clock.Stop();
      else { int frame = (int)(elapsed.ElapsedMilliseconds / 40);
        // At the end, frame -1 makes SetPointerPose put back the passive icon, and pointerClock is
        // cleared.
        if (frame >= 8) { clock.Stop(); pointerClock = null; frame = -1; }
        // Any pose failure, including the final passive one, falls back to RestoreCursor.
        if (!SetPointerPose(index, frame)) RestoreCursor(); } };
    clock.Start();
  }
 }
}
