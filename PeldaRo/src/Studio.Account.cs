/*
 * Builds the "try it" detail page for a market product, along with helpers for private rig art,
 * the measurement-consent checkbox and onboarding images. TryProduct lays out a header, a fixed
 * 540×232 stage wrapped by LiveStageFrame, and a hint row. It then runs a small SnowView world on
 * that stage, driven by a StageClock tick that advances the physics, the pointer effects and the
 * plow. The tick runs only while the window is active, visible and not minimized, and the close
 * callback passed to ShowDetail unhooks it all. RemovePrivateRigs and InstallPrivateRig keep
 * privateRigs, MarketRig.All, marketArt and the single private slots of PlowClip,
 * SnowmanPerformance and Gpu in step.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Authentication;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Shapes;
using WForms = System.Windows.Forms;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using IWin32 = System.Windows.Interop.IWin32Window;

namespace PeldaRo
{
    partial class Studio
    {
        /// <summary>
        /// Layers the content under a top and bottom shade and a "live" badge, clips it to a
        /// rounded rectangle, and places it over a drop-shadowed glow. The caller gets back the
        /// outer grid, not the content.
        /// </summary>
        Grid LiveStageFrame(UIElement content){
            var stack=new Grid(); stack.Children.Add(content);
            // Vertical shade: alpha 60 at the top, clear from 25% to 72% of the height, and alpha
            // 90 at the bottom. This darkens only the edges of the content.
            var shade=new LinearGradientBrush{ StartPoint=new Point(0,0), EndPoint=new Point(0,1) };
            shade.GradientStops.Add(new GradientStop(Color.FromArgb(60,8,16,30),0));
            shade.GradientStops.Add(new GradientStop(Color.FromArgb(0,8,16,30),0.25));
            shade.GradientStops.Add(new GradientStop(Color.FromArgb(0,8,16,30),0.72));
            shade.GradientStops.Add(new GradientStop(Color.FromArgb(90,8,16,30),1));
            stack.Children.Add(new Border{ Background=shade, IsHitTestVisible=false });
            var dot=new Ellipse{ Width=7, Height=7, Fill=new SolidColorBrush(Color.FromRgb(255,92,104)),
                Margin=new Thickness(0,0,6,0), VerticalAlignment=VerticalAlignment.Center };
            // The pulsing dot runs only when the system allows client-area animation; otherwise it
            // stays fully opaque.
            if(SystemParameters.ClientAreaAnimation)
                dot.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(1,0.25,TimeSpan.FromSeconds(0.8)){
                    AutoReverse=true, RepeatBehavior=RepeatBehavior.Forever });
            var live=new StackPanel{ Orientation=Orientation.Horizontal };
            live.Children.Add(dot);
            live.Children.Add(new TextBlock{ Text=T("MarketTryLive"), FontSize=11, FontWeight=FontWeights.SemiBold,
                Foreground=Brushes.White });
            stack.Children.Add(new Border{ Child=live, CornerRadius=new CornerRadius(9), Padding=new Thickness(9,3,10,3),
                Margin=new Thickness(12), Background=new SolidColorBrush(Color.FromArgb(150,10,20,36)),
                HorizontalAlignment=HorizontalAlignment.Left, VerticalAlignment=VerticalAlignment.Top, IsHitTestVisible=false });
            var frame=new Border{ CornerRadius=new CornerRadius(18), BorderThickness=new Thickness(1.5), Padding=new Thickness(0),
                BorderBrush=new LinearGradientBrush(Color.FromRgb(126,176,236),Color.FromRgb(44,72,108),90),
                Background=new SolidColorBrush(Color.FromRgb(16,30,50)) };
            var glow=new Border{ CornerRadius=new CornerRadius(18), Background=new SolidColorBrush(Color.FromRgb(16,30,50)),
                IsHitTestVisible=false, Effect=new System.Windows.Media.Effects.DropShadowEffect{ BlurRadius=26, ShadowDepth=6,
                    Direction=270, Opacity=.4, Color=Color.FromRgb(6,14,26) } };
            // The glow is added first, so its shadow sits behind the framed content.
            var outer=new Grid(); outer.Children.Add(glow); outer.Children.Add(frame);
            var clipHost=new Border{ CornerRadius=new CornerRadius(17), Child=stack };
            // The clip is rebuilt on every size change because RectangleGeometry does not follow
            // the element's size. Its radius of 17 sits just inside the frame's 18.
            clipHost.SizeChanged+=(sender,args)=>clipHost.Clip=new RectangleGeometry(
                new Rect(0,0,clipHost.ActualWidth,clipHost.ActualHeight),17,17);
            frame.Child=clipHost;
            return outer;
        }
        /// <summary>
        /// Shows one product in a live demo. Snowman outfits get a draggable three-ball snowman,
        /// plows get a repeating plow pass, and pointer products replace the cursor over the stage
        /// with their animated sprite.
        /// </summary>
        void TryProduct(MarketItem product)
        {
            var panel = new StackPanel { Margin=new Thickness(10,4,10,14), MaxWidth=920 };

            var shelf = new Border {
                CornerRadius=new CornerRadius(16), Padding=new Thickness(14,12,18,12), Margin=new Thickness(0,0,0,14),
                Background=new LinearGradientBrush(Color.FromRgb(37,62,94),Color.FromRgb(28,46,72),0),
                BorderBrush=new SolidColorBrush(Color.FromRgb(58,90,128)), BorderThickness=new Thickness(1),
            };
            var row = new DockPanel();
            var formSource = CatalogArt(product.sku,false);
            var thumb = new Border{ Width=OnbBarHeight, Height=OnbBarHeight, CornerRadius=new CornerRadius(14),
                Margin=new Thickness(0,0,14,0),
                Background=new RadialGradientBrush(Color.FromRgb(70,108,156),Color.FromRgb(36,58,90)) };
            if (formSource != null) {
                var formImage = new Image{ Source=formSource, Margin=new Thickness(6), Stretch=Stretch.Uniform };
                RenderOptions.SetBitmapScalingMode(formImage,BitmapScalingMode.HighQuality);
                thumb.Child = formImage;
            }
            DockPanel.SetDock(thumb,Dock.Left); row.Children.Add(thumb);
            var lines = new StackPanel{ VerticalAlignment=VerticalAlignment.Center };
            var tags = new StackPanel{ Orientation=Orientation.Horizontal, Margin=new Thickness(0,0,0,4) };
            tags.Children.Add(new Border{ CornerRadius=new CornerRadius(8), Padding=new Thickness(8,2,8,2),
                Margin=new Thickness(0,0,8,0), Background=new SolidColorBrush(Color.FromArgb(60,124,184,255)),
                Child=new TextBlock{ Text=T("Market"+product.category), FontSize=11, FontWeight=FontWeights.SemiBold,
                    Foreground=new SolidColorBrush(Color.FromRgb(176,214,255)) } });
            // A premium badge is shown only when WinterShelf places the product at position 5.
            var premiumTag = WinterShelf.Position(product)==5 ? PremiumBadge(1) : null;
            if (premiumTag != null) {
                premiumTag.Margin = new Thickness(0); premiumTag.VerticalAlignment=VerticalAlignment.Center;
                tags.Children.Add(premiumTag);
            }
            lines.Children.Add(tags);
            lines.Children.Add(new TextBlock{ Text=ProductName(product), FontSize=22, FontWeight=FontWeights.SemiBold,
                TextWrapping=TextWrapping.Wrap });
            row.Children.Add(lines);
            shelf.Child=row; panel.Children.Add(shelf);

            // Everything is scaled as written; only this already-filled
            // presentation rectangle is then scaled to the available window.
            var stackFit=new Viewbox{ Stretch=Stretch.Uniform };
            // The stage has the same 540×232 size as the SnowView rectangle below, so world
            // coordinates equal stage coordinates before the Viewbox scales them.
            var stage = new Grid { Width=540, Height=232, ClipToBounds=true, Background=new ImageBrush(scenes[scene]) {
                Stretch=Stretch.UniformToFill }, Tag="FittingStage" };
            stage.Children.Add(new Border { Height=7, Background=Brushes.AliceBlue, VerticalAlignment=VerticalAlignment.Bottom });
            stackFit.Child=stage;
            panel.Children.Add(LiveStageFrame(stackFit));

            var hint = new DockPanel { Margin=new Thickness(2,14,2,0) };
            var back=new Button { Content=T("MarketTryBack"), Padding=new Thickness(14,7,14,7),
                VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(12,0,0,0) };
            back.Click+=(sender,args)=>CloseDetail();
            DockPanel.SetDock(back,Dock.Right); hint.Children.Add(back);
            var hintLine = new StackPanel { Orientation=Orientation.Horizontal, VerticalAlignment=VerticalAlignment.Center };
            hintLine.Children.Add(new System.Windows.Shapes.Path {
                Data=System.Windows.Media.Geometry.Parse("M6,0 L7.4,4.6 12,6 7.4,7.4 6,12 4.6,7.4 0,6 4.6,4.6 Z"),
                Fill=new SolidColorBrush(Color.FromRgb(255,214,120)), Width=13, Height=13,
                Stretch=Stretch.Uniform, Margin=new Thickness(0,0,9,0), VerticalAlignment=VerticalAlignment.Center });
            hintLine.Children.Add(new TextBlock { Text=T("MarketTry"+product.category), TextWrapping=TextWrapping.Wrap,
                FontSize=14, Foreground=new SolidColorBrush(Color.FromRgb(206,222,240)), VerticalAlignment=VerticalAlignment.Center });
            hint.Children.Add(hintLine);
            panel.Children.Add(hint);

            var view=new SnowView(new Drawing.Rectangle(0,0,540,232));
            var w=view.World; w.GiftAllowed=false; w.Toys=true;
            // The single ground edge spans y 225 to 232, matching the 7-high strip docked to the
            // bottom of the 232-high stage.
            w.SetEdges(new List<Edge>{new Edge(new IntPtr(1),new Drawing.Rectangle(0,225,540,7),true)});
            var plow=new PlowRoute(); var worlds=new[]{w};
            var watch=new Stopwatch(); double last=0; double nextPass=0;
            // style is -1 when the sku is not a pointer product, and that switches off every
            // cursor-sprite branch below.
            var style=Array.IndexOf(pointerSkus,product.sku);
            Ball demo=null;
            if(product.category=="SNOWMAN") {
                w.WinterSkin=WinterShelf.HasRenderer(product.sku); w.OutfitSku=product.sku;
                var lane=w.GroundLane(270); var b=Ball.Three(32); b.X=270; b.Y=b.RestingY(lane); b.Support=lane;
                w.Balls.Add(b); demo=b;
            } else if(product.category=="SNOWPLOW"){
                w.PlowDesign=WinterShelf.PlowDesign(product.sku);
                var lane=w.GroundLane(270);
                for(int i=0;i<lane.Snow.Length;i++) lane.Snow[i]=Winter.StartingGroundDepth(lane.Capacity[i]);
                // Pre-runs 220 frames at 1/60 s, about 3.7 s, so the plow is already moving when
                // the page opens. The next pass is due at 7 s on the stopwatch.
                plow.Request(null); for(int i=0;i<220;i++) plow.Advance(1d/60,worlds); nextPass=7;
            }
            stage.Children.Add(view);
            var sprite=new Image{ Width=44, Height=44,
                IsHitTestVisible=false, HorizontalAlignment=HorizontalAlignment.Left,
                VerticalAlignment=VerticalAlignment.Top, Margin=new Thickness(245,98,0,0) };
            // Prefers the native cursor position converted into stage coordinates once the stage
            // is loaded, and falls back to WPF's Mouse position otherwise.
            Func<Point> pointerPosition=()=>{ Drawing.Point screen;
                if(stage.IsLoaded && Native.GetCursorPos(out screen))
                    return stage.PointFromScreen(new Point(screen.X,screen.Y));
                return Mouse.GetPosition(stage); };
            var hot=style<0 ? new Drawing.Point() :
                Native.PointerHotspot(style,44);
            // The scale is centred on the sprite's hotspot, so the click squash shrinks toward the
            // pointer tip.
            var pose=new ScaleTransform(1,1,hot.X,hot.Y);
            if(style>=0){
                // The system cursor is hidden over the stage. The sprite's top-left is kept at the
                // pointer minus the hotspot, and each click starts a 0.34 s click effect in the
                // world.
                sprite.RenderTransform=pose; sprite.Source=cursorIcons[style];
                RenderOptions.SetBitmapScalingMode(sprite,BitmapScalingMode.HighQuality);
                stage.Children.Add(sprite); stage.Cursor=System.Windows.Input.Cursors.None;
                stage.PreviewMouseMove+=(sender,e)=>{
                    var q=e.GetPosition(stage); sprite.Margin=new Thickness(q.X-hot.X,q.Y-hot.Y,0,0); };
                stage.PreviewMouseLeftButtonDown+=(sender,e)=>{
                    w.ClickPoint=e.GetPosition(stage); w.ClickStyle=style; w.ClickLeft=0.34d; };
            }
            bool dragging=false; double restoreAt=0;
            // Clamps a dragged snowman so that its widest part stays inside the stage and it
            // cannot sink below the snow surface of the lane under it. For example, with Widest 40
            // and cursor.X+GrabX at 600, wx becomes 500. The result is returned in cursor space by
            // subtracting the grab offsets again.
            Func<Point,Point> dragPoint=cursor=>{
                var b=demo; var lane=w.GroundLane(Math.Max(0,Math.Min(stage.Width-1,cursor.X+b.GrabX)));
                double wx=Math.Max(b.Widest,Math.Min(stage.Width-b.Widest,cursor.X+b.GrabX));
                double wy=lane.Y-lane.DrawnDepth(wx)-b.Radius;
                double ty=Math.Max(b.Y-b.Top,Math.Min(wy,cursor.Y+b.GrabY));
                return new Point(wx-b.GrabX,ty-b.GrabY); };
            // dragging is cleared before capture is released. The LostMouseCapture handler calls
            // release again, and this makes that re-entry return at once.
            Action release=()=>{ if(!dragging) return; dragging=false;
                demo.Vx=demo.Vy=0; w.DropAt(dragPoint(pointerPosition())); if(stage.IsMouseCaptured) stage.ReleaseMouseCapture();
            };
            if(demo!=null) {
                stage.MouseLeftButtonDown+=(sender,e)=>{
                    // Grabs are ignored while a replacement snowman is pending. If GrabAt does not
                    // leave the ball held, the capture is released at once and the click is not
                    // handled.
                    if(restoreAt>0) return; var q=pointerPosition();
                    if(demo.HitLayer(q)>=0 && stage.CaptureMouse()){ w.GrabAt(q); dragging=demo.Held;
                        if(!dragging) stage.ReleaseMouseCapture(); e.Handled=dragging; }};
                stage.MouseLeftButtonUp+=(sender,e)=>{ if(dragging) { release(); e.Handled=true; } };
                stage.LostMouseCapture+=(sender,e)=>release();
            }

            var timer=new StageClock();
            timer.Tick+=(sender,args)=>{
                // dt is capped at 0.06 s, so a late tick advances the world by at most one bounded
                // step.
                double now=watch.Elapsed.TotalSeconds, dt=Math.Min(0.06,now-last); last=now;
                // When the pointer is off the stage, a far-away point is passed so the world sees
                // no pointer nearby.
                var p=stage.IsMouseOver ? Mouse.GetPosition(stage) : new Point(-1000,-1000);
                if(style==PointerTrail.StarIndex) w.PointerTrail.Advance(dt,p,stage.IsMouseOver,w.DisplayScale);
                if(style>=0 && w.ClickLeft>0) { w.ClickLeft=Math.Max(0,w.ClickLeft-dt);
                    // Squash for style 2 or the candy cane when they have no clip: k runs from 0
                    // to 1 over the click, and the scale is 1-0.23·sin(kπ). At k=0.5 the scale
                    // dips to 0.77, and it returns to 1 at the end.
                    if((style==2||style==Preferences.CandyCaneIndex) && PointerClip(style)==null) { double k=1-w.ClickLeft/0.34d; pose.ScaleX=pose.ScaleY=1-0.23d*Math.Sin(k*Math.PI); }
                    // Frame index is (0.34-left)/0.04, capped at 7. For example, left=0.20 gives
                    // frame 3. Once ClickLeft reaches 0, the static icon returns.
                    var clip=PointerClip(style); if(clip!=null) sprite.Source=w.ClickLeft==0 ? cursorIcons[style] :
                        clip[Math.Min(7,(int)((0.34d-w.ClickLeft)/0.04d))]; }
                // After the first pass, the plow is requested again every 7 seconds.
                if(product.category=="SNOWPLOW" && now>=nextPass) { plow.Request(null); nextPass=now+7; }
                if(dragging) p=dragPoint(pointerPosition());
                w.Step(Math.Max(0.001,dt),p,dragging,0.55,false);
                // When the demo ball leaves the world, a new snowman is scheduled once, 0.8 s
                // later. The restoreAt==0 check keeps this from being scheduled again while one is
                // pending.
                if(demo!=null && !w.Balls.Contains(demo) && restoreAt==0) restoreAt=now+0.8;
                // The replacement is assigned to the captured demo variable, so the drag handlers
                // work on the new ball.
                if(restoreAt>0 && now>=restoreAt) { restoreAt=0; demo=Ball.Three(32); demo.X=270; demo.Support=w.GroundLane(270); demo.Y=demo.RestingY(demo.Support); w.Balls.Add(demo); }
                if(product.category=="SNOWPLOW") plow.Advance(dt,worlds); view.Present();
            };
            // Resetting last on resume keeps the paused time out of the next dt. On pause, any
            // drag is dropped before the clock stops.
            EventHandler pause=(sender,args)=>{
                if(Panel.IsActive && Panel.IsVisible && Panel.WindowState!=WindowState.Minimized) {
                    last=watch.Elapsed.TotalSeconds; timer.Start();
                } else { release(); timer.Stop(); }
            };
            Panel.Activated+=pause; Panel.Deactivated+=pause; Panel.StateChanged+=pause;
            // The close callback undoes everything this method hooked up and disposes the view's
            // backend. Without it, the Panel events would keep the demo alive.
            ShowDetail(T("MarketTryTitle"),panel,()=>{ release(); timer.Stop();
                Panel.Activated-=pause; Panel.Deactivated-=pause; Panel.StateChanged-=pause; view.Backend.Dispose(); });
            watch.Start(); timer.Start();
        }
        /// <summary>
        /// Removes every private rig whose sku is not in keep, and clears the private slot that
        /// matches its kind of art. The keys are copied with ToArray because the dictionary is
        /// changed inside the loop. Nothing happens while privateRigs is null.
        /// </summary>
        void RemovePrivateRigs(string[] keep) {
            if(privateRigs==null) return;
            foreach(var sku in privateRigs.Keys.Where(sku=>!keep.Contains(sku)).ToArray()){
                var art=privateRigs[sku]; MarketRig.All.Remove(sku); privateRigs.Remove(sku);
                marketArt.Remove("locked:"+sku);
                // The kind is chosen in the same order as in InstallPrivateRig: clip first, then
                // figure, then GPU art.
                if(art.Clip!=null) PlowClip.Private=null;
                else if(art.Figure!=null) SnowmanPerformance.Private=null;
                else Gpu.SetPrivateArt(art,false);
            }
        }
        /// <summary>
        /// A clip or a figure fills a single shared slot, so installing one replaces the previous
        /// one. Only GPU art is registered in MarketRig.All. The market is redrawn after each
        /// install.
        /// </summary>
        void InstallPrivateRig(string sku,PrivateRigArt art){
            if(art.Clip!=null) PlowClip.Private=art.Clip;
            else if(art.Figure!=null) SnowmanPerformance.Private=art.Figure;
            else { Gpu.SetPrivateArt(art,true); MarketRig.All[sku]=art.Rig; }
            privateRigs[sku]=art; RenderMarket();
        }
        /// <summary>
        /// Skus starting with "winter.plow." come first. OrderBy is stable, so every other sku
        /// keeps its original order.
        /// </summary>
        static IEnumerable<string> PrivateLoadOrder()=>PrivateRigArt.Skus
            .OrderBy(s=>s.StartsWith("winter.plow.",StringComparison.Ordinal)?0:1);
        void InitMeasurement(){
            var box=Find<CheckBox>("MeasurementConsent");
            // Acts only on a real user change. It skips programmatic refreshes, the case with no
            // current profile, and configurations without measurement staging. When the value
            // changes, it saves the preference, drops any request in flight, redraws and starts a
            // new attempt.
            RoutedEventHandler toggle=(sender,args)=>{
                var profile=prefs.CurrentProfile();
                if(refreshingMeasurement || profile==null || !PipCloud.MeasurementStaging(pipConfig))
                    return;
                bool consent=box.IsChecked==true;
                if(profile.MeasurementConsent==consent) return;
                profile.MeasurementConsent=consent; prefs.Save(data);
                CancelMeasurement(); RefreshMeasurement();
                TryMeasurement();
            };
            box.Checked+=toggle; box.Unchecked+=toggle;
        }
        void CancelMeasurement(){
            // The field is cleared before the old request is cancelled, and the stored response is
            // discarded with it.
            var old=measurementRequest; measurementRequest=null;
            if(old!=null) old.Cancel(); measurementResponse=null;
        }
        void RefreshMeasurement(){
            bool staging=PipCloud.MeasurementStaging(pipConfig);
            // The options are hidden entirely unless measurement staging is on, and the rest of
            // the refresh is skipped in that case.
            Find<StackPanel>("MeasurementOptions").Visibility=
                staging ? Visibility.Visible : Visibility.Collapsed;
            if(!staging) return;
            var profile=prefs.CurrentProfile();
            // The consent is a per-profile decision, not a device preference.
            // Programmatic refresh must not look like the user deliberately
            // changing their opt-in.
            var box=Find<CheckBox>("MeasurementConsent");
            box.Content=T("MeasurementConsent");
            // The flag makes the toggle handler ignore the Checked and Unchecked events raised by
            // this assignment. finally resets it even if the assignment throws.
            refreshingMeasurement=true;
            try { box.IsChecked=profile!=null && profile.MeasurementConsent;
                box.IsEnabled=profile!=null; } finally { refreshingMeasurement=false; }
            // When a response exists, it is appended to the hint after a " · " separator.
            Find<TextBlock>("MeasurementHint").Text=T("MeasurementHint")+
                (measurementResponse==null ? "" : " · "+measurementResponse);
        }
        /// <summary>
        /// True only when Program.ProfileCheck is set and the environment variable is exactly "1".
        /// </summary>
        static bool QaFirstRun=>Program.ProfileCheck &&
            Environment.GetEnvironmentVariable("WALLPIP_QA_FIRST_RUN")=="1";
        /// <summary>
        /// Snow is gated only when the account gate is on and the panel exists, is visible and is
        /// not minimized.
        /// </summary>
        bool GateSnow=>accountGate && Panel!=null && Panel.IsVisible && Panel.WindowState!=WindowState.Minimized;
        /// <summary>
        /// Loads an asset into a frozen bitmap. The OnLoad cache reads the stream fully before the
        /// using block disposes it. A missing asset or any load error returns null.
        /// </summary>
        BitmapSource OnbArt(string name){
            try{ using (var stream=Asset(name)){ if(stream==null) return null;
                var img=new BitmapImage(); img.BeginInit();
                img.CacheOption=BitmapCacheOption.OnLoad; img.StreamSource=stream;
                img.EndInit(); img.Freeze(); return img; }
            } catch(Exception){ return null; } }
        /// <summary>
        /// Wraps the source in a uniformly stretched image of the given size, with a soft downward
        /// shadow and high-quality scaling.
        /// </summary>
        static Image OnbImage(ImageSource source,double width,double height){
            var img=new Image{ Source=source, Width=width, Height=height, Stretch=Stretch.Uniform,
                Effect=new System.Windows.Media.Effects.DropShadowEffect{ BlurRadius=18, ShadowDepth=8,
                    Direction=270, Opacity=.22, Color=Color.FromRgb(20,40,70) } };
            RenderOptions.SetBitmapScalingMode(img,BitmapScalingMode.HighQuality); return img;
        }
    }
}
