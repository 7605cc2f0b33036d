/*
 * Draws a vector envelope icon, runs a paged guided tour, and once a day picks at most one overlay
 * that may offer a gift. It also restores and saves snowmen per display as fractions of the
 * display area and of MaxRadius, and fills the account's device list asynchronously. The shared
 * static tables of brushes, keys and localized names are used across the Studio class. Tour state
 * lives in tourPage, where -1 is the welcome page and 0 onward index tourKeys. RestoreToys sets
 * nextGiftCheck to DateTime.MinValue so the next RefreshGiftDate recomputes gift eligibility.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PeldaRo {
 sealed partial class Studio:IDisposable {
  /// <summary>
  /// Builds a frozen drawing: a rounded envelope body with a V-shaped flap, and a red circle of
  /// radius 8 at (32,37) on the flap's tip. Three white strokes cross at the circle's centre.
  /// Freezing makes the image read-only, so it can be shared between elements and threads.
  /// </summary>
  static ImageSource Envelope() {
   var g=new DrawingGroup();
   var fill=new SolidColorBrush(Color.FromRgb(255,253,247));
   var ink=new Pen(new SolidColorBrush(Color.FromRgb(140,170,176)),2){LineJoin=PenLineJoin.Round};
   g.Children.Add(new GeometryDrawing(fill,ink,new RectangleGeometry(new Rect(4,14,56,38),4,4)));
   g.Children.Add(new GeometryDrawing(null,ink,Geometry.Parse("M6,17 L32,37 L58,17")));
   g.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(217,71,63)),null,new EllipseGeometry(new Point(32,37),8,8)));
   var motif=new Pen(Brushes.White,1.4){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};
   g.Children.Add(new GeometryDrawing(null,motif,Geometry.Parse("M32,32.5 L32,41.5 M28.1,34.75 L35.9,39.25 M28.1,39.25 L35.9,34.75")));
   var image=new DrawingImage(g);
   image.Freeze();
   return image;
  }
  void InitGuide() {
   Find<Button>("TourClose").Click+=(s,e)=>CloseTour();
   // On the last page (index 8 of the 9 tourKeys) Next closes the card. From the welcome page (-1)
   // it opens page 0.
   Find<Button>("TourNext").Click+=(s,e)=>{if(tourPage==tourKeys.Length-1)CloseTour();else Tour(tourPage+1);};
   // The welcome card appears only while the tour is unseen and the Snow preference is on.
   if(!prefs.TourSeen && prefs.Snow)Tour(-1);
  }
  /// <summary>
  /// Fills the tour card for a page. Index -1 shows the "Welcome" texts and "welcome" art, with no
  /// counter or dots and a "ShowTour" button. For example, index 2 shows "3 / 9" and a wide third
  /// dot, and the last index labels Next "Done".
  /// </summary>
  void Tour(int index) {
   tourPage=index;
   Find<Border>("TourCard").Visibility=Visibility.Visible;
   var key=index<0?"Welcome":tourKeys[index];
   var pages=tourKeys.Length;
   Find<TextBlock>("TourTitle").Text=T(key);
   Find<TextBlock>("TourBody").Text=T(key+"Info");
   Find<TextBlock>("TourCount").Text=index<0?"":index+1+" / "+pages;
   Find<TextBlock>("TourFrom").Text=T("TourFrom");
   var dots=Find<StackPanel>("TourDots");
   dots.Children.Clear();
   // Rebuilds the dots on every call. The current page's dot is 18 wide and blue, and the others
   // are 7 wide and pale.
   if(index>=0)for(int i=0;i<pages;i++)dots.Children.Add(new Border{Height=7,Width=i==index?18:7,CornerRadius=new CornerRadius(3.5),Margin=new Thickness(0,0,5,0),Background=new SolidColorBrush(i==index?Color.FromRgb(41,105,212):Color.FromRgb(201,216,220))});
   AutomationProperties.SetName(dots,index<0?"":index+1+" / "+pages);
   Find<Image>("TourArt").Source=TourPicture(index<0?"welcome":tourArt[index]);
   Find<Button>("TourNext").Content=T(index<0?"ShowTour":index==pages-1?"Done":"Continue");
   Find<Button>("TourClose").Content=T("Dismiss");
   Find<Button>("TourClose").ToolTip=T("Dismiss");
  }
  void CloseTour() {
   Find<Border>("TourCard").Visibility=Visibility.Collapsed;
   // Navigation buttons are compared by brush reference. If the guide section is still marked as
   // selected, the selection moves to Effects before the card goes away.
   if(Find<Button>("GuideNav").Background==selectedNav)MarkSection("Effects");
   prefs.TourSeen=true;
   MarkSettings();
  }
  /// <summary>
  /// Uses the invariant culture, so the yyyy-MM-dd text does not depend on the user's locale or
  /// calendar.
  /// </summary>
  static string Today() { return DateTime.Today.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture); }
  void RefreshGiftDate() {
   var now=DateTime.Now;
   // Skips only while the next check is still ahead and no more than a day away. Example: check
   // due at midnight and now 15:00 gives a 9-hour gap, so it returns. If the clock is moved back
   // two days, the gap exceeds a day and the choice is made again.
   if(now<nextGiftCheck && nextGiftCheck-now<=TimeSpan.FromDays(1))return;
   nextGiftCheck=now.Date.AddDays(1);
   // Awake overlays are preferred. If every overlay is sleeping, all of them are candidates again.
   var choices=overlays.FindAll(o=>!o.View.Sleeping);
   if(choices.Count==0)choices=overlays;
   // A screen that already holds a daily gift keeps it. Otherwise one candidate is picked at
   // random.
   var giftScreen=choices.Find(o=>o.View.World.DailyGift!=null);
   if(giftScreen==null && choices.Count>0)giftScreen=choices[visitRandom.Next(choices.Count)];
   // Every overlay's NextGiftDay is reset. Only the chosen overlay gets GiftAllowed, and only when
   // the account and an online inventory exist, the inventory belongs to the current profile, and
   // PresentWinterDay accepts the progress. That overlay is then hurried.
   foreach(var o in overlays){o.View.World.NextGiftDay=0;o.View.World.GiftAllowed=o==giftScreen && pipAccount!=null && inventory!=null && !inventory.offline && inventoryOwner==pipAccount.Profile && pipAccount.PresentWinterDay(inventory.progress);if(o.View.World.GiftAllowed)o.View.World.HurryGift(); }
   PromptGiftInWindow();
  }
  /// <summary>
  /// Copies display identity onto the overlay, clears its gift flag, and forces a gift recheck. It
  /// then re-adds saved snowmen for that display.
  /// </summary>
  void RestoreToys(Overlay o,Native.Display screen) {
   o.DisplayName=screen.DeviceName;o.Primary=screen.Primary;
   var d=o.View.World;d.IsPrimary=screen.Primary;d.GiftAllowed=false;nextGiftCheck=DateTime.MinValue;
   d.OpenGift=()=>{
    // Returns -1 when the gift cannot be opened. After a successful MarkWinterDayShown it disables
    // gifts on all overlays and returns 0.
    if(pipAccount==null || inventory==null || inventory.offline || pipAccount.Profile!=inventoryOwner || !pipAccount.MarkWinterDayShown(inventory.progress))return -1;
    foreach(var other in overlays)other.View.World.GiftAllowed=false;
    // Showing the gifts is queued at Background priority and skipped if the studio has been
    // disposed by the time it runs.
    app.Dispatcher.BeginInvoke(new Action(()=>{if(!disposed){Show();ShowGifts(true);}}),DispatcherPriority.Background);
    return 0;
   };
   // Only entries for this display whose X and Y both lie in [0,1] are restored.
   if(prefs.Snowmen!=null)foreach(var s in prefs.Snowmen)if(s.Display==o.DisplayName && Finite01(s.X) && Finite01(s.Y)){
    // Radius is stored as a fraction of MaxRadius. A zero or out-of-range value falls back to the
    // full MaxRadius.
    var radius=s.Radius>0 && Finite01(s.Radius)?s.Radius*d.MaxRadius:d.MaxRadius;var ball=Ball.Three(radius);
    // Valid Layers replace Above with absolute sizes. Otherwise the Middle and Head fractions
    // scale the first two Above slots relative to the radius.
    if(s.Layers!=null && s.Layers.Length>0 && s.Layers.All(v=>v>0 && Finite01(v))){ball.Above.Clear();foreach(var v in s.Layers)ball.Above.Add(v*d.MaxRadius);}
    else{if(s.Middle>0 && Finite01(s.Middle))ball.Above[0]=radius*s.Middle;if(s.Head>0 && Finite01(s.Head))ball.Above[1]=radius*s.Head;}
    // Example: X 0.5 on a width of 1921 gives 960. With height 1081 and radius 100, Y 1 gives
    // min(981,1080) = 981, so the ball stays above the bottom edge.
    ball.X=s.X*(o.Area.Width-1);ball.Y=Math.Min(o.Area.Height-radius,s.Y*(o.Area.Height-1));
    d.Balls.Add(ball);
    // Stops once the world holds 8 balls, counting any that were already there.
    if(d.Balls.Count>=8)break;
   }
  }
  /// <summary>
  /// Inclusive range check on [0,1]. NaN fails both comparisons and so is rejected.
  /// </summary>
  static bool Finite01(double v) { return v>=0 && v<=1; }
  void SaveToys() {
   // With no overlays, the saved list is left untouched.
   if(overlays.Count==0)return;
   // Entries for displays not currently shown are kept. Entries for shown displays are rebuilt
   // from their live balls.
   var keep=prefs.Snowmen==null?new List<SavedSnowman>():prefs.Snowmen.Where(s=>!overlays.Any(o=>o.DisplayName==s.Display)).ToList();
   // Saves only finished balls that are not previews or corner balls. It stores the inverse of
   // RestoreToys' scaling, with X and Y clamped to [0,1].
   foreach(var o in overlays)foreach(var b in o.View.World.Balls)if(b.Finished && !b.Preview && !b.FromCorner)keep.Add(new SavedSnowman{Display=o.DisplayName,Radius=b.Radius/o.View.World.MaxRadius,Layers=b.Above.Select(v=>v/o.View.World.MaxRadius).ToArray(),Middle=b.MiddleRadius/b.Radius,Head=b.HeadRadius/b.Radius,X=Math.Max(0,Math.Min(1,b.X/(o.Area.Width-1))),Y=Math.Max(0,Math.Min(1,b.Y/(o.Area.Height-1)))});
   prefs.Snowmen=keep;
  }
  void ReportDownloadPercent(int p) {
   // Sets the percent and refreshes labels on Panel's dispatcher thread.
   Panel.Dispatcher.BeginInvoke(new Action(()=>{downloadPercent=p;UpdateLabels();}));
  }
  static LocalUpdate FindLocalUpdate() { return LocalUpdate.Find(LocalUpdate.Root, LocalUpdate.Installed); }
  async void RefreshDevices() {
   var owner=pipAccount;
   // Each call bumps deviceGeneration, so a slower earlier read that finishes later is discarded.
   var generation=++deviceGeneration;
   var target=Find<StackPanel>("ProfileDeviceList");
   target.Children.Clear();
   // The && binds tighter, so this returns when there is no account, no sign-in, or neither a
   // current base license nor a device problem.
   if(owner==null || !owner.SignedIn || !owner.BaseLicenseCurrent && owner.DeviceProblem==null)return;
   try {
    var devices=await owner.ReadDevices();
    // Discards the result if a newer refresh started, the account changed, or the studio was
    // disposed while awaiting.
    if(generation!=deviceGeneration || owner!=pipAccount || disposed)return;
    // PLAN_2 allows 3 devices and any other plan 1. A verified plan takes precedence over the plan
    // code.
    int cap=(owner.VerifiedPlan??owner.PlanCode)=="PLAN_2"?3:1;
    Find<TextBlock>("DeviceCount").Text=string.Format(T("DeviceUsage"),devices.Length,cap);
    foreach(var device in devices){
     var row=new DockPanel{Margin=new Thickness(0,5,0,5)};
     var button=new Button{Content=T("DetachDevice"),HorizontalAlignment=HorizontalAlignment.Right,Padding=new Thickness(10,4,10,4)};
     AutomationProperties.SetName(button,T("DetachDevice")+" · "+device.label);
     DockPanel.SetDock(button,Dock.Right);row.Children.Add(button);
     // The handler captures this iteration's device and the owner from when the read began.
     button.Click+=(s,e)=>ShowDetach(owner,device);
     row.Children.Add(new TextBlock{Text=device.label+" · "+device.platform + (device.deviceId==owner.DeviceId?" · "+T("ThisDevice"):""),TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center});
     target.Children.Add(row);
    }
   } catch(Exception) {
    // The error text is added only if this refresh is still the current one.
    if(owner==pipAccount && generation==deviceGeneration)target.Children.Add(new TextBlock{Text=T("DeviceListError"),TextWrapping=TextWrapping.Wrap});
   }
  }
  static readonly string[] gateErrors={"CodeEmailLimit","ProfileCodeRejected","ProfileCodeNetwork","ProfileCodeRateLimited","ProfileCodeAcceptedSyncFailed","PipAccountError","EmailInvalid","MarketKeyUnavailable","GoogleSignInFailed"};
  sealed class WallpaperJob {
   /// <summary>
   /// Bundles a wallpaper request's target device, choice, account, and its completion, progress,
   /// stop and decline callbacks.
   /// </summary>
   internal string Device;internal WallpaperChoice Choice;internal Action<Exception> Done;internal Action<int> Progress;internal PipCloud Account;internal Action Stop,Decline;
  }
  /// <summary>
  /// Read once at type initialization. It is null when the variable is not set.
  /// </summary>
  static readonly string measureLog=System.Environment.GetEnvironmentVariable("WALLPIP_QA_MEASURE");
  static readonly Brush buyAccent=Frozen(Color.FromRgb(41,105,212));
  static readonly Brush buyAccentMuted=Frozen(Color.FromRgb(58,84,116));
  static readonly string[] PlowKeys={"TrailCat","SnowTruck","IceRover"};
  static readonly string[] modes={"Light","Steady","Heavy"};
  /// <summary>
  /// Parallel to modes: Light 0.46, Steady 1, Heavy 2.1.
  /// </summary>
  static readonly double[] densityLevels={0.46,1,2.1};
  /// <summary>
  /// Not frozen, and used as an identity marker by CloseTour's reference comparison.
  /// </summary>
  static readonly Brush selectedNav=new SolidColorBrush(Color.FromRgb(36,58,89));
  /// <summary>
  /// Parallel to each row of cursorNames, with 7 entries each.
  /// </summary>
  static readonly string[] pointerSkus={"winter.cursor.mitten","winter.cursor.snowball","winter.cursor.snowman-hand","winter.cursor.carrot","winter.cursor.candy-cane","winter.cursor.fir-sprig","winter.cursor.wishing-star"};
  static readonly Brush marketTileFill=new SolidColorBrush(Color.FromRgb(42,67,93));
  static readonly Brush onbInk=Frozen(Color.FromRgb(24,48,79));
  static readonly Brush onbMuted=Frozen(Color.FromRgb(74,91,112));
  static readonly Brush onbDot=Frozen(Color.FromRgb(201,216,236));
  static readonly Brush onbGhostHover=Frozen(Color.FromRgb(226,236,249));
  static readonly Brush onbGhostPressed=Frozen(Color.FromRgb(211,226,245));
  static readonly Brush onbLine=Frozen(Color.FromRgb(208,222,240));
  static readonly Brush onbDotSoft=Frozen(Color.FromArgb(64,24,48,79));
  static readonly Brush onbPillFill=Frozen(Color.FromArgb(150,255,255,255));
  static readonly Brush onbPillLine=Frozen(Color.FromArgb(90,24,48,79));
  static readonly Brush onbFlagEdge=Frozen(Color.FromArgb(40,24,48,79));
  static readonly Brush onbChosen=Frozen(Color.FromRgb(234,242,253));
  static readonly Brush onbPlate=FrozenPlate();
  static readonly Brush onbPlateLine=Frozen(Color.FromRgb(226,234,243));
  /// <summary>
  /// The three visit lengths from PipBehavior, followed by 0.
  /// </summary>
  static readonly int[] pipVisitChoices={PipBehavior.MinVisitMinutes,PipBehavior.DefaultVisitMinutes,PipBehavior.MaxVisitMinutes,0};
  /// <summary>
  /// Three rows, matching the first three LangCodes: ru, uk, en.
  /// </summary>
  static readonly string[][] fittingScenes={new[]{"Метла","Снежный ком","Подарок","Гирлянда","Лёд","Снежная горка"},new[]{"Мітла","Снігова куля","Подарунок","Гірлянда","Крига","Снігова гірка"},new[]{"Snow broom","Snow boulder","Gift","Fairy lights","Ice","Snow hill"}};
  static readonly Brush pipSceneOn=new SolidColorBrush(Color.FromRgb(47,116,224));
  /// <summary>
  /// LangCodes, LangNames and the rows of cursorNames share one order, with 11 entries each.
  /// </summary>
  internal static readonly string[] LangCodes={"ru","uk","en","de","pl","nl","zh","ja","ko","pt","fr"};
  static readonly string[] LangNames={"Русский","Українська","English","Deutsch","Polski","Nederlands","简体中文","日本語","한국어","Português","Français"};
  static readonly string[][] cursorNames={
   new[]{"Варежка Санты","Снежок","Рука снеговика","Морковь","Леденец","Еловая ветка","Звезда желаний"},
   new[]{"Рукавиця Санти","Сніжка","Рука сніговика","Морква","Льодяник","Ялинова гілка","Зірка бажань"},
   new[]{"Santa’s mitten","Snowball","Snowman’s hand","Carrot","Candy cane","Fir sprig","Wishing star"},
   new[]{"Weihnachtsmann-Handschuh","Schneeball","Schneemannhand","Karotte","Zuckerstange","Tannenzweig","Wunschstern"},
   new[]{"Rękawica Mikołaja","Śnieżka","Ręka bałwana","Marchewka","Laska cukrowa","Gałązka jodły","Gwiazda życzeń"},
   new[]{"Want van de Kerstman","Sneeuwbal","Sneeuwpophand","Wortel","Zuurstok","Dennentakje","Wensster"},
   new[]{"圣诞老人的手套","雪球","雪人之手","胡萝卜","拐杖糖","冷杉枝","许愿星"},
   new[]{"サンタの手袋","雪玉","雪だるまの手","にんじん","キャンディケイン","モミの枝","願い星"},
   new[]{"산타 장갑","눈뭉치","눈사람 손","당근","지팡이 사탕","전나무 가지","소원의 별"},
   new[]{"Luva do Papai Noel","Bola de neve","Mão de boneco de neve","Cenoura","Bengala doce","Raminho de pinheiro","Estrela dos desejos"},
   new[]{"Moufle du Père Noël","Boule de neige","Main de bonhomme de neige","Carotte","Sucre d’orge","Brin de sapin","Étoile à vœux"}};
  static readonly string[] supportTopics={"app","bug","license","payment","idea","other"};
  static readonly Brush supportField=Frozen(Color.FromRgb(18,35,58));
  static readonly Brush supportFieldLine=Frozen(Color.FromRgb(58,87,122));
  static readonly Brush supportMuted=Frozen(Color.FromRgb(168,192,218));
  static readonly Brush supportIce=Frozen(Color.FromRgb(192,234,255));
  static readonly Brush supportMine=Frozen(Color.FromRgb(36,74,122));
  static readonly Brush supportTheirs=Frozen(Color.FromRgb(28,48,74));
  /// <summary>
  /// A folder under the user's temp path. It is only computed here, not created.
  /// </summary>
  static readonly string supportShotFolder=Path.Combine(Path.GetTempPath(),"Wallpip-support");
  static readonly string[] systemSections={"General","Monitors","Account","Support"};
  static readonly Brush payInk=Frozen(Color.FromRgb(24,48,79));
  static readonly Brush payMuted=Frozen(Color.FromRgb(74,91,112));
  static readonly Brush paySoft=Frozen(Color.FromRgb(107,124,146));
  static readonly Brush payBlue=Frozen(Color.FromRgb(47,116,224));
  static readonly Brush payBlueHover=Frozen(Color.FromRgb(70,138,245));
  static readonly Brush payBluePressed=Frozen(Color.FromRgb(37,96,194));
  static readonly Brush payCrossBg=Frozen(Color.FromRgb(241,245,250));
  static readonly Brush payCross=Frozen(Color.FromRgb(138,153,173));
  static readonly Brush payCrossHover=Frozen(Color.FromRgb(225,233,243));
  static readonly Brush payCrossPressed=Frozen(Color.FromRgb(208,219,233));
  static readonly Brush updatesMuted=new SolidColorBrush(Color.FromRgb(55,70,91));
  static readonly Brush updatesInk=new SolidColorBrush(Color.FromRgb(22,38,61));
  static readonly string[] WindKeys={"WindLeft","WindDown","WindRight"};
  /// <summary>
  /// Parallel to tourArt, with 9 entries each. Tour indexes both with the same page number.
  /// </summary>
  static readonly string[] tourKeys={"TourTray","Tour0","Tour1","Tour2","Tour3","Tour4","TourPip","TourPipGift","Tour5"};
  static readonly string[] tourArt={"tray","snowman","gift","plow","snowball","yeti","pip","letter","garland"};
  /// <summary>
  /// A single dictionary shared by all Studio instances.
  /// </summary>
  static readonly Dictionary<string,ImageSource> tourPictures=new Dictionary<string,ImageSource>();
 }
}
