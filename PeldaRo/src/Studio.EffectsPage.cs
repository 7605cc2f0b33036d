/*
 * Runs the effects gallery of the studio window. It loads a scene photo sized to the display and
 * plays a small offscreen snow preview. PlayPreview builds a SnowView and Winter world, seeds its
 * snow and starts demoTimer. Each tick of demoTimer calls TickPreview, which steps the world until
 * it goes idle or times out. StopPreview then removes and disposes the view, and page switches
 * call it as well. PreviewEvent sends the same test events to the live overlay on the window's
 * screen. The market helpers decide ownership, lock text and names, and they look up product art,
 * caching decoded bitmaps and grayscale locked copies in marketArt.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace PeldaRo {
    internal sealed partial class Studio : IDisposable {
        void RefreshEffectPhoto() {
            Border photo = Find<Border>("EffectPhoto");
            if (photo.ActualWidth < 1 || photo.ActualHeight < 1) return;
            double dpi = VisualTreeHelper.GetDpi(photo).DpiScaleX;
            // The decode width covers the wider of the box and a 16:9 frame of its height, scaled
            // by DPI. It is rounded up to a multiple of 128 and capped at 2304. For example, a
            // 900x400 box at 1.25 scale gives max(900, 711.1) = 900, then 1125, then ceil(8.79) =
            // 9 steps, so 1152 pixels.
            int width = (int)Math.Min(2304, Math.Ceiling(Math.Max(photo.ActualWidth, photo.ActualHeight * 16 / 9) * dpi / 128) * 128);
            // Because widths are rounded to 128-pixel steps, small resizes inside one step keep
            // the current brush and skip a fresh decode.
            if (photoScene == scene && photoResolution == width) return;
            using (Stream data = Asset("effects/" + files[scene] + ".jpg")) {
                BitmapImage source = new BitmapImage();
                source.BeginInit();
                // OnLoad reads the whole image during EndInit, so the stream can be closed when
                // the using block ends. DecodePixelWidth decodes straight to the computed width
                // instead of the asset's full size.
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.DecodePixelWidth = width;
                source.StreamSource = data;
                source.EndInit();
                source.Freeze();
                ImageBrush brush = new ImageBrush(source) { Stretch = Stretch.UniformToFill };
                brush.Freeze();
                photo.Background = brush;
            }
            // These two values are recorded only after a successful load, so a failed load is
            // retried on the next call.
            photoScene = scene;
            photoResolution = width;
        }

        void StopPreview() {
            demoTimer.Stop();
            // PlayPreview subscribes TickPreview again each time it runs, so this unsubscribe
            // keeps a handler from being added twice.
            demoTimer.Tick -= TickPreview;
            if (demoView != null) {
                Find<Grid>("EventStage").Children.Remove(demoView);
                // The SnowView's backend is disposed before the reference is dropped, because each
                // preview creates a new one.
                demoView.Backend.Dispose();
                demoView = null;
            }
            Find<Border>("EventPreview").Visibility = Visibility.Collapsed;
        }

        void PlayPreview(string action, int giftDay = 0, Action opened = null, int? previewPlow = null) {
            StopPreview();
            // The preview world is a fixed 640x250 area. The DisplayScale of 1.35 below sets how
            // large it draws inside that area.
            SnowView view = new SnowView(new System.Drawing.Rectangle(0, 0, 640, 250));
            demoView = view;
            Winter world = view.World;
            world.DisplayScale = 1.35;
            world.GiftAllowed = false;
            world.PlowDesign = previewPlow ?? EffectivePlowDesign();
            world.WinterSkin = WinterSkinEquipped();
            world.OutfitSku = EquippedOutfit();
            // The handles 1 and 2 only identify the preview's edges. PreviewVisit is later given
            // the same yeti handle so the visit targets the ledge edge.
            IntPtr yeti = new IntPtr(1);
            // The ground edge runs from y 237 with height 13, so it ends exactly at the 250-pixel
            // bottom of the area.
            List<Edge> edges = new List<Edge> { new Edge(new IntPtr(2), new System.Drawing.Rectangle(0, 237, 640, 13), true) };
            // The ledge edge is added only for TestYeti, which matches the DemoLedge border being
            // shown only for that action.
            if (action == "TestYeti") edges.Add(new Edge(yeti, new System.Drawing.Rectangle(135, 136, 230, 54), false));
            world.SetEdges(edges);
            // This seeds the snow. Taskbar banks and banks on the area's bottom get the world's
            // starting depth for their capacity. Other banks get a ripple of 2 + 2·sin²(0.15x),
            // which runs from 2 to 4; for example, x = 10 gives about 3.99.
            foreach (Bank bank in world.Banks.Values)
                for (int x = 0; x < bank.Snow.Length; x++)
                    bank.Snow[x] = bank.Taskbar || bank.Y == world.Area.Height ? Winter.StartingGroundDepth(bank.Capacity[x])
                        : 2 + 2 * Math.Pow(Math.Sin(x * .15), 2);
            Grid host = Find<Grid>("EventStage");
            host.Background = new ImageBrush(scenes[scene]) { Stretch = Stretch.UniformToFill };
            Find<Border>("DemoLedge").Visibility = action == "TestYeti"
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            host.Children.Add(view);
            Find<Border>("EventPreview").Visibility = System.Windows.Visibility.Visible;
            Find<TextBlock>("NowPlaying").Text = T(action);
            Find<StackPanel>("PlowChoices").Visibility = Visibility.Collapsed;
            // The plow button that matches the world's design gets the selected brush, and the
            // others get the window background.
            for (int i = 0; i < PlowKeys.Length; i++)
                Find<Button>(PlowKeys[i]).Background = i == world.PlowDesign
                    ? selectedNav : Panel.Background;
            Find<TextBlock>("EventHint").Text = action == "TestGift" ? T("GiftHint") : "";
            Button include = Find<Button>("OpenPreviewGift");
            include.Content = T("OpenGift");
            include.Visibility = action == "TestGift" ? Visibility.Visible : Visibility.Collapsed;
            Find<Button>("EndPreview").ToolTip = T("Dismiss");
            // TickPreview advances demoRoute against demoWorlds, so both must be set before the
            // timer starts.
            demoRoute = new PlowRoute();
            demoWorlds = new[] { world };
            // TestYeti starts a visit to the ledge and TestGift shows the gift with its day and
            // open callback. Any other action asks the route for a plow with a null world.
            if (action == "TestYeti") world.PreviewVisit(yeti);
            else if (action == "TestGift") world.ShowGift(true, giftDay, opened);
            else demoRoute.Request(null);
            demoTime = 0;
            demoWatch.Restart();
            demoTimer.Tick += TickPreview;
            demoTimer.Start();
            // This first tick is called directly so the first frame is presented at once, without
            // waiting for the timer's first interval.
            TickPreview(null, EventArgs.Empty);
        }

        void TickPreview(object sender, EventArgs args) {
            if (demoView == null) return;
            double total = demoWatch.Elapsed.TotalSeconds;
            // The step is capped at 0.06 seconds, so a stalled dispatcher produces one bounded
            // step instead of a large jump.
            double delta = Math.Min(.06, total - demoTime);
            demoTime = total;
            Winter preview = demoView.World;
            System.Windows.Point pointer = Find<Grid>("EventStage").IsMouseOver
                ? Mouse.GetPosition(demoView) : new System.Windows.Point(-1000, -1000);
            preview.Step(delta, pointer, false, prefs.Density);
            demoRoute.Advance(delta, demoWorlds);
            demoView.Present();
            // Since && binds tighter than ||, the preview stops in two cases. One is when it is
            // idle after more than 12 seconds: GiftX negative, no visitor, no plowing and no
            // shots. The other is at 45 seconds or later, but only while no TestGift exists, so a
            // gift test can run past 45 seconds.
            if (preview.GiftX < 0 && !preview.VisitorActive && !preview.Plowing &&
                preview.Shots.Count == 0 && total > 12 || total >= 45 && preview.TestGift == null) StopPreview();
        }

        void PreviewEvent(string action) {
            // The wallpaper and profile pages hide the effects stage, so the gallery is switched
            // back to effects first.
            if (wallpapersPage || Find<ScrollViewer>("ProfilePage").IsVisible) ShowGallery(false);
            Find<Border>("SettingsPane").Visibility = System.Windows.Visibility.Collapsed;
            int day = 0;
            Action opened = null;
            if (action == "TestGift") {
                // Clearing TestGift on every overlay drops any earlier test gift before
                // giftTrial.Invite returns the day and the open callback that both worlds share.
                foreach (Overlay display in overlays) display.View.World.TestGift = null;
                opened = giftTrial.Invite(out day, TestGiftOpened);
            }
            // Only the gift test plays in the embedded preview. The yeti and plow tests run on the
            // real overlay alone, so any running preview is stopped.
            if (action == "TestGift") PlayPreview(action, day, opened);
            else StopPreview();
            // The snow toggle is forced on and refreshed so that the overlay is running to show
            // the test.
            Find<CheckBox>("Snow").IsChecked = true;
            Refresh(null, EventArgs.Empty);
            IntPtr handle = new WindowInteropHelper(Panel).Handle;
            string device = System.Windows.Forms.Screen.FromHandle(handle).DeviceName;
            // The target is the overlay whose device name matches the screen holding this window,
            // with the primary overlay as a fallback. Without either, nothing runs.
            Overlay target = overlays.Find(o => o.DisplayName == device);
            if (target == null) target = overlays.Find(o => o.Primary);
            Overlay testDisplay = target;
            if (testDisplay == null) return;

            Winter realWorld = testDisplay.View.World;
            if (action == "TestGift") realWorld.ShowGift(true, day, opened);
            else if (action == "TestYeti") realWorld.PreviewVisit(handle);
            else plow.Request(realWorld);
        }

        void TestGiftOpened() {
            // Every test gift gets an open request, on the overlays and in the preview, so they
            // all react to one open action.
            foreach (Overlay display in overlays)
                if (display.View.World.TestGift != null)
                    display.View.World.TestGift.OpenRequested = true;
            if (demoView != null && demoView.World.TestGift != null)
                demoView.World.TestGift.OpenRequested = true;
            // The progress hint is written only when the open button was still showing, and the
            // button is hidden at the same time, so a second call leaves the hint as it is.
            if (Find<Button>("OpenPreviewGift").Visibility == Visibility.Visible) {
                Find<Button>("OpenPreviewGift").Visibility = Visibility.Collapsed;
                Find<TextBlock>("EventHint").Text = string.Format(T("TrialProgress"), giftTrial.Opened);
            }
            if (cursorProgress != null) RefreshCursorChoices();
        }

        void InitGallery() {
            for (int i = 0; i < PlowKeys.Length; i++) {
                // The loop variable is copied because a lambda that captured i would see its final
                // value after the loop ends.
                int design = i;
                Find<Button>(PlowKeys[i]).Click += (a, b) => PlayPreview("TestPlow", previewPlow: design);
            }
            Find<Button>("EndPreview").Click += (a, b) => StopPreview();
            Find<Button>("OpenPreviewGift").Click += (a, b) => {
                if (demoView != null && demoView.World.TestGift != null)
                    demoView.World.TestGift.OpenRequested = true;
            };
            Find<Grid>("EventStage").MouseLeftButtonDown += (a, b) => {
                if (demoView != null) demoView.World.ClickGift(Mouse.GetPosition(demoView));
            };
            // Hiding or minimizing the window stops the preview, so its timer does not keep
            // stepping a world nobody sees.
            Panel.IsVisibleChanged += (a, b) => { if (!Panel.IsVisible) StopPreview(); };
            Panel.StateChanged += (a, b) => { if (Panel.WindowState == WindowState.Minimized) StopPreview(); };
            Find<Button>("Effects").Click += (a, b) => ShowGallery(false);
            Find<Button>("Walls").Click += (a, b) => OpenWallpapers();
            Find<Button>("GuideNav").Click += (a, b) => { ShowGallery(false); Tour(0); MarkSection("GuideNav"); };
            ShowGallery(false);
        }

        void ShowGallery(bool wallpapers) {
            // The pip player, the tour, the detail view and the preview are all closed before any
            // page visibility changes.
            ClosePipPlayer();
            if (Find<Border>("TourCard").Visibility == Visibility.Visible) CloseTour();
            CloseDetail();
            StopPreview();
            Find<ScrollViewer>("MarketPage").Visibility = Visibility.Collapsed;
            Find<Button>("MarketNav").Background = System.Windows.Media.Brushes.Transparent;
            wallpapersPage = wallpapers;
            Find<ScrollViewer>("ProfilePage").Visibility = Visibility.Collapsed;
            Find<Button>("ProfileNav").Background = System.Windows.Media.Brushes.Transparent;
            Find<Border>("SettingsPane").Visibility = Visibility.Collapsed;
            Border hero = Find<Border>("Hero");
            Grid bar = Find<Grid>("WallActions");
            // The hero border and the wallpaper action bar are hidden on both pages.
            bar.Visibility = hero.Visibility = System.Windows.Visibility.Collapsed;
            Find<ContentControl>("WallPage").Visibility = wallpapers ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            Find<Grid>("EffectPage").Visibility = wallpapers ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            MarkSection(wallpapers ? "Walls" : "Effects");
        }

        void GalleryLabels() {
            // The wallpaper page is rebuilt when it is showing, so its labels follow the current
            // language.
            if (wallpapersPage) LoadWallPage();
            foreach (string key in PlowKeys)
                Find<Button>(key).Content = T(key);
            foreach (string key in new[] { "Effects", "Walls", "Options", "GuideNav" }) {
                Find<TextBlock>(key + "Label").Text = T(key);
                // Each nav button's automation name is set to the same localized text as its
                // visible label.
                AutomationProperties.SetName(Find<Button>(key), T(key));
            }
            Find<TextBlock>("EffectsHeading").Text = T("Effects");
            Find<TextBlock>("ModeLabel").Text = T("Mode");
            Find<TextBlock>("EffectTitle").Text = T("Snow");
            AutomationProperties.SetName(Find<CheckBox>("Snow"), T("Snow"));
            Find<TextBlock>("EffectHint").Text = T("EffectIntro");
            foreach (string key in modes) Find<RadioButton>(key).Content = T(key);
            MarkPreset();
        }

        /// <summary>
        /// This scans for the density level closest to prefs.Density. The strict comparison keeps
        /// the lower index on ties; for example, with levels 0.5, 1 and 2 and density 1.5, index 1
        /// wins.
        /// </summary>
        int NearestSnowMode() {
            int best = 0;
            for (int i = 1; i < densityLevels.Length; i++)
                if (Math.Abs(prefs.Density - densityLevels[i]) < Math.Abs(prefs.Density - densityLevels[best])) best = i;
            return best;
        }

        void MarkPreset() {
            Find<RadioButton>(modes[NearestSnowMode()]).IsChecked = true;
            Find<CheckBox>("Snow").Content = T(prefs.Snow ? "On" : "Off");
            // When snow is off, the photo is dimmed to 0.66 opacity instead of hidden.
            Find<Border>("EffectPhoto").Opacity = prefs.Snow ? 1 : 0.66;
            UpdatePhotoAnimation();
        }
        /// <summary>
        /// The byte casts keep only the low eight bits after each shift, so 0x102030 gives red
        /// 0x10, green 0x20 and blue 0x30.
        /// </summary>
        static SolidColorBrush Rgb(int c) {
            SolidColorBrush brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(
                (byte)(c >> 16), (byte)(c >> 8), (byte)c));
            brush.Freeze();
            return brush;
        }
        /// <summary>
        /// When vertical is true the colors become equal columns side by side; otherwise they
        /// become equal rows stacked top to bottom, one rectangle per color.
        /// </summary>
        static Grid Stripes(bool vertical, params int[] colors) {
            Grid grid = new Grid();
            for (int i = 0; i < colors.Length; i++) {
                if (vertical) grid.ColumnDefinitions.Add(new ColumnDefinition());
                else grid.RowDefinitions.Add(new RowDefinition());
                Rectangle part = new Rectangle { Fill = Rgb(colors[i]) };
                if (vertical) Grid.SetColumn(part, i);
                else Grid.SetRow(part, i);
                grid.Children.Add(part);
            }
            return grid;
        }
        /// <summary>
        /// Builds a small flag-like picture for a language code from stripes and simple shapes
        /// sized to the 22x15 border that holds it. Unknown codes get a plain gray grid.
        /// </summary>
        static UIElement Flag(string code) {
            switch (code) {
                case "uk": return Stripes(false, 0x0057b7, 0xffd700);
                case "ru": return Stripes(false, 0xffffff, 0x0039a6, 0xd52b1e);
                case "en": return new Grid {Children = {
                    Stripes(false, 0xb22234, 0xffffff, 0xb22234, 0xffffff, 0xb22234, 0xffffff, 0xb22234),
                    new Rectangle {Width = 10, Height = 8, Fill = Rgb(0x3c3b6e),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                        VerticalAlignment = System.Windows.VerticalAlignment.Top}}};
                case "de": return Stripes(false, 0x000000, 0xdd0000, 0xffce00);
                case "pl": return Stripes(false, 0xffffff, 0xdc143c);
                case "nl": return Stripes(false, 0xae1c28, 0xffffff, 0x21468b);
                case "fr": return Stripes(true, 0x0055a4, 0xffffff, 0xef4135);
                case "zh": { var grid = new Grid { Background = Rgb(0xde2910) };
                    grid.Children.Add(new System.Windows.Shapes.Path {
                        Data = Geometry.Parse("M3.5,1.2 L4.2,3.3 L6.4,3.3 L4.6,4.6 L5.3,6.7 L3.5,5.4 L1.7,6.7 L2.4,4.6 L0.6,3.3 L2.8,3.3 Z"),
                        Fill = Rgb(0xffde00), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                        VerticalAlignment = System.Windows.VerticalAlignment.Top,
                        Margin = new System.Windows.Thickness(1.5, 1, 0, 0)});
                    return grid; }
                case "ja": { var grid = new Grid { Background = System.Windows.Media.Brushes.White };
                    grid.Children.Add(new System.Windows.Shapes.Ellipse { Width = 8, Height = 8,
                        Fill = Rgb(0xbc002d) }); return grid; }
                case "ko": { var grid = new Grid { Background = System.Windows.Media.Brushes.White };
                    Grid disc = new Grid { Width = 8, Height = 8 };
                    disc.Children.Add(new System.Windows.Shapes.Path {
                        Data = Geometry.Parse("M0,4 A4,4 0 0 1 8,4 Z"), Fill = Rgb(0xcd2e3a) });
                    disc.Children.Add(new System.Windows.Shapes.Path {
                        Data = Geometry.Parse("M0,4 A4,4 0 0 0 8,4 Z"), Fill = Rgb(0x0047a0) });
                    grid.Children.Add(disc); return grid; }
                case "pt": { var grid = new Grid { Background = Rgb(0x009c3b) };
                    grid.Children.Add(new System.Windows.Shapes.Path {
                        Data = Geometry.Parse("M11,1.5 L20.5,7.5 L11,13.5 L1.5,7.5 Z"),
                        Fill = Rgb(0xffdf00) });
                    grid.Children.Add(new System.Windows.Shapes.Ellipse { Width = 6, Height = 6,
                        Fill = Rgb(0x002776) }); return grid; }
            }
            return new Grid { Background = System.Windows.Media.Brushes.Gray };
        }

        void AddLanguageSegments() {
            WrapPanel panel = Find<WrapPanel>("LangSegments");
            Style style = (Style)Panel.FindResource("SegmentOption");
            // The loop starts at index 3, so the first three entries of LangCodes get no segment
            // from this method. Each button's Tag stores its index as a string.
            for (int i = 3; i < LangCodes.Length; i++) {
                StackPanel content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                content.Children.Add(new Border {
                    Width = 22, Height = 15, CornerRadius = new CornerRadius(3),
                    ClipToBounds = true, Margin = new System.Windows.Thickness(0, 0, 9, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Child = Flag(LangCodes[i])});
                content.Children.Add(new TextBlock { Text = LangNames[i],
                    VerticalAlignment = System.Windows.VerticalAlignment.Center });
                RadioButton choice = new RadioButton {
                    GroupName = "LangChoice", Style = style, Tag = i.ToString(), Content = content
                };
                AutomationProperties.SetAutomationId(choice, "Lang" + LangCodes[i]);
                AutomationProperties.SetName(choice, LangNames[i]);
                panel.Children.Add(choice);
            }
        }

        /// <summary>
        /// The star pointer is renderable only if its cursor icon has loaded. Every other SKU
        /// depends on WinterShelf having a renderer for it.
        /// </summary>
        bool CanRenderProduct(string sku)
        { return sku == StarPointer ? cursorIcons[PointerTrail.StarIndex] != null
            : WinterShelf.HasRenderer(sku); }
        /// <summary>
        /// The inventory counts only when it belongs to the current market account. When pipConfig
        /// is set, it also needs a signed-in, licensed pip account whose profile and wallpaper
        /// scope match the inventory.
        /// </summary>
        bool CurrentInventory()
        {
            return inventory != null && prefs != null && inventoryOwner == prefs.MarketAccount
                && (pipConfig == null || pipAccount != null && pipAccount.SignedIn
                    && pipAccount.BaseLicenseCurrent
                    && pipAccount.Profile == inventoryOwner && pipAccount.WallpaperScope == inventoryScope);
        }
        /// <summary>
        /// True for an owned item in shelf position 5 that has no renderer.
        /// </summary>
        bool MissingOwnedArt(MarketItem item)
        { return item != null && Owned(item) && WinterShelf.Position(item)
            == 5 && !CanRenderProduct(item.sku); }
        bool Owned(MarketItem item)
        { return CurrentInventory() && inventory.collection.items.Contains(item.sku); }
        /// <summary>
        /// True when the inventory does not yet match but the account is signed in and licensed,
        /// which LockReason reports as loading.
        /// </summary>
        bool CheckingCollection()
        { return !CurrentInventory() && pipAccount != null
            && pipAccount.SignedIn && pipAccount.BaseLicenseCurrent; }
        bool AccountWideLock
        { get { return pipConfig != null && (pipAccount == null || !pipAccount.SignedIn
            || !pipAccount.BaseLicenseCurrent); } }
        string LockReason(MarketItem item)
        {
            if (CheckingCollection()) return T("MarketLoading");
            // The checks run in a fixed order. The lock text is the first that applies: loading,
            // sign-in, license, the pip description for a null item, a streak goal for shelf slots
            // 2 and 3, and the product state otherwise.
            if (pipConfig != null && (pipAccount == null || !pipAccount.SignedIn))
                return T("MarketLogin");
            if (pipAccount != null && !pipAccount.BaseLicenseCurrent)
                return T(pipAccount.Unlicensed ? "MarketBuyApp" : "MarketLicenseCheck");
            if (item == null) return T("MarketPipDescription");
            int slot = WinterShelf.Position(item);
            // Slot 2 asks for a 5-day streak; slot 3 asks for GiftCalendarDays.
            if (slot == 2 || slot == 3) return StreakGoal(slot == 2 ? 5 : GiftCalendarDays);
            return ProductState(item, false);
        }
        string StreakGoal(int days)
        {
            // The streak is clamped to the range 0 to days, so a 7-day streak against a 5-day goal
            // shows 5 of 5, and a missing inventory or progress shows 0.
            int current = inventory == null || inventory.progress == null
                ? 0 : Math.Min(days, Math.Max(0, inventory.progress.streakDays));
            return string.Format(T("MarketStreakGoal"), current, days);
        }
        /// <summary>
        /// Shelf position 5 items stay hidden until owned. ProductName then shows the secret label.
        /// </summary>
        bool Concealed(MarketItem item)
        { return WinterShelf.Position(item) == 5 && !Owned(item); }
        MarketItem[] Products()
        {
            // A null marketGroup is passed as an empty string, and a missing inventory passes a
            // null catalog.
            return WinterShelf.Products(marketGroup ?? "", inventory == null ? null : inventory.catalog);
        }
        bool MarketStale(int seconds)
        { return DateTime.UtcNow - marketFetched >= TimeSpan.FromSeconds(seconds); }
        BitmapSource ProductArt(string sku)
        {
            // Sources are tried in order: kit preview, private rigs, the marketArt cache, then
            // bundled assets. Only bitmaps decoded from assets are stored in marketArt.
            BitmapSource directory = SnowmanKit.Preview(sku); if (directory != null) return directory;
            PrivateRigArt tested; if (privateRigs != null && privateRigs.TryGetValue(sku, out tested)) return tested.Preview;
            BitmapSource cached; if (marketArt.TryGetValue(sku, out cached)) return cached;
            if (sku.StartsWith("winter.snowman.", StringComparison.Ordinal)) {
            // The snowman's neutral image is tried before the market-rig preview. Asset may return
            // null, which the null check below handles.
            using (Stream data = Asset("snowmen/" + sku + "/neutral.png")
                ?? Asset("market-rig/" + sku + "-preview.png")) if (data != null) {
                BitmapFrame frame = BitmapFrame.Create(data, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frame.Freeze(); marketArt[sku] = frame; return frame; } }
            // The base snowman reaches the guide image only when neither asset exists, because its
            // SKU also matches the snowman prefix above.
            if (sku == "winter.snowman.base") return Gpu.GuideSnowman;
            int pointer = Array.IndexOf(pointerSkus, sku);
            if (pointer >= 0) return cursorIcons[pointer];
            // The classic and polar plows reuse the first public plow's art.
            if (sku == "winter.plow.classic" || sku == "winter.plow.polar")
                return ProductArt("market-public-plow-1");
            using (Stream data = Asset(sku + ".png")) {
                if (data == null) return null;
                BitmapFrame art = BitmapFrame.Create(data, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                art.Freeze();
                marketArt[sku] = art;
                return art;
            }
        }
        string ProductName(MarketItem item)
        {
            if (Concealed(item)) return T("MarketSecret");
            int slot = WinterShelf.Position(item);
            // Items on the shelf use a label key built from their category and slot; for example,
            // category winter and slot 2 give "Shelfwinter2".
            if (slot > 0) return T("Shelf" + item.category + slot);
            int cursor = Array.IndexOf(pointerSkus, item.sku);
            if (cursor >= 0)
                return cursorNames[language][cursor];
            if (labels.ContainsKey(item.sku)) return T(item.sku);
            return item.title;
        }
        BitmapSource CatalogArt(string sku, bool locked)
        {
            // These four plows map, in order, to public plow art 1 to 4, with the product's own
            // art as the fallback.
            string[] plows = { "winter.plow.classic", "winter.plow.farm-helper",
                "winter.plow.christmas-pickup", "winter.plow.polar-post" };
            int plow = Array.IndexOf(plows, sku);
            BitmapSource original = plow < 0 ? null : ProductArt("market-public-plow-" + (plow + 1));
            if (original == null) original = ProductArt(sku);
            if (!locked || original == null) return original;
            // Gray copies are cached under a "locked:" key, so the locked and unlocked art of one
            // SKU are kept apart.
            BitmapSource art; string key = "locked:" + sku;
            if (marketArt.TryGetValue(key, out art)) return art;
            FormatConvertedBitmap conversion = new FormatConvertedBitmap(original, PixelFormats.Bgra32, null, 0);
            int stride = conversion.PixelWidth * 4;
            byte[] pixels = new byte[stride * conversion.PixelHeight];
            conversion.CopyPixels(pixels, stride, 0);
            for (int offset = 0; offset < pixels.Length; offset += 4) {
                // In Bgra32 the bytes are blue, green and red, weighted 19, 183 and 54. The
                // weights sum to 256, so the shift by 8 divides by it; for example, pure green 255
                // gives 182. Alpha is left unchanged.
                byte gray = (byte)((19 * pixels[offset] + 183 * pixels[offset + 1] + 54 * pixels[offset + 2]) >> 8);
                pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = gray;
            }
            art = BitmapSource.Create(conversion.PixelWidth, conversion.PixelHeight,
                original.DpiX, original.DpiY, PixelFormats.Bgra32, null, pixels, stride);
            art.Freeze(); marketArt[key] = art; return art;
        }
        void PipCover(bool owned)
        {
            UniformGrid categories = Find<UniformGrid>("MarketCategories");
            // The pip cover is the category button tagged "PIP". Without it there is nothing to
            // update.
            Button cover = categories.Children.OfType<Button>().FirstOrDefault(b => (string)b.Tag == "PIP");
            if (cover == null) return;
            MarketCover current = cover.Content as MarketCover;
            Visibility lockIcon = owned || CheckingCollection() ? Visibility.Collapsed : Visibility.Visible;
            cover.ToolTip = lockIcon == Visibility.Visible ? LockReason(null) : null;
            // The cover is rebuilt only when it has no MarketCover or its lock state changed,
            // which avoids making gray art again on every call.
            if (current == null || current.Lock != lockIcon)
                cover.Content = new MarketCover { Art = CatalogArt("pip-portrait", !owned),
                    Lock = lockIcon };
            // When the PIP group is open, its hero image and lock follow the same state as the
            // cover.
            if (marketGroup == "PIP") {
                Find<Image>("MarketHeroArt").Source = CatalogArt("pip-portrait", !owned);
                Find<Image>("MarketHeroLock").Visibility = lockIcon;
            }
        }
        bool Equipped(MarketItem item)
        { string current; return Owned(item) && inventory.collection.equipped.TryGetValue(item.slot, out current) && current == item.sku; }
        MarketItem ActiveWinterItem(string category)
        {
            if (inventory == null) return null;
            IEnumerable<MarketItem> products = inventory.catalog.Where(p => p.category == category
                && Owned(p) && WinterShelf.OnShelf(p.sku));
            // The equipped owned shelf item in the category wins. Otherwise it is the owned item
            // at shelf position 1, or null. The query is lazy and runs once per FirstOrDefault.
            return products.FirstOrDefault(Equipped) ?? products.FirstOrDefault(p =>
                WinterShelf.Position(p) == 1);
        }
    }
}
