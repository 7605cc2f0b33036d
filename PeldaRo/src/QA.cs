/*
 * Drives a snowplow pass across one screen at a time, renders eight-frame click animations for
 * pointer images, picks desktop windows whose minimize button can be aimed at, counts collected
 * gift days, and keeps a ring of trail stars spaced along pointer motion. PlowRoute is stepped
 * once per frame through Advance with the elapsed time and the active screens. It keeps per-screen
 * visit flags and a rest clock between passes. PointerTrail likewise ages and places its stars
 * only inside Advance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Media = System.Windows.Media;

namespace PeldaRo {
 // A plow pass crosses one screen, alternating direction on each visit to that
 // screen. On the primary screen the load leaving the exit edge is handed to the
 // nearest screen beyond it.
 sealed class PlowRoute {
  /// <summary>
  /// Time, in the units of dt, that must pass after a pass ends before an automatic pass may start.
  /// </summary>
  internal const double Rest=90;
  Winter road,dump;
  /// <summary>
  /// now sums dt, earliest is when the rest ends, nextLook limits automatic fill checks to one per
  /// unit of time, position is the plow centre in screen-local x, and unloaded is the share of
  /// PlowMass already handed to the dump.
  /// </summary>
  double now,earliest,nextLook,width,speed,phase,position,unloaded,dumpX;
  bool requested;
  Winter requestedScreen;
  int direction=1;
  /// <summary>
  /// A request bypasses the rest clock; a null or no-longer-active screen falls back to the primary
  /// screen.
  /// </summary>
  internal void Request(Winter screen=null){
   requested=true;
   requestedScreen=screen;
  }
  /// <summary>
  /// EndPass then sets earliest to Rest, so after a reset no automatic pass starts until Rest has
  /// elapsed.
  /// </summary>
  internal void Reset(){
   visits.Clear();
   requested=false;requestedScreen=null;
   now=earliest=nextLook=0;
   EndPass();
  }
  internal void Advance(double dt,IList<Winter> active){
   var primary=active.FirstOrDefault(w=>w.IsPrimary);
   // A screen that disappears mid-pass ends the pass and starts the rest clock.
   if(road!=null&&!active.Contains(road)) EndPass();
   if(dump!=null&&!active.Contains(dump)) dump=null;
   now+=dt;
   foreach(var w in active) if(!visits.ContainsKey(w)) visits.Add(w,new Visit());
   if(road==null){
    Winter choice=null;
    if(requested)
     choice=requestedScreen!=null&&active.Contains(requestedScreen)?requestedScreen:primary;
    else if(now>=earliest&&now>=nextLook){
     nextLook=now+1;
     // Starting at 1 means only a screen whose GroundFill is at least 1 qualifies; the >= lets a
     // later screen win a tie.
     double biggest=1;
     foreach(var w in active){
      double fill=w.GroundFill();
      if(fill>=biggest){
       biggest=fill;
       choice=w;
      }
     }
    }
    if(choice==null) return;
    var slot=visits[choice];
    // Each screen's first pass runs forward (+1), its next one in reverse, and so on.
    direction=slot.Reverse?-1:1;
    slot.Reverse=!slot.Reverse;
    Begin(active,choice);
   } else requested=false;
   double before=position;
   position+=direction*speed*dt;
   phase+=speed*dt/(width*.055);
   road.Plowing=true;
   road.PlowWidth=width;
   road.PlowDirection=direction;
   road.PlowX=position;
   road.PlowY=road.PlowSurface(position);
   road.TreadPhase=phase;
   // The blade edge sits 49% of the width ahead of the centre in the travel direction; SweepPlow
   // receives the span it covered this frame.
   double blade=direction*width*.49;
   road.SweepPlow(before+blade,position+blade,dt,speed);
   // How far the blade has crossed the exit edge; e.g. width 100, Area.Width 800, moving right at
   // position 780 gives 780+49-800=29, so share is 0.29.
   double past=direction>0?position+blade-road.Area.Width:-(position+blade);
   double share=Math.Max(0,Math.Min(1,past/width));
   double mass=share*road.PlowMass;
   // Only the increase since the previous frame is passed, as a fraction of PlowMass; the last
   // argument turns true once the full width is past.
   if(mass>unloaded&&dump!=null)
    dump.ReceivePlowLoad(dumpX,road.PlowMass,(mass-unloaded)/road.PlowMass,share>=1);
   unloaded=mass;
   if(past>width*1.14) EndPass();
  }
  void Begin(IList<Winter> active,Winter screen){
   road=screen;
   width=road.VehicleWidth;
   speed=180*road.PlowScale;
   // The plow starts 0.65 widths outside the entry edge, so it drives in from off-screen.
   position=direction>0?-width*.65:road.Area.Width+width*.65;
   double exitX=direction>0?road.Area.Right:road.Area.Left;
   double exitY=road.Area.Bottom;
   // Only a pass on the primary screen has a dump: the screen lying wholly beyond the exit edge
   // whose rectangle is nearest the exit's bottom corner by squared distance.
   dump=!road.IsPrimary?null:active
    .Where(w=>w!=road&&(direction>0?w.Area.Left>=road.Area.Right:w.Area.Right<=road.Area.Left))
    .OrderBy(w=>{
     double dx=Math.Max(0,Math.Max(w.Area.Left-exitX,exitX-w.Area.Right));
     double dy=Math.Max(0,Math.Max(w.Area.Top-exitY,exitY-w.Area.Bottom));
     return dx*dx+dy*dy;
    })
    .FirstOrDefault();
   if(dump!=null)
    dumpX=Math.Max(width*.42,Math.Min(dump.Area.Width-width*.42,exitX-dump.Area.Left));
   phase=unloaded=0;
   requested=false;requestedScreen=null;
  }
  void EndPass(){
   if(road!=null){
    road.Plowing=false;
    road.ClearPlowLoad();
   }
   road=dump=null;earliest=now+Rest;
  }
  readonly Dictionary<Winter,Visit> visits=new Dictionary<Winter,Visit>();
  sealed class Visit { internal bool Reverse; }
 }
 static class PointerEffects {
  internal const int FrameSize=128;
  internal static BitmapSource[] CandyCaneClick(BitmapSource still){
   return Frames(still,4,delegate(DrawingContext dc,double t,Point hot){
    // Rotate about the hotspot, then pan a luminous band across the opaque
    // artwork.
    double snap=10*Math.Sin(Math.PI*Math.Min(1,t*1.25))*(1-.55*t)
     -2.5*Math.Sin(Math.PI*Math.Max(0,t*1.25-1)*4);
    dc.PushTransform(new RotateTransform(snap,hot.X,hot.Y));
    dc.DrawImage(still,new Rect(0,0,FrameSize,FrameSize));
    // The still's own alpha masks the shine, so the band lights only opaque pixels.
    dc.PushOpacityMask(new ImageBrush(still){
     ViewportUnits=BrushMappingMode.Absolute,
     Viewport=new Rect(0,0,FrameSize,FrameSize)});
    dc.PushTransform(new RotateTransform(-38,FrameSize/2,FrameSize/2));
    double hiliteW=FrameSize*.2;
    // The band's left edge sweeps from -0.35 to 1.15 frame widths, and its three-frame height
    // still covers the frame after the -38° turn.
    double gx=-FrameSize*.35+FrameSize*1.5*t;
    var shine=new LinearGradientBrush { StartPoint=new Point(0,0), EndPoint=new Point(1,0) };
    shine.GradientStops.Add(new GradientStop(Color.FromArgb(0,255,255,255),0));
    shine.GradientStops.Add(new GradientStop(Color.FromArgb(215,255,255,255),.5));
    shine.GradientStops.Add(new GradientStop(Color.FromArgb(0,255,255,255),1));
    dc.DrawRectangle(shine,null,new Rect(gx,-FrameSize,hiliteW,FrameSize*3.0));
    // Three pops undo the two transforms and the opacity mask, in reverse order of pushing.
    dc.Pop();
    dc.Pop();
    dc.Pop();
    double[,] centers={ {.62,.22}, {.86,.62}, {.40,.52} };
    for(int i=0;i<3;i++){
     // Sparkles start 0.16 apart and each lives 0.6 of t; the third runs from 0.32 to 0.92.
     double age=(t-i*.16)/.60;
     if(age<=0||age>=1) continue;
     double a=Math.Sin(Math.PI*age);
     Sparkle(dc,new Point(centers[i,0]*FrameSize,centers[i,1]*FrameSize),
      FrameSize*(.05+.045*a),a,i==1?Color.FromRgb(255,92,104):Colors.White);
    }
   });
  }
  // The hand scales in and springs back about the hotspot, then a fading ring
  // and a burst of flakes spread outward.
  internal static BitmapSource[] SnowmanHandClick(BitmapSource still){
   // The fixed seed gives the same flake layout every time the frames are built.
   var random=new Random(37);
   double[,] flakes=new double[7,3];
   for(int i=0;i<7;i++){
    // Angles step 17° from -35° with up to 8° of jitter; reach is 0.20–0.36 frames and radius
    // 0.028–0.044 frames.
    flakes[i,0]=(-35+i*17+random.NextDouble()*8)*Math.PI/180;
    flakes[i,1]=.20+random.NextDouble()*.16;
    flakes[i,2]=.028+random.NextDouble()*.016;
   }
   return Frames(still,2,delegate(DrawingContext dc,double t,Point hot){
    // Rises to 1 by t=0.35, then a damped cosine overshoots; the hand shrinks by at most 16%.
    double thrust=t<.35
     ?Math.Sin(t/.35*Math.PI/2)
     :Math.Cos((t-.35)/.65*Math.PI*1.5)*Math.Exp(-(t-.35)*4);
    double scale=1-.16*thrust;
    dc.PushTransform(new ScaleTransform(scale,scale,hot.X,hot.Y));
    dc.DrawImage(still,new Rect(0,0,FrameSize,FrameSize));
    dc.Pop();
    // The burst starts at t=0.12, so the first frame shows only the hand.
    double puff=Math.Max(0,(t-.12)/.88);
    if(puff<=0) return;
    double fade=1-puff;
    var outline=new Pen(new SolidColorBrush(Color.FromArgb((byte)(210*fade),150,205,245)),
     .026*FrameSize*(1-.5*puff));
    double outer=FrameSize*(.05+.17*Math.Sqrt(puff));
    dc.DrawEllipse(null,outline,hot,outer,outer);
    for(int i=0;i<7;i++){
     double radial=FrameSize*flakes[i,1]*Math.Sqrt(puff);
     var pos=new Point(
      hot.X+Math.Cos(flakes[i,0])*radial,
      hot.Y+Math.Sin(flakes[i,0])*radial+FrameSize*.06*puff*puff);
     double r=FrameSize*flakes[i,2]*(1-.35*puff);
     var fill=new RadialGradientBrush(
      Color.FromArgb((byte)(255*fade),255,255,255),
      Color.FromArgb((byte)(200*fade),176,214,246));
     dc.DrawEllipse(fill,new Pen(new SolidColorBrush(Color.FromArgb((byte)(150*fade),
      92,140,190)),1),pos,r,r);
    }
   });
  }
  static void Sparkle(DrawingContext dc,Point c,double r,double alpha,Color color){
   // A rounded-diamond star with concave sides over a soft halo.
   var path=new PathGeometry();
   var figure=new PathFigure { StartPoint=new Point(c.X,c.Y-r), IsClosed=true };
   // Control points pulled to 22% of the radius from the centre bend each side inward.
   double q=r*.22;
   figure.Segments.Add(new QuadraticBezierSegment(
    new Point(c.X+q,c.Y-q),new Point(c.X+r,c.Y),true));
   figure.Segments.Add(new QuadraticBezierSegment(
    new Point(c.X+q,c.Y+q),new Point(c.X,c.Y+r),true));
   figure.Segments.Add(new QuadraticBezierSegment(
    new Point(c.X-q,c.Y+q),new Point(c.X-r,c.Y),true));
   figure.Segments.Add(new QuadraticBezierSegment(
    new Point(c.X-q,c.Y-q),new Point(c.X,c.Y-r),true));
   path.Figures.Add(figure);
   path.Freeze();
   var fill=new RadialGradientBrush(Color.FromArgb((byte)(255*alpha),255,255,255),
    Color.FromArgb((byte)(235*alpha),color.R,color.G,color.B));
   dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(70*alpha),
    color.R,color.G,color.B)),null,c,r*.45,r*.45);
   dc.DrawGeometry(fill,null,path);
  }
  static BitmapSource[] Frames(BitmapSource still,int index,Action<DrawingContext,double,Point> draw){
   // No still image yields null instead of a frame array.
   if(still==null) return null;
   var hot=Native.PointerHotspot(index,FrameSize);
   var point=new Point(hot.X,hot.Y);
   const int lastFrame=7;
   var frames=new BitmapSource[lastFrame+1];
   for(int i=0;i<frames.Length;i++){
    var visual=new DrawingVisual();
    RenderOptions.SetBitmapScalingMode(visual,BitmapScalingMode.HighQuality);
    // t runs from 0 to 1 inclusive in steps of 1/7 across the eight frames.
    double t=i/(double)(frames.Length-1);
    using(var dc=visual.RenderOpen()) draw(dc,t,point);
    var frame=new RenderTargetBitmap(FrameSize,FrameSize,96,96,PixelFormats.Pbgra32);
    frame.Render(visual);
    // Frozen bitmaps are read-only and can be used from other threads.
    frame.Freeze();
    frames[i]=frame;
   }
   return frames;
  }
 }
 static class PrankWindows {
  internal struct Target {
   internal IntPtr Window;
   internal double X,Y,W,H;
   internal Drawing.Rectangle Box;
  }
  /// <summary>
  /// Win32 style bits: WS_CAPTION (two bits, both required), WS_MINIMIZEBOX, WS_MAXIMIZEBOX, and
  /// extended WS_EX_TOPMOST and WS_EX_TOOLWINDOW.
  /// </summary>
  const int Caption=0xC00000,MinimizeBox=0x20000,MaximizeBox=0x10000,
   TopMost=8,ToolWindow=0x80;
  /// <summary>
  /// Compared against the lowercased process name, which carries no file extension.
  /// </summary>
  internal static readonly string[] Excluded={
   "zoom","teams","ms-teams","skype","lync","discord",
   "telegram","webex","ciscocollabhost","vlc","mpc-hc","mpc-hc64",
   "mpc-be","mpc-be64","mpv","potplayer","potplayer64",
   "potplayermini","potplayermini64","wmplayer",
   "video.ui","microsoft.media.player","kmplayer","obs64","obs32"};
  /// <summary>
  /// 6 is SW_MINIMIZE; the async form does not wait for the window's thread to respond.
  /// </summary>
  internal static void Minimize(IntPtr h){ShowWindowAsync(h,6);}
  // A captioned window with a minimize box that is neither topmost nor a tool
  // window, large enough, and not covering its whole monitor.
  internal static bool Suitable(int style,int exStyle,string process,
   bool own,bool game,Drawing.Rectangle frame,Drawing.Rectangle monitor){
   if(own||game||(style&Caption)!=Caption||(style&MinimizeBox)==0
    ||(exStyle&(TopMost|ToolWindow))!=0)
    return false;
   if(process!=null&&Excluded.Contains(process.ToLowerInvariant()))
    return false;
   if(frame.Width<240||frame.Height<120) return false;
   // The window qualifies if any edge lies more than one pixel inside the monitor bounds.
   return frame.Left>monitor.Left+1||frame.Top>monitor.Top+1
    ||frame.Right<monitor.Right-1||frame.Bottom<monitor.Bottom-1;
  }
  internal static List<Target> Candidates(List<Edge> windows){
   var list=new List<Target>();
   int own=Process.GetCurrentProcess().Id;
   foreach(var window in windows){
    if(window.Taskbar||window.Utility) continue;
    var h=window.Id;
    // -16 and -20 read GWL_STYLE and GWL_EXSTYLE.
    int style=GetWindowLong(h,-16);
    int exStyle=GetWindowLong(h,-20);
    GetWindowThreadProcessId(h,out int pid);
    string process=null;
    // If the process has exited, the name stays null and the exclusion list is skipped.
    try{using(var p=Process.GetProcessById(pid)) process=p.ProcessName;}
    catch(ArgumentException){} catch(InvalidOperationException){}
    var monitor=Forms.Screen.FromRectangle(window.Box).Bounds;
    Target target;
    if(Suitable(style,exStyle,process,pid==own,
     PipDesktopState.RegisteredGame(pid),window.Box,monitor)
     &&Button(h,style,window.Box,out target))
     list.Add(target);
   }
   return list;
  }
  // Locates the caption button strip from DWM, falling back to standard
  // button metrics, and aims at its first button.
  static bool Button(IntPtr h,int style,Drawing.Rectangle frame,out Target target){
   target=new Target { Window=h, Box=frame };
   // Minimize plus close, and maximize when its box is present.
   int buttons=(style&MaximizeBox)!=0?3:2;
   double scale=Native.OverlayDpi(frame)/96.0;
   if(scale<=0) scale=1;
   Native.WinRect outer,strip;
   // Attribute 5 is DWMWA_CAPTION_BUTTON_BOUNDS, relative to the window rectangle; it is used only
   // if each button is at least 20 scaled pixels wide and the strip is 12–120 scaled pixels tall.
   if(GetWindowRect(h,out outer)&&DwmGetWindowAttribute(h,5,out strip,16)==0
    &&strip.R-strip.L>=buttons*20*scale&&strip.B-strip.T>=12*scale&&strip.B-strip.T<=120*scale){
    target.W=(double)(strip.R-strip.L)/buttons;
    target.H=strip.B-strip.T;
    // The first, leftmost button is minimize; X and Y mark its centre.
    target.X=outer.L+strip.L+target.W*.5;
    target.Y=outer.T+strip.T+target.H*.5;
   } else {
    target.W=46*scale;
    target.H=32*scale;
    // Fallback assumes 46×32 buttons; with scale 1 and three buttons the centre is 115 px left of
    // the frame's right edge.
    target.X=frame.Right-target.W*(buttons-.5);
    target.Y=frame.Top+target.H*.5;
   }
   // Rejects aim points too far left or outside the caption band.
   return target.X>frame.Left+target.W&&target.X<frame.Right
    &&target.Y>=frame.Top-4*scale&&target.Y<=frame.Top+120*scale;
  }
  [DllImport("user32")] static extern int GetWindowLong(IntPtr h,int index);
  [DllImport("user32")] static extern uint GetWindowThreadProcessId(IntPtr h,out int pid);
  [DllImport("user32")] static extern bool GetWindowRect(IntPtr h,out Native.WinRect r);
  [DllImport("dwmapi")] static extern int DwmGetWindowAttribute(IntPtr h,int attribute,out Native.WinRect r,int size);
  [DllImport("user32")] static extern bool ShowWindowAsync(IntPtr h,int command);
 }
 // Counts collected days up to ten; the fifth unlocks the snowball for good.
 public class GiftCollection {
  /// <summary>
  /// Day strings are compared ordinally, so they must sort in time order.
  /// </summary>
  public string LastDay="";
  public int Days;
  public bool SnowballUnlocked;
  internal void Restore(){
   // Clamps Days to at most 10 and to at least 1 once any day is recorded; Days 0 with a LastDay
   // becomes 1.
   Days=Math.Max(string.IsNullOrEmpty(LastDay)?0:1,Math.Min(10,Days));
   if(Days>=5) SnowballUnlocked=true;
   if(SnowballUnlocked) Days=Math.Max(5,Days);
  }
  internal bool Collect(string day){
   // The same day or an earlier one is refused; an empty LastDay accepts any non-empty day.
   if(string.CompareOrdinal(day,LastDay)<=0) return false;
   LastDay=day;
   Days=Math.Min(10,Days+1);
   if(Days==5) SnowballUnlocked=true;
   return true;
  }
  /// <summary>
  /// Merges two records: the larger count, either unlock, the later day, then the Restore clamps.
  /// </summary>
  internal void Inherit(GiftCollection existing){
   Days=Math.Max(Days,existing.Days);
   SnowballUnlocked=SnowballUnlocked||existing.SnowballUnlocked;
   if(string.CompareOrdinal(existing.LastDay,LastDay)>0) LastDay=existing.LastDay;
   Restore();
  }
 }
 public class LocalProfile {
  public string MarketId=Guid.NewGuid().ToString();
  public string Email;
  public int Devices=1;
  public string DemoCode;
  public GiftCollection Gifts=new GiftCollection();
  public bool MeasurementConsent;
  public byte[] Avatar;
  public PipWishDeck PipWishes=new PipWishDeck();
 }
 public class SavedSnowman {
  public double X,Y,Radius,Middle,Head;
  public string Display;
  public double[] Layers;
 }
 sealed class PointerTrail {
  internal struct Star { internal double X,Y,Age; internal int Variant; }
  /// <summary>
  /// Fixed ring of 24; once full, each new star overwrites the oldest.
  /// </summary>
  readonly Star[] stars=new Star[24];
  int first,count,sequence;
  double carry;
  Point? last;
  internal const int StarIndex=6;
  internal const double Lifetime=.46;
  internal int Count { get { return count; } }
  /// <summary>
  /// Index 0 is the oldest star.
  /// </summary>
  internal Star At(int i){ return stars[(first+i)%stars.Length]; }
  internal void Clear(){
   first=count=sequence=0;
   carry=0;
   last=null;
  }
  internal void Advance(double dt,Point position,bool tracking,double scale){
   for(int i=0;i<count;i++) stars[(first+i)%stars.Length].Age+=dt;
   // Stars are stored oldest first, so expired ones are always at the front.
   while(count>0&&stars[first].Age>=Lifetime){
    first=(first+1)%stars.Length;
    count-=1;
   }
   // Dropping the last point stops the next tracked position from filling a gap with stars.
   if(!tracking){
    last=null;
    carry=0;
    return;
   }
   if(last.HasValue){
    Vector delta=position-last.Value;
    // carry is the distance walked since the last star, so the next one is due at step minus
    // carry.
    double distance=delta.Length,step=14*scale;
    if(distance>0){
     double at=step-carry;
     // Long jumps skip ahead so only about a ring's worth of stars is placed: step 14, carry 0,
     // distance 1000 gives at=658 and 25 stars up to 994.
     if(distance-at>step*stars.Length)
      at+=Math.Floor((distance-at)/step-stars.Length)*step;
     while(at<=distance){
      Point p=last.Value+delta*(at/distance);
      // Variants cycle 0, 1, 2 and shift y by -2, 0 and +2 scaled pixels.
      int variant=sequence++%3;
      if(count==stars.Length){
       first=(first+1)%stars.Length;
       count-=1;
      }
      stars[(first+count)%stars.Length]=new Star {
       X=p.X,Y=p.Y+(variant-1)*2*scale,
       Age=dt*(1-at/distance),Variant=variant};
      count+=1;
      at+=step;
     }
     carry=(carry+distance)%step;
    }
   }
   last=position;
  }
 }
}
