/*
 * Drives the winter market page: it builds category tiles and product cards, works out each item's
 * status text, and routes button clicks to selection, purchase, try-on and equip actions. Every
 * view change calls RenderMarket, which rebuilds all cards from Products() under the shared
 * marketGroup and marketSku fields and then refreshes the detail panel. A null marketGroup means
 * the category grid; a group name shows that group's cards. The cursor group also gets a "standard
 * pointer" card, whose Tag is the StandardPointer value rather than a MarketItem. Equipped items
 * are pushed into the overlay and demo views through ApplyMarketLooks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PeldaRo {
  internal sealed partial class Studio : IDisposable {
    /// <summary>
    /// Yields 0 when no snowplow is active; otherwise the design number comes from the active
    /// item's sku.
    /// </summary>
    private int EffectivePlowDesign() {
      var equipped = ActiveWinterItem("SNOWPLOW");
      return equipped == null ? 0 : WinterShelf.PlowDesign(equipped.sku);
    }
    private bool WinterSkinEquipped() => EquippedOutfit() != null;
    /// <summary>
    /// Returns null when no snowman is active or the active one has no renderer, so
    /// WinterSkinEquipped is false in both cases.
    /// </summary>
    private string? EquippedOutfit() {
      var equipped = ActiveWinterItem("SNOWMAN");
      return equipped == null || !WinterShelf.HasRenderer(equipped.sku) ? null : equipped.sku;
    }
    /// <summary>
    /// Copies the current looks into every overlay's world and the demo world. The demo world gets
    /// the skin and outfit but not the plow design.
    /// </summary>
    private void ApplyMarketLooks() {
      var skin = WinterSkinEquipped();
      foreach (var layer in overlays) {
        layer.View.World.WinterSkin = skin;
        layer.View.World.OutfitSku = EquippedOutfit();
        layer.View.World.PlowDesign = EffectivePlowDesign();
      }
      if (demoView != null) {
        demoView.World.WinterSkin = skin;
        demoView.World.OutfitSku = EquippedOutfit();
      }
    }
    /// <summary>
    /// The checks run in a fixed order: missing art first, then "wearing", then owned, then the
    /// rank-based goal text. Buy and price-loading can replace that goal text, and the "coming"
    /// prefix is added after them. With includePrice, an amountMinor of 1299 and currency EUR
    /// append " · 12.99 EUR".
    /// </summary>
    private string ProductState(MarketItem item, bool includePrice = true) {
      var rank = WinterShelf.Position(item);
      var price = includePrice && item.price != null ? " · " + ((decimal)item.price.amountMinor / 100m).ToString("0.00") + " " + item.price.currency : "";
      if (MissingOwnedArt(item))
        return T("MarketOwned") + " · " + T("MarketAssetPending");
      // A cursor counts as worn only while the system-cursor preference is off; otherwise it falls
      // through to "owned".
      if (Owned(item) && ActiveWinterItem(item.category) == item && (item.category != "CURSOR" || !prefs.SystemCursor))
        return T("MarketWearing");
      if (Owned(item))
        return T("MarketOwned") + (CanRenderProduct(item.sku) ? "" : " · " + T("MarketComing"));
      // The rank from WinterShelf.Position picks the default locked text, for example rank 2 shows
      // the goal for a 5-day streak and rank 3 the goal for GiftCalendarDays.
      string state = rank switch {
        2 => StreakGoal(5),
        3 => StreakGoal(GiftCalendarDays),
        5 => T("MarketNeedsFour"),
        1 => T("MarketIncluded"),
        _ => T("MarketFuture"),
      };
      if (CanBuy(item)) state = T("MarketBuy");
      else if (PriceLoading(item)) state = T("MarketPriceLoading");
      // Unrenderable items keep their state but gain a "coming" prefix, for example "coming ·
      // buy".
      if (!CanRenderProduct(item.sku)) state = T("MarketComing") + " · " + state;
      return state + price;
    }
    /// <summary>
    /// Buying needs loaded inventory, an unowned item, a current base license, sandbox checkout,
    /// PURCHASABLE access, an offer id and a price. The Pip companion sku skips the renderer check
    /// that every other sku must pass.
    /// </summary>
    private bool CanBuy(MarketItem? item) => item != null && inventory != null && !Owned(item) && pipAccount != null && pipAccount.BaseLicenseCurrent && pipAccount.SandboxCheckout && item.accessStatus == "PURCHASABLE" && item.offerId != null && item.price != null && (item.sku == "winter.companion.pip" || CanRenderProduct(item.sku));
    /// <summary>
    /// True only while inventory is offline for a paid PURCHASE item, or for Pip, that cannot be
    /// bought yet. It also needs the same account conditions as CanBuy.
    /// </summary>
    private bool PriceLoading(MarketItem item) => item != null && inventory != null && inventory.offline && !CanBuy(item) && !Owned(item) && pipAccount != null && pipAccount.BaseLicenseCurrent && pipAccount.SandboxCheckout && (item.acquisitionType == "PURCHASE" || item.sku == "winter.companion.pip") && item.price != null && item.price.amountMinor > 0 && (item.sku == "winter.companion.pip" || CanRenderProduct(item.sku));
    /// <summary>
    /// Waits 250 ms on the UI context and then reloads the market. The method is async void, so a
    /// failure in ReloadMarket is not returned to any caller.
    /// </summary>
    private async void RetryMarketSoon() { await Task.Delay(250); ReloadMarket(); }
    private void InitMarketControls() {
      Find<Button>("BuyMarket").Click += (_, _) => MarketAction(SelectedProduct());
      // With no inventory or no companion the argument is null, which MarketAction ignores.
      Find<Button>("PipOffer").Click += (_, _) => { MarketAction(inventory?.companions?.FirstOrDefault(pip => pip.sku == "winter.companion.pip")); };
      Find<Button>("MarketNav").Click += (_, _) => ShowMarket();
      Find<Button>("ProfileOpenMarket").Click += (_, _) => EditWinterSet(null);
      // Saves the open group (empty string for the category view) so the market can return there
      // after sign-in, then raises a click on the profile nav button.
      Find<Button>("MarketSignIn").Click += (_, _) => { marketReturnGroup = marketGroup ?? ""; Find<Button>("ProfileNav").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
      Find<Button>("MarketRetry").Click += (_, _) => {
        if (!marketBusy) {
          // A signed-in account whose base license is not current is synced first; any other state
          // reloads the market. Clicks are ignored while a load is running.
          if (pipAccount is { SignedIn: true, BaseLicenseCurrent: false }) SyncPipAccount();
          else ReloadMarket();
        }
      };
      Find<Button>("MarketEquip").Click += (_, _) => MarketUse();
      Find<Button>("MarketTry").Click += (_, _) => {
        var item = SelectedProduct();
        if (item != null && !Concealed(item) && CanRenderProduct(item.sku)) TryProduct(item);
      };
      Find<Button>("MarketBack").Click += (_, _) => {
        // Remembers the group before clearing it, so focus goes back to the category tile the user
        // came from.
        var old = marketGroup; OpenMarketGroup(null);
        Find<UniformGrid>("MarketCategories").Children.OfType<Button>().FirstOrDefault(b => (string)b.Tag == old)?.Focus();
      };
      Find<Button>("MarketPipPreview").Click += (_, _) => OpenPipScenePreview();
      // The order of these calls sets the order of the category tiles in the grid.
      AddCategory("SNOWPLOW", "winter.plow.classic", Color.FromRgb(43, 75, 73));
      AddCategory("CURSOR", "winter.cursor.candy-cane", Color.FromRgb(78, 58, 78));
      AddCategory("SNOWMAN", "winter.snowman.base", Color.FromRgb(50, 78, 101));
      AddCategory("PIP", "pip-portrait", Color.FromRgb(53, 65, 94));
    }
    private void AddCategory(string group, string image, Color background) {
      // The gradient runs at 80 degrees from the category colour into a shared dark tone. Freezing
      // makes the brush read-only.
      var fill = new LinearGradientBrush(background, Color.FromRgb(27, 44, 65), 80); fill.Freeze();
      var tile = new Button { Tag = group, Background = fill, Padding = new Thickness(0), Margin = new Thickness(0,0,10,10), Style = (Style)Panel.FindResource("MarketTile"), ContentTemplate = (DataTemplate)Panel.FindResource("MarketCategoryFace") };
      AutomationProperties.SetAutomationId(tile, "MarketCategory" + group);
      // The Pip lock is worked out once, when the tile is created, from PipOwned at that moment.
      bool pipLocked = group == "PIP" && !PipOwned;
      // The snowman category uses SnowmanKit's cover; the others load catalog art for the given
      // image key.
      tile.Content = new MarketCover { Art = group == "SNOWMAN" ? SnowmanKit.Cover() : CatalogArt(image, false), Lock = pipLocked ? Visibility.Visible : Visibility.Collapsed };
      tile.Click += (_, _) => { OpenMarketGroup(group); Find<Button>("MarketBack").Focus(); };
      Find<UniformGrid>("MarketCategories").Children.Add(tile);
    }
    private void OpenMarketGroup(string? group) {
      ClosePipPlayer();
      // Changing group always clears the selected sku and scrolls back to the top, so no detail
      // from the old group stays shown.
      marketGroup = group; marketSku = null; RenderMarket(); Find<ScrollViewer>("MarketPage").ScrollToTop();
    }
    private MarketItem? SelectedProduct() => Products().FirstOrDefault(p => p.sku == marketSku);
    private void ShowMarket() {
      ShowGallery(false); Find<Border>("TourCard").Visibility = Visibility.Collapsed; Find<Grid>("EffectPage").Visibility = Visibility.Collapsed;
      Find<Button>("Effects").Background = Brushes.Transparent; Find<Button>("MarketNav").Background = selectedNav;
      // The market reloads on open only when no load is running and the inventory is not current,
      // is offline, or fails the MarketStale(30) check.
      Find<ScrollViewer>("MarketPage").Visibility = Visibility.Visible; OpenMarketGroup(null); MarkSection("MarketNav"); if (!marketBusy && (!CurrentInventory() || inventory.offline || MarketStale(30))) ReloadMarket();
    }
    private void MarketLabels() {
      Find<TextBlock>("MarketNavLabel").Text = T("Market"); Find<Button>("MarketBack").Content = "‹  " + T("Market");
      Find<Button>("MarketPipPreview").Content = T("MarketPipPreview");
      // Each category tile's Tag holds its group name, so its accessible name comes from the
      // "Market" + group text key.
      foreach (Button tile in Find<UniformGrid>("MarketCategories").Children) AutomationProperties.SetName(tile, T("Market" + (string)tile.Tag));
      AutomationProperties.SetName(Find<Button>("MarketNav"), T("Market"));
      Find<Button>("MarketRetry").Content = T("MarketRetry"); Find<Button>("MarketTry").Content = T("MarketTry");
      Find<TextBlock>("MarketProfileTitle").Text = T("MarketProfileTitle"); Find<Button>("ProfileOpenMarket").Content = T("ProfileOpenMarket");
      RenderMarket();
    }
    /// <summary>
    /// The scale factor multiplies the icon, font, corner radius and padding, so PremiumBadge(.9)
    /// is 10% smaller than the default. The badge ignores hit testing, so clicks on it reach the
    /// tile underneath.
    /// </summary>
    internal static Border PremiumBadge(double scale = 1) {
      var fill = new LinearGradientBrush(Color.FromRgb(111, 141, 255), Color.FromRgb(167, 116, 255), 0); fill.Freeze();
      var row = new StackPanel { Orientation = Orientation.Horizontal };
      // The path draws a four-pointed star in a 12 by 12 box, stretched to 11 × scale.
      row.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M6,0 L7.4,4.6 12,6 7.4,7.4 6,12 4.6,7.4 0,6 4.6,4.6 Z"), Fill = Brushes.White, Width = 11*scale, Height = 11*scale, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,5*scale,0) });
      row.Children.Add(new TextBlock { Text = "Premium", FontSize = 12*scale, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
      var badge = new Border { Background = fill, CornerRadius = new CornerRadius(9*scale), Padding = new Thickness(8*scale, 2*scale, 10*scale, 3*scale), Margin = new Thickness(0,2,0,0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, Child = row, Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 10, ShadowDepth = 0, Opacity = .55, Color = Color.FromRgb(140, 123, 255) } };
      AutomationProperties.SetName(badge, "Premium");
      return badge;
    }
    private void RenderMarket() {
      // All cards are rebuilt on every call, so per-card state lives only in marketSku,
      // marketFeedback and the item data.
      var panel = Find<UniformGrid>("MarketCards"); panel.Children.Clear();
      bool category = marketGroup == null; bool pips = marketGroup == "PIP";
      RefreshPipControls(pips);
      Find<UniformGrid>("MarketCategories").Visibility = category ? Visibility.Visible : Visibility.Collapsed;
      Find<Button>("CursorStyle").Visibility = Visibility.Collapsed;
      Find<Button>("MarketBack").Visibility = category ? Visibility.Collapsed : Visibility.Visible;
      Find<TextBlock>("MarketHeading").Text = category ? T("Market") : T("Market" + marketGroup);
      MarketItem[] products = Products();
      // The cursor group keeps the panel visible even with no products, because the standard
      // pointer card is always added.
      panel.Visibility = products.Length > 0 || marketGroup == "CURSOR" ? Visibility.Visible : Visibility.Collapsed;
      if (marketGroup == "CURSOR") panel.Children.Add(StandardPointerCard(panel));
      foreach (var item in products) {
        var stack = new StackPanel();
        // Cards are locked for unowned items unless CheckingCollection is true.
        bool locked = !CheckingCollection() && !Owned(item);
        var art = new Image { Source = Concealed(item) ? null : CatalogArt(item.sku, false), Height = item.category == "SNOWPLOW" ? 112 : 96, Stretch = Stretch.Uniform, Margin = new Thickness(0,0,0,5) };
        RenderOptions.SetBitmapScalingMode(art, BitmapScalingMode.HighQuality);
        var artwork = new Grid(); artwork.Children.Add(art);
        if (art.Source == null) {
          // With no art (concealed item or missing image), a locked card shows a centred lock
          // instead. It is larger and more opaque for concealed items.
          if (locked)
            artwork.Children.Add(new Image { Source = (System.Windows.Media.ImageSource)Panel.FindResource("WinterLock"), Width = Concealed(item) ? 46 : 32, Height = Concealed(item) ? 46 : 32, Opacity = Concealed(item) ? .95 : .6 });
        }
        if (locked && art.Source != null)
          artwork.Children.Add(new Image { Source = (System.Windows.Media.ImageSource)Panel.FindResource("WinterLock"), Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right, IsHitTestVisible = false });
        if (WinterShelf.Position(item) == 5) {
          var badge = PremiumBadge(.9); badge.Margin = new Thickness(-4,-4,0,0); artwork.Children.Add(badge);
          // Premium cards shrink the art to make room for the badge, never below 40: a 96 image
          // becomes 74 and a 112 plow image becomes 90.
          art.Height = Math.Max(40, art.Height - 22); art.Margin = new Thickness(0,22,0,5);
        }
        stack.Children.Add(artwork);
        stack.Children.Add(new TextBlock { Text = ProductName(item), FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        // The price is left out of the status line here, because unowned priced items show it
        // below in larger text.
        stack.Children.Add(new TextBlock { Text = ProductState(item, false), FontSize = 11, Margin = new Thickness(0,5,0,0), Foreground = Brushes.LightSteelBlue, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        if (item.price != null && !Owned(item))
          stack.Children.Add(new TextBlock { Text = ((decimal)item.price.amountMinor / 100m).ToString("0.00") + " " + item.price.currency, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0,5,0,0), TextAlignment = TextAlignment.Center });
        var tile = new Button { Content = stack, MinHeight = 150, Padding = new Thickness(10), Margin = new Thickness(0,0,7,7), Style = (Style)Panel.FindResource("MarketTile") };
        tile.Tag = item;
        if (locked) {
          var reason = LockReason(item);
          // The tooltip is left out under AccountWideLock, but the reason stays in the automation
          // help text.
          if (!AccountWideLock) tile.ToolTip = reason;
          ToolTipService.SetInitialShowDelay(tile, 200);
          AutomationProperties.SetHelpText(tile, reason);
        }
        StyleMarketSelection(tile, item);
        // Concealed items get a group-based automation id, so their sku is not exposed.
        AutomationProperties.SetAutomationId(tile, Concealed(item) ? marketGroup + "-secret" : item.sku);
        AutomationProperties.SetName(tile, ProductName(item) + ". " + ProductState(item));
        tile.Click += (_, _) => SelectMarketTile(panel, item);
        panel.Children.Add(tile);
      }
      RenderProductDetail(SelectedProduct(), category, pips); RenderWinterSet();
      var summary = Find<TextBlock>("MarketStreakSummary"); var p = inventory?.progress;
      // The streak line and gifts button appear only on the category view for a signed-in account
      // that is not Unlicensed.
      summary.Visibility = category && pipAccount is { SignedIn: true, Unlicensed: false } ? Visibility.Visible : Visibility.Collapsed;
      var gifts = Find<Button>("MarketGifts"); gifts.Visibility = summary.Visibility; gifts.Content = T(GiftWaiting ? "GiftsOpenWaiting" : "GiftsButton");
      // Days left is clamped at zero: a streak of 3 with the next milestone at 5 shows 2. No next
      // milestone shows the completion text, and null progress shows the pending text.
      summary.Text = T("MarketStreak") + " · " + (p == null ? T("MarketStreakPending") : p.nextMilestone.HasValue ? string.Format(T("MarketStreakProgress"), p.streakDays, Math.Max(0, p.nextMilestone.Value - p.streakDays)) : T("MarketStreakComplete")) + (inventory != null && inventory.offline ? " · " + T("MarketOffline") : "");
    }
    private void StyleMarketSelection(Button tile, MarketItem item) {
      // A selected card gets the highlighted fill only when the item is owned; the border marks
      // any selection.
      tile.Background = item.sku == marketSku && Owned(item) ? selectedNav : marketTileFill;
      if (item.sku == marketSku) tile.BorderBrush = Brushes.LightSteelBlue; else tile.ClearValue(Control.BorderBrushProperty);
    }
    private void SelectMarketTile(UniformGrid panel, MarketItem product) => SelectMarketCard(panel, product.sku);
    private void SelectMarketCard(UniformGrid panel, string sku) {
      var old = marketSku; marketSku = sku; marketFeedback = null;
      foreach (Button tile in panel.Children) {
        // A tile without a MarketItem tag is the standard pointer card. It is restyled only when
        // it is the old or new selection.
        if (!(tile.Tag is MarketItem product)) { if (old == StandardPointer || marketSku == StandardPointer) StyleStandardPointer(tile); continue; }
        // Only the previously selected and newly selected cards are restyled, instead of
        // rebuilding the panel.
        if (product.sku == old || product.sku == marketSku) StyleMarketSelection(tile, product);
      }
      RenderProductDetail(SelectedProduct(), false, false);
      Find<ScrollViewer>("MarketPage").ScrollToTop();
    }
    /// <summary>
    /// The standard pointer counts as active when the system-cursor preference is set or no cursor
    /// item is active.
    /// </summary>
    private bool StandardPointerActive() => prefs.SystemCursor || ActiveWinterItem("CURSOR") == null;
    private Button StandardPointerCard(UniformGrid panel) {
      var stack = new StackPanel();
      var art = new Image { Source = SystemArrow(), Height = 96, Stretch = Stretch.Uniform, Margin = new Thickness(0,0,0,5) };
      RenderOptions.SetBitmapScalingMode(art, BitmapScalingMode.HighQuality);
      stack.Children.Add(art);
      string state = T(StandardPointerActive() ? "MarketWearing" : "SystemCursorFree");
      stack.Children.Add(new TextBlock { Text = T("SystemCursor"), FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
      stack.Children.Add(new TextBlock { Text = state, FontSize = 11, Margin = new Thickness(0,5,0,0), Foreground = Brushes.LightSteelBlue, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
      var tile = new Button { Tag = StandardPointer, Content = stack, MinHeight = 150, Padding = new Thickness(10), Margin = new Thickness(0,0,7,7), Style = (Style)Panel.FindResource("MarketTile") };
      StyleStandardPointer(tile);
      AutomationProperties.SetAutomationId(tile, "market-standard-pointer");
      AutomationProperties.SetName(tile, T("SystemCursor") + ". " + state);
      tile.Click += (_, _) => SelectMarketCard(panel, StandardPointer);
      return tile;
    }
    private void StyleStandardPointer(Button tile) {
      bool on = marketSku == StandardPointer;
      tile.Background = on ? selectedNav : marketTileFill;
      if (on) tile.BorderBrush = Brushes.LightSteelBlue; else tile.ClearValue(Control.BorderBrushProperty);
    }
    private void RenderStandardPointerDetail() {
      Find<Border>("MarketDetail").Visibility = Visibility.Visible;
      Find<Button>("MarketPipPreview").Visibility = Visibility.Collapsed;
      Find<TextBlock>("MarketName").Text = T("SystemCursor");
      Find<TextBlock>("MarketStatus").Text = T("SystemCursorInfo");
      Find<Button>("MarketTry").Visibility = Visibility.Collapsed;
      Find<Image>("MarketHeroArt").Source = SystemArrow();
      var hero = Find<Image>("MarketHeroLock"); hero.ToolTip = null; hero.Visibility = Visibility.Collapsed;
      Find<Button>("BuyMarket").Visibility = Visibility.Collapsed;
      bool active = StandardPointerActive();
      var button = Find<Button>("MarketEquip"); button.Visibility = Visibility.Visible;
      // Enabled when the standard pointer is inactive, so it can be switched on. It is also
      // enabled when the system cursor is overriding an active cursor item, so it can be switched
      // off. It is disabled when no cursor item exists to return to.
      button.IsEnabled = MarketUsable && (!active || (prefs.SystemCursor && ActiveWinterItem("CURSOR") != null)); button.Content = T(active ? "MarketRemove" : "MarketEquip");
      var feedback = Find<TextBlock>("MarketFeedback"); feedback.Text = marketFeedback == null ? "" : T(marketFeedback); feedback.Visibility = marketFeedback == null ? Visibility.Collapsed : Visibility.Visible;
      Find<Button>("MarketRetry").Visibility = Visibility.Collapsed; Find<Button>("MarketSignIn").Visibility = Visibility.Collapsed;
      Find<TextBlock>("MarketProfileItems").Visibility = Visibility.Collapsed;
    }
    private void UseStandardPointer(bool on) {
      if (!MarketUsable) return;
      prefs.SystemCursor = on; MarkSettings();
      // -1 selects the standard pointer. When switching off, the active cursor is looked up in
      // pointerSkus, giving -1 if its sku is missing. It is applied only if its icon is loaded.
      if (on) ApplyCursorChoice(-1);
      else {
        var equipped = ActiveWinterItem("CURSOR");
        int choice = equipped == null ? -1 : Array.IndexOf(pointerSkus, equipped.sku);
        if (choice >= 0 && cursorIcons[choice] != null) ApplyCursorChoice(choice);
      }
      // Sets the saved message before re-rendering so the rebuilt detail panel can show it.
      marketFeedback = "MarketSaved"; RenderMarket();
    }
  }
}
