using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Rectangle=System.Drawing.Rectangle;
namespace PeldaRo{
internal sealed class Comfort{
    internal const int IdleSeconds=300;
    readonly Rectangle area;
    readonly List<Rectangle> windows=new List<Rectangle>();
    uint[] previous; double nextSample, lastChange;
    internal bool Enabled=true;
    internal bool Resting;
    int busy;
    internal Comfort(Rectangle area){this.area=area;}
    internal void SetWindows(List<Edge> edges){
        windows.Clear();
        foreach(Edge edge in edges){
            if(edge.Taskbar||edge.Box.Width<80||edge.Box.Height<60||!edge.Box.IntersectsWith(area))continue;
            Rectangle box=edge.Box;
            // Boxes are stored relative to the area, so Influence expects coordinates in that
            // space.
            box.Offset(-area.Left,-area.Top);
            windows.Add(box);
        }
    }
    internal void Update(double now,double idle){
        if(!Enabled){Resting=false;return;}
        // Input within the last second counts as screen change, so resting needs both 300 idle
        // seconds and 300 quiet seconds.
        if(idle<1)Interlocked.Exchange(ref lastChange,now);
        // Bound the background cost: one sample at a time, at most every 2.3 seconds
        if(windows.Count>0&&idle>2&&now>=nextSample&&Interlocked.CompareExchange(ref busy,1,0)==0){
            nextSample=now+2.3;
            ThreadPool.QueueUserWorkItem(delegate{
                try{
                    uint[] current=Sample(area);
                    // A failed sample counts as a change, so capture errors keep effects running
                    // instead of letting them rest. The change is stamped with the time the sample
                    // was queued.
                    if(current==null||previous!=null&&Changed(previous,current))Interlocked.Exchange(ref lastChange,now);
                    // previous is only touched here, and the busy flag keeps one worker at a time.
                    previous=current;
                }finally{Interlocked.Exchange(ref busy,0);}
            });
        }
        Resting=AtRest(idle,now-Volatile.Read(ref lastChange));
    }
    internal static bool AtRest(double idle,double quiet){
        return idle>=IdleSeconds&&quiet>=IdleSeconds;
    }
    internal static bool CoveredDisplay(Rectangle work,IEnumerable<Edge> windows){
        if(work.Width<=0||work.Height<=0)return false;
        foreach(Edge edge in windows){
            Rectangle box=edge.Box,visible=Rectangle.Intersect(work,box);
            if(edge.Taskbar||edge.Utility||visible.Width<80||visible.Height<60)continue;
            int seam=edge.Maximized?12:2;
            // Only the first window that passes the size filter decides; windows after it are
            // never examined. Maximized windows get a 12-pixel seam, others 2.
            return box.Left<=work.Left+seam&&box.Top<=work.Top+seam&&box.Right>=work.Right-seam&&box.Bottom>=work.Bottom-seam;
        }
        return false;
    }
    internal static bool Changed(uint[] a,uint[] b){
        int differing=0;
        for(int i=0;i<a.Length;i++){
            int difference=0;
            // Shifts 0, 8 and 16 cover the three colour bytes of a COLORREF; the top byte is
            // ignored.
            for(int shift=0;shift<24;shift+=8)difference+=Math.Abs((int)(a[i]>>shift&255)-(int)(b[i]>>shift&255));
            // A pixel counts as changed when its three channel differences sum past 68. With 360
            // samples at least 18 such pixels (360/19) are needed, and never fewer than 3.
            if(difference>68&&++differing>=Math.Max(3,a.Length/19))return true;
        }
        return false;
    }
    internal double Influence(double x,double y){
        if(!Enabled||Resting)return 0;
        foreach(Rectangle b in windows){
            if(x<b.Left||x>=b.Right||y<b.Top||y>=b.Bottom)continue;
            // The fade spans 23% of the window width, capped at 14% of the area. For a 1000-wide
            // window on a 1920-wide area that is 230 pixels, so a point 115 in from the nearest
            // side edge, and deep enough vertically, gets f=0.5.
            double horizontal=Math.Min(x-b.Left,b.Right-x)/Math.Min(b.Width*0.23,area.Width*0.14);
            double vertical=Math.Min(y-b.Top,b.Bottom-y)/Math.Min(b.Height*0.17,area.Height*0.10);
            double f=Math.Max(0,Math.Min(1,Math.Min(horizontal,vertical)));
            // Smoothstep gives 0 at the window edge and 1 deep inside; f=0.25 gives 0.156.
            return f*f*(3-2*f);
        }
        return 0;
    }
    [StructLayout(LayoutKind.Sequential)]struct LastInput{public uint Size,Tick;}
    [DllImport("user32")]static extern bool GetLastInputInfo(ref LastInput input);
    internal static double InputIdle(){
        // Size must be the struct size, two uints, or the call fails.
        LastInput input=new LastInput{Size=8};
        // The unsigned subtraction stays correct when the tick counter wraps. A failed call
        // reports zero idle, which keeps effects awake.
        return GetLastInputInfo(ref input)?unchecked((uint)(Environment.TickCount-(int)input.Tick))/1000.0:0;
    }
    [DllImport("user32")]static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32")]static extern int ReleaseDC(IntPtr window,IntPtr dc);
    [DllImport("gdi32")]static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32")]static extern IntPtr CreateCompatibleBitmap(IntPtr dc,int width,int height);
    [DllImport("gdi32")]static extern IntPtr SelectObject(IntPtr dc,IntPtr item);
    [DllImport("gdi32")]static extern bool DeleteObject(IntPtr item);
    [DllImport("gdi32")]static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32")]static extern int SetStretchBltMode(IntPtr dc,int mode);
    [DllImport("gdi32")]static extern bool StretchBlt(IntPtr dst,int x,int y,int w,int h,IntPtr src,int sx,int sy,int sw,int sh,uint flags);
    [DllImport("gdi32")]static extern uint GetPixel(IntPtr dc,int x,int y);
    static uint[] Sample(Rectangle r){
        IntPtr screen=GetDC(IntPtr.Zero);if(screen==IntPtr.Zero)return null;
        // A 24×15 thumbnail, 360 pixels, is enough to notice change while keeping GetPixel calls
        // few.
        IntPtr memory=CreateCompatibleDC(screen),bitmap=CreateCompatibleBitmap(screen,24,15),old=IntPtr.Zero;
        try{
            if(memory==IntPtr.Zero||bitmap==IntPtr.Zero)return null;
            // Mode 3 drops pixels instead of blending, which is cheap for a coarse change test.
            old=SelectObject(memory,bitmap);SetStretchBltMode(memory,3);
            if(!StretchBlt(memory,0,0,24,15,screen,r.X,r.Y,r.Width,r.Height,0xCC0020u))return null;
            uint[] pixels=new uint[360];
            for(int y=0;y<15;y++)for(int x=0;x<24;x++)pixels[y*24+x]=GetPixel(memory,x,y);
            return pixels;
        }finally{
            // The original bitmap is reselected first so the compatible bitmap is no longer
            // selected when deleted.
            if(old!=IntPtr.Zero)SelectObject(memory,old);
            if(bitmap!=IntPtr.Zero)DeleteObject(bitmap);
            if(memory!=IntPtr.Zero)DeleteDC(memory);
            ReleaseDC(IntPtr.Zero,screen);
        }
    }
}
sealed class PhotoSnowLayer:FrameworkElement{
    readonly FrameworkElement copy,switchArea;
    readonly Brush snow=new SolidColorBrush(Color.FromArgb(162,241,249,255));
    readonly Stopwatch time=new Stopwatch();
    readonly DispatcherTimer timer=new DispatcherTimer(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(40)};
    bool running;
    internal PhotoSnowLayer(FrameworkElement copy,FrameworkElement switchArea){
        this.copy=copy;this.switchArea=switchArea;snow.Freeze();
        timer.Tick+=delegate{InvalidateVisual();};
    }
    internal void SetRunning(bool value){
        if(value==running)return;
        running=value;
        // The stopwatch stops with the timer, so flakes resume where they paused.
        if(value){time.Start();timer.Start();}else{timer.Stop();time.Stop();}
        InvalidateVisual();
    }
    Rect Bounds(FrameworkElement target){
        return new Rect(target.TranslatePoint(new Point(),this),target.RenderSize);
    }
    protected override void OnRender(DrawingContext dc){
        if(!running||ActualWidth<=0||ActualHeight<=0)return;
        Rect copyRect=Bounds(copy),switchRect=Bounds(switchArea);copyRect.Inflate(3,3);switchRect.Inflate(3,3);
        dc.PushClip(new RectangleGeometry(new Rect(RenderSize),17,17));
        double t=time.Elapsed.TotalSeconds;
        for(int i=0;i<35;i++){
            // Adding ActualWidth before the modulo keeps x non-negative, because the sway can push
            // it below zero and C# % keeps the sign.
            double x=(ActualWidth*((i*0.61803399)%1)+9*Math.Sin(t*0.5+i)+ActualWidth)%ActualWidth;
            // Fractional multiples of two irrational constants spread the 35 flakes evenly. Fall
            // speeds run from 11 to 18 pixels a second.
            double y=(ActualHeight*((i*0.75487767)%1)+t*(11+i%8))%ActualHeight;
            var p=new Point(x,y);
            // Flakes over the copy and switch areas, plus a 3-pixel margin, are skipped.
            if(copyRect.Contains(p)||switchRect.Contains(p))continue;
            dc.DrawEllipse(snow,null,p,0.95+i%3*0.32,0.95+i%3*0.32);
        }
        dc.Pop();
    }
}
// Paces animation to the display scan-out instead of a dispatcher timer. Timers drift against the
// vertical blank, which shows up as uneven motion. A dedicated thread blocks in DwmFlush and hands
// one request to the UI dispatcher after each composition boundary, so cadence never depends on the
// UI queue and a slow frame is absorbed (the boundary is dropped) rather than compounding into a backlog.
sealed class FrameClock:IDisposable{
    [DllImport("dwmapi")]static extern int DwmFlush();
    [DllImport("kernel32")]static extern uint GetCurrentThreadId();
    readonly Dispatcher ui;
    readonly Action frame;
    readonly Thread clock;
    readonly AutoResetEvent wake=new AutoResetEvent(false);
    volatile bool active,closing;
    int queued;
    internal uint NativeThreadId;
    internal FrameClock(Dispatcher dispatcher,Action callback){
        ui=dispatcher;frame=callback;
        clock=new Thread(Run){IsBackground=true,Name="Wallpip frame pacing"};
        clock.Start();
    }
    internal void SetActive(bool value){active=value;Wake();}
    // The pacing thread disposes the handle when it exits, so a late signal has nothing to wake.
    void Wake(){try{wake.Set();}catch(ObjectDisposedException){}}
    void Run(){
        NativeThreadId=GetCurrentThreadId();
        Stopwatch sw=Stopwatch.StartNew();
        try{
            while(!closing){
                if(!active){wake.WaitOne();continue;}
                long before=sw.ElapsedMilliseconds;
                int result=DwmFlush();
                // DWM refuses composition while the console session is locked or switching, so
                // an immediate return forms a busy wait that pegs a core. Sleep a frame instead.
                if(result<0||sw.ElapsedMilliseconds-before<3)wake.WaitOne(12);
                // Drop the boundary while a frame waits instead of queuing one per vsync when
                // the UI is held up by a flyout or a slow frame
                if(closing||!active||Interlocked.Exchange(ref queued,1)!=0)continue;
                if(ui.HasShutdownStarted)break;
                ui.BeginInvoke(DispatcherPriority.Render,(Action)delegate{
                    // queued is cleared in finally so a throwing frame does not stop further
                    // frames.
                    try{if(active&&!closing)frame();}finally{Interlocked.Exchange(ref queued,0);}
                });
            }
        }finally{wake.Dispose();}
    }
    public void Dispose(){closing=true;active=false;Wake();}
}
// A little wire of coloured lamps. Every lamp hangs from its own pivot on the wire and twists free,
// so they sway both with the breeze and independently. Lamps are dragged aside by the pointer as
// they pass, gaining momentum in proportion to how fast it moves.
sealed class AppGarland:FrameworkElement{
    const double Spacing=22;
    const double SagDepth=3;
    sealed class Lamp{
        public double X,Angle,Spin,Phase,Speed;
        public int Color;
    }
    static readonly Color[] palette={
        Color.FromRgb(255,78,78),Color.FromRgb(255,196,71),Color.FromRgb(75,227,138),
        Color.FromRgb(79,169,255),Color.FromRgb(255,122,217)};
    static readonly Brush[] glass=new Brush[palette.Length],glow=new Brush[palette.Length];
    static readonly Pen wire=Frozen(new Pen(new SolidColorBrush(Color.FromRgb(58,92,72)),1));
    static readonly Brush cap=FrozenBrush(new SolidColorBrush(Color.FromRgb(46,74,56)));
    static readonly Brush shine=FrozenBrush(new SolidColorBrush(Color.FromArgb(150,255,255,255)));
    static Pen Frozen(Pen p){p.Freeze();return p;}
    static Brush FrozenBrush(Brush b){b.Freeze();return b;}
    static AppGarland(){
        for(int i=0;i<palette.Length;i++){
            Color c=palette[i];
            Color lit=Color.FromRgb((byte)Math.Min(255,c.R+90),(byte)Math.Min(255,c.G+90),(byte)Math.Min(255,c.B+90));
            glass[i]=FrozenBrush(new RadialGradientBrush(lit,c){GradientOrigin=new Point(0.4,0.3)});
            glow[i]=FrozenBrush(new RadialGradientBrush(Color.FromArgb(140,c.R,c.G,c.B),Color.FromArgb(0,c.R,c.G,c.B)));
        }
    }
    readonly List<Lamp> lamps=new List<Lamp>();
    readonly Stopwatch clock=Stopwatch.StartNew();
    double last;bool running;Window host;Point?lastMouse;
    internal AppGarland(){
        IsHitTestVisible=false;
        Loaded+=delegate{host=Window.GetWindow(this);if(host!=null)host.PreviewMouseMove+=OnMouse;Start();};
        Unloaded+=delegate{Stop();if(host!=null)host.PreviewMouseMove-=OnMouse;};
        IsVisibleChanged+=delegate{if(IsVisible)Start();else Stop();};
        SizeChanged+=delegate{Layout();};
    }
    void Start(){if(running||!IsVisible)return;running=true;CompositionTarget.Rendering+=OnFrame;}
    void Stop(){if(!running)return;running=false;CompositionTarget.Rendering-=OnFrame;}
    void Layout(){
        lamps.Clear();
        // There are always at least two lamps. A 200-wide strip gives 9 lamps 22.2 apart, each
        // centred in its slot.
        int count=Math.Max(2,(int)(ActualWidth/Spacing));
        double spacing=ActualWidth/count;
        // A fixed seed gives the same phases and speeds after every resize.
        Random r=new Random(7);
        for(int i=0;i<count;i++)
            lamps.Add(new Lamp{X=spacing*(i+0.5),Color=(i*3)%palette.Length,Phase=r.NextDouble()*6.3,Speed=0.7+r.NextDouble()*1.1});
        InvalidateVisual();
    }
    // Taut at the posts, deepest in the middle - each span is its own parabola
    double SagAt(double x){return SagAt(x,clock.Elapsed.TotalSeconds);}
    double SagAt(double x,double time){
        const double span=44;
        // Posts fall every 44 pixels. Sag is 1 at a post and about 4 ± 0.7 mid-span.
        double f=(x%span)/span;
        // The whole strand rocks a little as its supports give in the wind
        return 1+(SagDepth+0.7*Math.Sin(time*0.9+x*0.025))*4*f*(1-f);
    }
    static double Breeze(Lamp l,double time){return 6*Math.Sin(time*1.15-l.X*0.035)+2.5*Math.Sin(time*2.1+l.Phase);}
    // A slow breathing glow, plus a brief, rare flash when a second, slower wave nears its peak
    static double Twinkle(Lamp l,double time){
        double breath=0.5+0.5*Math.Sin(time*l.Speed*2.2+l.Phase);
        // The flash adds at most (1-0.965)×28, about 0.98, so twinkle can reach the 1.25 cap.
        double flash=Math.Max(0,Math.Sin(time*0.55+l.Phase*5)-0.965)*28;
        return Math.Min(1.25,breath+flash);
    }
    void OnMouse(object sender,System.Windows.Input.MouseEventArgs e){
        Point p=e.GetPosition(this);
        if(lastMouse!=null&&p.Y>-6&&p.Y<ActualHeight+8){
            double vx=p.X-lastMouse.Value.X;
            foreach(Lamp l in lamps){
                double d=Math.Abs(p.X-l.X);
                if(d>=18)continue;
                // Push along the pointer's own travel so the lamp rides out of the way
                l.Spin+=Math.Max(-260,Math.Min(260,vx*12*(1-d/18)));
            }
        }
        // Updated even outside the band, so re-entering does not produce one huge jump.
        lastMouse=p;
    }
    void OnFrame(object sender,EventArgs e){
        double now=clock.Elapsed.TotalSeconds,dt=now-last;
        // Limits the spring update and redraw to about 30 per second.
        if(dt<1.0/30)return;
        if(host!=null&&host.WindowState==WindowState.Minimized)return;
        // Capping dt at 0.1 s keeps the explicit integration stable after a stall.
        last=now;dt=Math.Min(dt,0.1);
        // A damped spring pulls each lamp toward the breeze
        foreach(Lamp l in lamps){
            double target=Breeze(l,now);
            // Stiffness 70 and damping 3.2 give about 1.3 swings a second with a damping ratio
            // near 0.19, so lamps overshoot and settle over a few swings.
            l.Spin+=(-70*(l.Angle-target)-3.2*l.Spin)*dt;
            l.Angle=Math.Max(-30,Math.Min(30,l.Angle+l.Spin*dt));
        }
        InvalidateVisual();
    }
    protected override void OnRender(DrawingContext dc){
        if(ActualWidth<=0)return;
        double now=clock.Elapsed.TotalSeconds;
        StreamGeometry wire=new StreamGeometry();
        using(StreamGeometryContext g=wire.Open()){
            g.BeginFigure(new Point(0,SagAt(0,now)),false,false);
            for(double x=4;x<=ActualWidth;x+=4)g.LineTo(new Point(x,SagAt(x,now)),true,true);
        }
        wire.Freeze();
        dc.DrawGeometry(null,AppGarland.wire,wire);
        foreach(Lamp l in lamps){
            double wy=SagAt(l.X,now);
            dc.PushTransform(new RotateTransform(l.Angle,l.X,wy));
            double twinkle=Twinkle(l,now);
            // The halo swells only during a flash
            double glow=5+1.6*Math.Max(0,twinkle-1)*4;
            dc.PushOpacity(Math.Min(1,0.25+0.75*twinkle));
            dc.DrawEllipse(AppGarland.glow[l.Color],null,new Point(l.X,wy+5.6),glow,glow);
            dc.Pop();
            dc.DrawRectangle(AppGarland.cap,null,new Rect(l.X-1.3,wy-0.3,2.6,2.2));
            // The unlit lamp stays a quiet dim colour between flashes
            dc.PushOpacity(0.72+0.28*Math.Min(1,twinkle));
            dc.DrawEllipse(AppGarland.glass[l.Color],null,new Point(l.X,wy+4.9),2,3);
            dc.Pop();
            // The highlight fades with the lamp
            dc.PushOpacity(Math.Min(1,0.25+0.75*twinkle));
            dc.DrawEllipse(AppGarland.shine,null,new Point(l.X-0.7,wy+4.0),0.5,1.0);
            dc.Pop();
            dc.Pop();
        }
    }
}
// Timing, bounds and silhouette hit testing for the gift.
static class GiftAnimation{
    internal const int Body=0,Lid=1,Closed=2;
    internal static double Duration(int day){return day==5?3.2:2.15;}
    static readonly Lazy<ClosedMask> mask=new Lazy<ClosedMask>(()=>new ClosedMask());
    sealed class ClosedMask{
        readonly int size;readonly byte[] alpha;
        internal ClosedMask(){
            using(Stream s=Studio.Asset("winter-gift.png")){
                BitmapImage image=new BitmapImage();
                image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=s;image.EndInit();
                FormatConvertedBitmap source=new FormatConvertedBitmap(ClosedIcon(image),PixelFormats.Bgra32,null,0);
                size=source.PixelWidth;
                byte[] pixels=new byte[size*size*4];
                source.CopyPixels(pixels,size*4,0);
                alpha=new byte[size*size];
                for(int i=0;i<alpha.Length;i++)alpha[i]=pixels[i*4+3];
            }
        }
        /// <summary>
        /// u and v stay below 1, so the index stays inside the mask. Alpha below 16 counts as
        /// empty.
        /// </summary>
        internal bool Contains(double u,double v){return alpha[(int)(v*size)*size+(int)(u*size)]>=16;}
    }
    internal static double Smooth(double t){t=Math.Max(0,Math.Min(1,t));return t*t*(3-2*t);}
    // Warms the silhouette test before the first click.
    internal static void PrepareHitMask(){if(!mask.IsValueCreated)GC.KeepAlive(mask.Value);}
    // The closed frame's box, a little wider and flatter while hovered
    internal static Rect ClosedBounds(Parcel p,double size){
        double g=Smooth(p.Hover/0.55),w=size*(1+0.035*g),h=size*(1-0.04*g);
        // Anchored at bottom centre, with p.Y as the base. Fully hovered at size 64 the box is
        // about 66.2 by 61.4.
        return new Rect(p.X-w*0.5,p.Y-h,w,h);
    }
    // Only visible paper claims the click: the transparent square around the bow stays empty
    internal static bool Contains(Rect bounds,Point point){
        double u=(point.X-bounds.Left)/bounds.Width,v=(point.Y-bounds.Top)/bounds.Height;
        return u>=0&&u<1&&v>=0&&v<1&&mask.Value.Contains(u,v);
    }
    internal static BitmapSource ClosedIcon(BitmapSource atlas){
        int half=atlas.PixelWidth/2;
        // The closed gift is the bottom-left quarter of the atlas, half its width on each side.
        CroppedBitmap icon=new CroppedBitmap(atlas,new Int32Rect(0,half,half,half));
        icon.Freeze();return icon;
    }
}
}
