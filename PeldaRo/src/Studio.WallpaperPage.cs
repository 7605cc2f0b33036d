/*
 * Runs the studio's wallpaper picker page and a few small visual helpers. LoadWallPage rebuilds
 * the page from a XAML asset, with one button per display target and one card per scene. A card
 * click starts a single WallpaperJob on a background task. The task installs the scene on each
 * display, using access objects that recheck the account on the UI dispatcher. A UI-thread
 * continuation then restores the page or reports why it stopped. wallRevision, wallTarget,
 * activeWallpaperJob and the requested* fields are the state shared between these methods.
 * WallpaperLogin must run before WallpaperAccountUpdated can resume a request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WinFormsKeys = System.Windows.Forms.Keys;
using Keys = System.Windows.Input.Key;
using Keyboard = System.Windows.Input.Keyboard;
using Cursors = System.Windows.Input.Cursors;
using Clipboard = System.Windows.Clipboard;
using Binding = System.Windows.Data.Binding;
using BindingMode = System.Windows.Data.BindingMode;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace PeldaRo {
 internal sealed partial class Studio : IDisposable {
  /// <summary>
  /// Captures the account and its wallpaper scope at call time, so current() turns false once the
  /// studio is disposed, the account is swapped, the scope changes or the licence lapses. It throws
  /// if another account owns the active job. Every callback marshals to the dispatcher because
  /// installs call it from a worker thread.
  /// </summary>
  WallpaperAccess WallpaperAuthorization()=>app.Dispatcher.Invoke(()=>{
      PipCloud owner=pipAccount;
      if(activeWallpaperJob!=null&&!ReferenceEquals(activeWallpaperJob.Account,owner))throw new UnauthorizedAccessException();
      if(disposed||owner==null||!owner.BaseLicenseCurrent)throw new UnauthorizedAccessException();
      string scope=owner.WallpaperScope; Func<bool> current=()=>!disposed&&ReferenceEquals(owner,pipAccount)&&scope==owner.WallpaperScope&&owner.BaseLicenseCurrent;
      WallpaperJob job=activeWallpaperJob;
      // CanUse checks HasShutdownStarted before calling Invoke, so it never waits on a dispatcher
      // that is closing.
      return new WallpaperAccess{Account=scope,CanUse=()=>!app.Dispatcher.HasShutdownStarted&&app.Dispatcher.Invoke(current),
       DownloadProgress=percent=>{if(job!=null&&job.Progress!=null&&!app.Dispatcher.HasShutdownStarted)app.Dispatcher.BeginInvoke((Action)(()=>{if(ReferenceEquals(job,activeWallpaperJob)&&current())job.Progress(percent);}));},
       Denied=status=>app.Dispatcher.Invoke((Action)(()=>{if(current())owner.RejectWallpaperAccess(status);})),
       Manifest=()=>app.Dispatcher.Invoke(()=>current()?owner.WallpaperCatalog():throw new UnauthorizedAccessException()).GetAwaiter().GetResult(),
       ObjectRequest=hash=>app.Dispatcher.Invoke(()=>current()?owner.WallpaperRequest(hash):throw new UnauthorizedAccessException()).GetAwaiter().GetResult()
      };
  });
  /// <summary>
  /// Resumes a scene request saved by WallpaperLogin, but only once the licence is current and the
  /// market profile still matches the one recorded. The request fields are cleared before the page
  /// opens, so this path runs at most once per request.
  /// </summary>
  void WallpaperAccountUpdated(){
   if(requestedWallpaper!=null&&pipAccount!=null&&pipAccount.BaseLicenseCurrent&&requestedProfile==prefs.MarketAccount){string sceneId=requestedWallpaper,display=requestedDisplay;requestedWallpaper=requestedDisplay=requestedProfile=null;wallTarget=display;OpenWallpapers();
    // LoadWallPage resets wallTarget to null when the requested display has gone. In that case the
    // auto-click is skipped.
    if(display!=wallTarget)return;
    Grid page=(Grid)Find<ContentControl>("WallPage").Content; UniformGrid grid=(UniformGrid)page.FindName("Cards");
    // Raises Click on the matching card, so the resumed request takes the same install path as a
    // user click.
    foreach(Button b in grid.Children)if((string)b.Tag==sceneId){b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));break;}
    return;
   }
   if(wallpapersPage&&requestedWallpaper==null)LoadWallPage();
   if(pipAccount!=null&&pipAccount.BaseLicenseCurrent)QueueWallpaper(null);
  }
  /// <summary>
  /// Shows a borderless modal owned by Panel and returns true only when Yes was clicked. No,
  /// Cancel/Escape or closing the window leaves yes false. It returns false without showing
  /// anything when the studio is disposed or the panel is hidden.
  /// </summary>
  bool ConfirmWallpaper(string sceneName){
   if(disposed||Panel==null||!Panel.IsVisible)return false;
   bool yes=false;
   Window dialog=new Window{Title=T("WallConfirm"),WindowStartupLocation=WindowStartupLocation.CenterOwner,Owner=Panel,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,AllowsTransparency=true,ShowInTaskbar=false,Background=Brushes.Transparent,Width=Math.Min(420,SystemParameters.WorkArea.Width),SizeToContent=SizeToContent.Height,FontFamily=Panel.FontFamily,Foreground=Panel.Foreground};
   StackPanel contents=new StackPanel();
   dialog.Content=new Border{CornerRadius=new CornerRadius(20),Background=Panel.Background,BorderThickness=new Thickness(1),BorderBrush=selectedNav,Padding=new Thickness(22),Child=contents};
   Style buttonStyle=(Style)Panel.FindResource(typeof(Button));
   contents.Children.Add(new TextBlock{Text=T("WallConfirm"),TextWrapping=TextWrapping.Wrap,FontFamily=(FontFamily)Panel.FindResource("WinterDisplay"),FontSize=20,FontWeight=FontWeights.Bold});
   contents.Children.Add(new TextBlock{Text=sceneName,TextWrapping=TextWrapping.Wrap,FontSize=14,Foreground=Brushes.LightSteelBlue,Margin=new Thickness(0,6,0,18)});
   StackPanel buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};contents.Children.Add(buttons);
   Button no=new Button{Style=buttonStyle,Content=T("WallConfirmNo"),Padding=new Thickness(20,9,20,9),Margin=new Thickness(0,0,10,0),IsCancel=true,Background=selectedNav};
   Button fetch=new Button{Style=buttonStyle,Content=T("WallConfirmYes"),Padding=new Thickness(24,9,24,9),IsDefault=true,Background=buyAccent};
   AutomationProperties.SetAutomationId(no,"WallConfirmNo");AutomationProperties.SetAutomationId(fetch,"WallConfirmYes");
   no.Click+=(sender,args)=>dialog.Close();
   fetch.Click+=(sender,args)=>{yes=true;dialog.Close();};
   buttons.Children.Add(no);buttons.Children.Add(fetch);
   // Initial focus starts on No.
   dialog.Loaded+=(sender,args)=>no.Focus();
   dialog.ShowDialog();return yes;
  }
  /// <summary>
  /// Records the wanted scene and display, tied to the current market profile, and then opens the
  /// profile page. WallpaperAccountUpdated picks the request up later.
  /// </summary>
  void WallpaperLogin(string sceneId,string display){
   requestedWallpaper=sceneId;requestedDisplay=display;requestedProfile=prefs.MarketAccount;
   Find<Button>("ProfileNav").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
  }
  void OpenWallpapers(){ShowGallery(true);LoadWallPage();}
  void LoadWallPage(){
   // Each call loads a fresh page and replaces the old one. Bumping wallRevision lets a running
   // job's continuation tell that its page is stale.
   Grid page;using(Stream s=Asset("WallpaperPicker.xaml"))page=(Grid)XamlReader.Load(s);Find<ContentControl>("WallPage").Content=page;int revision=++wallRevision;
   ((TextBlock)page.FindName("Heading")).Text=T("Walls");
   TextBlock status=(TextBlock)page.FindName("Status");WrapPanel targets=(WrapPanel)page.FindName("Targets");UniformGrid cards=(UniformGrid)page.FindName("Cards");
   List<WallpaperDisplay> displays=Wallpapers.Displays();
   if(!displays.Any(d=>d.Id==wallTarget))wallTarget=null;
   // Reads the saved choice for each targeted display. If any targeted display differs in scene
   // from the first, current becomes blank so that no card is marked. For example, two displays
   // showing scenes A and B give a blank choice.
   WallpaperChoice[] choices=displays.Where(d=>wallTarget==null||wallTarget==d.Id).Select(d=>Wallpapers.Selection(data,d.Id)).ToArray();
   WallpaperChoice current=choices.FirstOrDefault()??new WallpaperChoice();
   if(choices.Any(c=>c.Scene!=current.Scene))current=new WallpaperChoice();
   // Starting at -1 adds an "all" button with a null id first. Display 0 then becomes "Screen 1",
   // with a tooltip such as "Screen 1 · 1920×1080".
   for(int i=-1;i<displays.Count;i++){WallpaperDisplay d=i<0?null:displays[i];string id=d==null?null:d.Id,name=d==null?T("WallAll"):T("WallScreen")+" "+(i+1),label=d==null?name:name+" · "+d.Width+"×"+d.Height;Button button=new Button{Tag=id,ToolTip=label,FontSize=12,Padding=new Thickness(9,5,9,5),Margin=new Thickness(2),Background=id==wallTarget?selectedNav:Brushes.Transparent};
    StackPanel content=new StackPanel{Orientation=Orientation.Horizontal};
    // The icon is 16×10 for landscape or square displays and 9×14 for portrait ones.
    if(d!=null){bool wide=d.Width>=d.Height;content.Children.Add(new Border{Width=wide?16:9,Height=wide?10:14,CornerRadius=new CornerRadius(2),BorderThickness=new Thickness(1.5),BorderBrush=Brushes.LightSteelBlue,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,6,0)});}
    // Picking a target only stores it and rebuilds the page, which re-derives current for the new
    // target.
    content.Children.Add(new TextBlock{Text=name});button.Content=content;AutomationProperties.SetName(button,label);AutomationProperties.SetItemStatus(button,id==wallTarget?"✓":"");button.Click+=(sender,args)=>{wallTarget=id;LoadWallPage();};targets.Children.Add(button);}
   bool live=pipAccount!=null&&pipAccount.BaseLicenseCurrent;
   // Status order: licensed account, then no service config, then signed in without a purchase,
   // then not signed in.
   status.Text=T(live?"WallSelect":pipConfig==null?"WallServiceUnavailable":pipAccount!=null&&pipAccount.SignedIn?"WallProfileBuy":"WallProfileSignIn");
   // Retry hides itself, rebuilds the page and queues the wallpaper again.
   Button retryButton=(Button)page.FindName("Retry");retryButton.Click+=(sender,args)=>{retryButton.Visibility=Visibility.Collapsed;LoadWallPage();QueueWallpaper(null);};
   int pending=0;
   foreach(string id in Wallpapers.Collection){int index=Array.IndexOf(files,id);Grid art=new Grid();
    art.Children.Add(new Border{CornerRadius=new CornerRadius(13),Background=new ImageBrush(scenes[index]){Stretch=Stretch.UniformToFill}});
    LinearGradientBrush shade=new LinearGradientBrush{StartPoint=new Point(0,0),EndPoint=new Point(0,1)};shade.GradientStops.Add(new GradientStop(Colors.Transparent,.45));shade.GradientStops.Add(new GradientStop(Color.FromArgb(220,9,19,36),1));
    art.Children.Add(new Border{CornerRadius=new CornerRadius(13),Background=shade});
    art.Children.Add(new TextBlock{Text=T(id),FontSize=15,FontWeight=FontWeights.SemiBold,Foreground=Brushes.White,Margin=new Thickness(12,5,8,10),VerticalAlignment=VerticalAlignment.Bottom,TextTrimming=TextTrimming.CharacterEllipsis});
    // The check seal must be the last child of the card grid, because MarkWall toggles the last
    // child.
    Border seal=new Border{CornerRadius=new CornerRadius(11),Background=Brushes.DodgerBlue,Width=22,Height=22,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(8),Child=new TextBlock{Text="✓",Foreground=Brushes.White,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}};
    art.Children.Add(seal);
    Button card=new Button{Tag=id,Content=art,Margin=new Thickness(4),Style=(Style)page.Resources["SceneTile"],ToolTip=T(id)};
    AutomationProperties.SetName(card,T(id));cards.Children.Add(card);
    card.Click+=(sender,args)=>{
     // Allows one job at a time across the whole page.
     if(activeWallpaperJob!=null){status.Text=T("WallBusy");return;}
     pending=cards.Children.Count;status.Text=T("WallFetching");
     // The target is captured now, because wallTarget may change before the continuation runs.
     foreach(Button c in cards.Children)c.IsEnabled=false;cards.IsEnabled=false;targets.IsEnabled=false;string target=wallTarget;
     // Holds one outcome slot per display, filled in display order.
     WallpaperOutcome[] results=new WallpaperOutcome[displays.Count];
     ProgressBar progress=new ProgressBar{HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Width=180,Height=9,Margin=new Thickness(4),Background=selectedNav,Foreground=buyAccent};
     AutomationProperties.SetName(progress,T("WallDownloading"));page.Children.Add(progress);
     // Stop hides the progress controls. Decline re-enables the page, marks the previous scene
     // again and shows Retry with a paused status.
     activeWallpaperJob=new WallpaperJob{Account=pipAccount,Stop=()=>{retryButton.Visibility=Visibility.Collapsed;progress.Visibility=Visibility.Collapsed;},Decline=()=>{foreach(Button c in cards.Children)c.IsEnabled=cards.IsEnabled=targets.IsEnabled=true;MarkWall(cards,current.Scene);retryButton.Visibility=Visibility.Visible;progress.Visibility=Visibility.Collapsed;status.Text=T("WallPaused");}};
     activeWallpaperJob.Progress=value=>progress.Value=value;
     WallpaperJob job=activeWallpaperJob;
     // The install loop runs off the UI thread. The continuation is scheduled on the UI context,
     // so it can touch controls and studio state directly.
     Task.Run(()=>{
      // Each install gets a fresh access object. That object throws if the account no longer
      // qualifies.
      for(int i=0;i<displays.Count;i++)results[i]=Wallpapers.Install(data,id,displays[i],WallpaperAuthorization());
     }).ContinueWith(task=>{
      // The job only counts as valid when it was started with an account and that same account is
      // still signed in.
      bool installed=job.Account!=null&&ReferenceEquals(job.Account,pipAccount);
      // The result is discarded if the job was replaced, the studio was disposed, the page was
      // closed or rebuilt, the page was unlicensed when it was built, or the account changed.
      if(!ReferenceEquals(activeWallpaperJob,job)||disposed||wallpapersPage!=true||wallRevision!=revision||!ReferenceEquals(page.Parent,Find<ContentControl>("WallPage"))||!live||!installed){
       foreach(Button c in cards.Children)c.IsEnabled=cards.IsEnabled=targets.IsEnabled=true;
       pending=0;
       MarkWall(cards,current.Scene);
       // Authorization failures take precedence over retry, so Retry appears only when nothing
       // failed on authorization.
       bool authorization=results.Any(v=>v==WallpaperOutcome.Expired||v==WallpaperOutcome.Unauthorized),pauseRetry=!authorization&&results.Any(v=>v==WallpaperOutcome.RetryNeeded);
       retryButton.Visibility=pauseRetry?Visibility.Visible:Visibility.Collapsed;progress.Visibility=Visibility.Collapsed;
       // Status precedence: an account change asks for sign-in, expired or unauthorized results
       // come next, then a paused retry, then a general failure or the licence state.
       status.Text=!installed&&(live||authorization)?T("WallProfileSignIn"):authorization?T(pipAccount!=null&&pipAccount.SignedIn?"WallExpired":"WallProfileRequired"):pauseRetry?T("WallPaused"):T(live?"WallFetchFailed":pipConfig==null?"WallServiceUnavailable":pipAccount!=null&&pipAccount.SignedIn?"WallProfileBuy":"WallProfileSignIn");
       activeWallpaperJob=null;return;
      }
      // The wallpaper preference is saved only when every display reports Installed.
      if(results.All(v=>v==WallpaperOutcome.Installed)){prefs.Wallpaper=true;prefs.Save(data);}
      // current is re-read for the captured target, so a later Decline marks the new scene.
      foreach(Button c in cards.Children)c.IsEnabled=cards.IsEnabled=targets.IsEnabled=true;current=Wallpapers.Selection(data,target);MarkWall(cards,id);retryButton.Visibility=Visibility.Collapsed;progress.Visibility=Visibility.Collapsed;
      wallTarget=target;activeWallpaperJob=null;
      status.Text=T("WallDone");
     },TaskScheduler.FromCurrentSynchronizationContext());
    };
   }
   // Marks the saved scene on first build.
   MarkWall(cards,current.Scene);
  }
  /// <summary>
  /// Shows the seal and a blue border on the card whose Tag equals id, and gives every other card a
  /// slate border. The item status is updated to match, for screen readers.
  /// </summary>
  static void MarkWall(UniformGrid cards,string id){
   foreach(Button b in cards.Children){bool current=(string)b.Tag==id;Grid g=(Grid)b.Content;g.Children[g.Children.Count-1].Visibility=current?Visibility.Visible:Visibility.Collapsed;b.BorderBrush=current?Brushes.DodgerBlue:new SolidColorBrush(Color.FromRgb(48,69,97));AutomationProperties.SetItemStatus(b,current?"✓":"");}
  }
  /// <summary>
  /// WindKeys position i maps to direction i-1. The three buttons give -1, 0 and 1, with arrows
  /// rotated 180°, 90° and 0°.
  /// </summary>
  void InitWind(){
   for(int i=0;i<WindKeys.Length;i++){
    int direction=i-1;
    System.Windows.Controls.RadioButton button=Find<System.Windows.Controls.RadioButton>(WindKeys[i]);
    Grid art=new Grid{Width=23,Height=23,RenderTransformOrigin=new Point(.5,.5),RenderTransform=new RotateTransform(direction<0?180:direction==0?90:0)};
    TranslateTransform flow=new TranslateTransform();art.Children.Add(new System.Windows.Shapes.Path{Data=Geometry.Parse("M2,7 Q5,5 9,7 M1,11 L9,11 M4,15 Q7,16 10,15"),Stroke=Brushes.LightSteelBlue,StrokeThickness=1.4,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,RenderTransform=flow});
    art.Children.Add(new System.Windows.Shapes.Path{Data=Geometry.Parse("M10,11 L21,11 M17,7 L21,11 L17,15"),Stroke=Brushes.White,StrokeThickness=1.7,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,StrokeLineJoin=PenLineJoin.Round});button.Content=art;
    // The flow lines drift back and forth only while the button is visible, client-area animations
    // are enabled, and the button is checked or hovered. Passing null clears the running
    // animation.
    Action update=()=>{bool animate=button.IsVisible&&SystemParameters.ClientAreaAnimation&&(button.IsChecked==true||button.IsMouseOver);flow.BeginAnimation(TranslateTransform.XProperty,animate?new DoubleAnimation(-1.5,1.5,TimeSpan.FromSeconds(.7)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase()}:null);};
    // Checking a button stores the direction, then reapplies the options through ReadOptions.
    button.IsChecked=prefs.Wind==direction;button.Checked+=(sender,args)=>{prefs.Wind=direction;ReadOptions();update();};button.Unchecked+=(sender,args)=>update();
    button.IsVisibleChanged+=(sender,args)=>update();button.MouseEnter+=(sender,args)=>update();button.MouseLeave+=(sender,args)=>update();
   }
  }
  /// <summary>
  /// Results are cached per key. The gift, yeti, plow and pip branches return early without
  /// caching, and a missing asset returns null uncached.
  /// </summary>
  ImageSource TourPicture(string art){if(tourPictures.TryGetValue(art,out var picture))return picture;
   switch(art){
    case "snowman":picture=Trimmed(SnowmanKit.Preview("winter.snowman.base"));break;
    case "gift":return Gpu.GuideGift;
    case "yeti":return Gpu.GuideYeti;
    case "plow":return ProductArt("market-public-plow-1");
    case "pip":return ProductArt("pip-portrait");
    case "letter":picture=Envelope();break;
    case "tray":picture=TrayHint();break;
    // "welcome" and "snowball" have their own assets, and every other key falls back to the
    // garland image. The bitmap is loaded fully and frozen so the stream can be closed.
    default:string path=art=="welcome"?"wallpip.png":art=="snowball"?"pip/props/snowball.png":"pip/props/garland-lit.png";using(Stream s=Asset(path)){if(s==null)return null;var source=BitmapFrame.Create(s,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);source.Freeze();picture=source;}break;
   }
   tourPictures[art]=picture;return picture;}
  /// <summary>
  /// Crops to the bounding box of pixels whose alpha is above 8, plus a margin of 3% of the box's
  /// width and height spans, at least 2 pixels, clamped to the image. Example: content spanning x
  /// 10–109 and y 20–119 gives (99+99)×0.03=5, so the crop covers x 5–114. A fully transparent
  /// image is returned unchanged.
  /// </summary>
  static ImageSource Trimmed(BitmapSource source){
   if(source==null)return null;FormatConvertedBitmap argb=new FormatConvertedBitmap(source,PixelFormats.Pbgra32,null,0);int width=argb.PixelWidth,height=argb.PixelHeight,stride=width*4;byte[] pixels=new byte[stride*height];argb.CopyPixels(pixels,stride,0);
   int left=width,top=height,right=-1,bottom=-1;for(int y=0;y<height;y++)for(int x=0;x<width;x++)if(pixels[y*stride+x*4+3]>8){if(x<left)left=x;if(x>right)right=x;if(y<top)top=y;if(y>bottom)bottom=y;}if(right<left)return source;int margin=Math.Max(2,(int)((right-left+bottom-top)*.03));left=Math.Max(0,left-margin);top=Math.Max(0,top-margin);right=Math.Min(width-1,right+margin);bottom=Math.Min(height-1,bottom+margin);CroppedBitmap crop=new CroppedBitmap(argb,new Int32Rect(left,top,right-left+1,bottom-top+1));crop.Freeze();return crop;
  }
  /// <summary>
  /// Draws a frozen vector hint of a taskbar tray: a chevron, three icons, and a glowing ring
  /// around the app icon at (44,53) with a downward arrow above it. The welcome bitmap is used as
  /// the icon when it is available, and a white triangle otherwise.
  /// </summary>
  ImageSource TrayHint(){
   DrawingGroup drawing=new DrawingGroup();SolidColorBrush dark=new SolidColorBrush(Color.FromRgb(32,39,51)),line=new SolidColorBrush(Color.FromRgb(150,162,178));
   drawing.Children.Add(new GeometryDrawing(dark,null,new RectangleGeometry(new Rect(0,40,128,26),5,5)));
   drawing.Children.Add(new GeometryDrawing(null,new Pen(line,2){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round,LineJoin=PenLineJoin.Round},Geometry.Parse("M8,55 L12,50 L16,55")));
   foreach(double left in new[]{76d,92d,108d})drawing.Children.Add(new GeometryDrawing(line,null,new RectangleGeometry(new Rect(left,48,10,10),2,2)));
   Color active=Color.FromRgb(36,106,220);RadialGradientBrush glow=new RadialGradientBrush(Color.FromArgb(150,36,106,220),Color.FromArgb(0,36,106,220));drawing.Children.Add(new GeometryDrawing(glow,null,new EllipseGeometry(new Point(44,53),24,24)));drawing.Children.Add(new GeometryDrawing(null,new Pen(new SolidColorBrush(active),3),new EllipseGeometry(new Point(44,53),14,14)));if(TourPicture("welcome") is BitmapSource ghost)drawing.Children.Add(new ImageDrawing(ghost,new Rect(35,44,18,18)));else drawing.Children.Add(new GeometryDrawing(Brushes.White,null,Geometry.Parse("M44,45 L51,60 L37,60 Z")));Pen arrow=new Pen(new SolidColorBrush(active),4){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round,LineJoin=PenLineJoin.Round};
   drawing.Children.Add(new GeometryDrawing(null,arrow,Geometry.Parse("M44,4 L44,30 M36,22 L44,31 L52,22")));
   DrawingImage image=new DrawingImage(drawing);image.Freeze();return image;
  }
 }
}
