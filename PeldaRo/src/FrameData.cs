/*
 * Rebuilds a flat, growable list of Primitive records from one Winter's state each frame. Build
 * clears the counters, then appends records in a fixed sequence: flakes, bank columns, snowballs
 * and snowmen, packing grains, visible neighbor figures, the plow, gifts, the visitor, thrown
 * shots and pointer effects. Because records only append, the order of calls sets their sequence
 * in Items. Sprites are wrapped between a kind 8 record carrying a rectangle and a closing kind 9
 * record, and posed groups between kind 18 and 19 records. Finished snowmen go to KitFigure,
 * WholeSnowman, DressRig or the default ornaments, and all of them read rigTime, which Build sets
 * first.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace PeldaRo {
/// <summary>
/// Holds only the current frame's records; only the first Count entries of Items are meaningful
/// after Build.
/// </summary>
internal sealed class FrameData {
 /// <summary>
 /// Starts at 4096 entries; Add doubles it when full and nothing shrinks it, so it keeps its
 /// largest size across frames.
 /// </summary>
 internal Primitive[] Items=new Primitive[4096];
 /// <summary>
 /// Pool of SnowmanBitmap objects reused across frames; FigureCount is the next free slot, and a
 /// new object is added only when FigureCount reaches Figures.Count.
 /// </summary>
 internal readonly List<SnowmanBitmap> Figures=new List<SnowmanBitmap>();
 internal int Count;
 /// <summary>
 /// Indexed by plow art number; each value is a wheel's center as a fraction of plow width from the
 /// left edge, mirrored when the plow faces the other way.
 /// </summary>
 static readonly double[][] WheelCenters={new[]{0.131,0.253,0.373,0.494},new[]{0.175,0.612},new[]{0.126,0.318,0.515}};
 static readonly double[] classicBeacon={213,42};
 /// <summary>
 /// Indexed by plow design; a null entry gives that design no headlights, and each point is in clip
 /// pixels, scaled and flipped by DrawMarketPlow.
 /// </summary>
 static readonly double[][][] headlights={null,null,null,new[]{new[]{104.0,175},new[]{231.0,175}},null,null,new[]{new[]{70.0,294}}};
 /// <summary>
 /// rigTime is copied from AnimationTime at the start of Build so every rig and kit animation in
 /// one frame shares the same clock.
 /// </summary>
 double rigTime; internal int FigureCount;
 /// <summary>
 /// Doubles capacity before writing, so Count never passes Items.Length; all doubles are narrowed
 /// to float when stored.
 /// </summary>
 void Add(int kind,int style,double x,double y,double w,double h,double extra=0){if(Count==Items.Length)Array.Resize(ref Items,Count*2);
  Items[Count++]=new Primitive{Kind=kind,Style=style,X=(float)x,Y=(float)y,W=(float)w,H=(float)h,Extra=(float)extra};}
 /// <summary>
 /// Dispatch order matters: finished balls with no outfit or a kit-handled outfit go to KitFigure,
 /// then WholeSnowman gets a chance, and only then the rig, winter-skin or plain ornament paths
 /// below.
 /// </summary>
 void Figure(Ball ball,bool winterSkin,string outfit,double dx=0,double dy=0){var r=ball.Radius;
  var x=ball.X+dx;if(ball.Finished&&(outfit==null||SnowmanKit.Handles(outfit))){KitFigure(ball,outfit,x,dy);return;}if(WholeSnowman(ball,outfit,x,dy))return;
  var look=ball.Finished?MarketRig.Get(outfit):null;
  bool full=look==null&&winterSkin&&ball.Finished;var neckSettle=0.0;
  // Sinks the decoration while Decoration is below 1; for example Decoration 0 with the smaller
  // radius 40 lowers it by 4.8, and Decoration 1 lowers it by 0.
  if(ball.Finished)neckSettle=(1-ball.Decoration)*Math.Min(ball.HeadRadius,ball.MiddleRadius)*0.12;
  // DressRig runs twice: here with behind=true for the arm layers before the spheres, and again
  // after them for every other layer.
  if(look!=null)DressRig(ball,look,x,ball.Y+dy,neckSettle,true);
  // Arms come before the sphere loop so the spheres follow them in Items; 266 and the 450,685
  // anchor are the outfit art's reference size and pin point.
  if(full){var s=ball.MiddleRadius/266;var y=ball.MiddleY+dy-neckSettle;
   Outfit(SnowmanOutfit.LeftArm,x,y,s,450,685);Outfit(SnowmanOutfit.RightArm,x,y,s,450,685);}
  double yy=ball.Y+dy;
  // yy starts at the bottom sphere's center and climbs by Rise(i) per sphere; only the bottom
  // sphere turns with Angle, the others get a fixed i*1.2 angle.
  for(int i=0;i<ball.Size;i++){if(i>0)yy-=ball.Rise(i);
   var rr=ball.At(i);Sphere(x,yy,rr,i==0?ball.Angle:i*1.2);
   // Winter-skin buttons go only on the third and second spheres from the top.
   if(full&&(i==ball.Size-3||i==ball.Size-2))Outfit(SnowmanOutfit.Button,x+rr*0.16,yy+rr*0.06-neckSettle,rr/244,544,692);}
  // The crack grows linearly until Crack reaches 0.18; Crack 0.09 gives half the radius. Each kind
  // 5 record carries a second point in the W and H slots and a line width of at least 0.65 in
  // Extra.
  if(ball.Crack>0){var f=r*Math.Min(1,ball.Crack/0.18);var cy=ball.Y+dy;
   Add(5,5,x-0.32*f,cy+0.54*f,x-0.1*f,cy+0.3*f,Math.Max(0.65,r*0.035));Add(5,5,x-0.1*f,cy+0.3*f,x-0.17*f,cy+.16*f,Math.Max(.65,r*.029));}
  // Unfinished balls end here with only spheres and the crack.
  if(!ball.Finished)return;
  if(look!=null){DressRig(ball,look,x,ball.Y+dy,neckSettle,false);return;}
  if(full){
   var headRadius=ball.HeadRadius;
   Outfit(SnowmanOutfit.Head,x,yy-neckSettle,headRadius/220,458,389);
   // The scarf sits 0.71 head radius below the top sphere's center; p is that line's offset from
   // the middle sphere's center in middle radii, and halfWidth is the middle sphere's half chord
   // there.
   var scarfY=yy+headRadius*0.71;
   var p=(scarfY-ball.MiddleY-dy)/ball.MiddleRadius;
   var halfWidth=ball.MiddleRadius*Math.Sqrt(Math.Max(0,1-p*p));
   // Clamped to 0.8..1.18 head radii; with head 40, middle 60 and p=-0.5, the chord half-width
   // 51.96 is cut to 47.2.
   var scarfWidth=Math.Min(headRadius*1.18,Math.Max(headRadius*0.8,halfWidth));
   Outfit(SnowmanOutfit.Scarf,x,scarfY-neckSettle,scarfWidth/228,454,548);
   return;
  }
  // Default look: one band of ornament rows 66..162 on the middle sphere and rows 0..66 on the
  // head.
  var scale=ball.MiddleRadius/56;
  Ornament(x,ball.MiddleY+dy-120*scale-neckSettle,scale,66,162);Ornament(x,ball.Top+dy-neckSettle,ball.HeadRadius/43.5,0,66);}
 /// <summary>
 /// The opening rectangle covers only rows firstRow..endRow of the 184 by 306 area emitted after
 /// it, both starting at y, so each call shows one horizontal band.
 /// </summary>
 void Ornament(double x,double y,double scale,int firstRow,int endRow){Add(8,0,x-92*scale,y+firstRow*scale,184*scale,(endRow-firstRow)*scale);Add(2,0,x-92*scale,y,184*scale,306*scale);Add(9,0,0,0,0,0);}
 void Outfit(SnowmanOutfit.Part part,double x,double y,double scale,double anchorX,double anchorY){
  var source=part.Source;var tile=part.Tile;
  // Places the part so its anchor point in outfit art coordinates lands on (x,y), with every art
  // unit scaled by scale.
  var left=x+(source.X-anchorX)*scale;var top=y+(source.Y-anchorY)*scale;
  var width=source.Width*scale;var height=source.Height*scale;
  // The 384-unit sheet is stretched so the part's tile region fills exactly the destination
  // rectangle.
  var tileScaleX=width/tile.Width;var tileScaleY=height/tile.Height;
  Add(8,0,left,top,width,height);Add(2,3,left-tile.X*tileScaleX,top-tile.Y*tileScaleY,384*tileScaleX,384*tileScaleY);Add(9,0,0,0,0,0);}
 /// <summary>
 /// Normalizes the angle to a phase in [0,1) that also works for negative angles: -π/2 gives -0.25,
 /// then 0.75; the style is the face index and Extra the phase in degrees.
 /// </summary>
 void Sphere(double x,double y,double r,double angle){var phase=angle/(2*Math.PI);phase-=Math.Floor(phase);Add(10,(int)(phase*SnowMaterial.Faces),x-r,y-r,r*2,r*2,phase*360);}
 /// <summary>
 /// A 7-unit cell counts when it is open and its depth or its open right neighbor's depth reaches
 /// 0.15; next is 0 at the last cell or beside a closed cell.
 /// </summary>
 static bool BankCell(Bank bank,int i,out double next){
  next=i+1<bank.Snow.Length && bank.Open[i+1]?bank.Snow[i+1]:0;
  return bank.Open[i] && Math.Max(bank.Snow[i],next)>=0.15;}
 void BankColumns(Bank bank,int row,int first,int last,double dx=0,double dy=0){
  // With a corner radius the straight columns skip the rounded ends; Corner 20 on a 100-wide bank
  // gives start 3 and end floor(80/7)=11.
  var radius=bank.Corner;var start=radius>0?(int)Math.Ceiling(radius/7d):0;
  var end=radius>0?(int)Math.Floor((bank.W-radius)/7d):bank.Snow.Length;
  // If fewer than two straight cells remain, the corners are dropped and the whole bank becomes
  // straight columns.
  if(radius>0&&end-start<2){start=0;end=bank.Snow.Length;radius=0;}
  for(int i=Math.Max(first,start);i<Math.Min(last,end);i++){double next;
   // The last cell is trimmed to the bank width; row is passed through as the style, 1 upward from
   // Build and 0 from BankForeground.
   if(BankCell(bank,i,out next))Add(1,row,bank.X+dx+i*7,bank.Y+dy,Math.Min(7,bank.W-i*7),bank.Snow[i],next);}
  if(radius<=0)return;
  // Corner strips are added only when the requested cell range reaches into a rounded end.
  if(first<start)Drape(bank,radius,0,start*7,dx,dy);
  if(last>end)Drape(bank,radius,end*7,bank.W,dx,dy);}
 /// <summary>
 /// Splits a corner into strips span=max(1,r/6) wide; x[i] is how far a strip drops along a circle
 /// of radius r by its distance from the nearer bank end, and y[i] is the bank depth cut to as
 /// little as 22% near the end.
 /// </summary>
 void Drape(Bank bank,double r,double from,double to,double dx,double dy){
  var span=Math.Max(1,r/6);var count=(int)Math.Ceiling((to-from)/span);if(count<=0)return;
  // Arrays have count+1 entries so the last emitted strip can read one more sample for its right
  // edge.
  var x=new double[count+1];var y=new double[count+1];var open=new bool[count+1];
  for(int i=0;i<=count;i++){var left=Math.Min(to,from+i*span);var right=Math.Min(to,left+span*0.5);
   var sinkA=Math.Max(0,Math.Min(right,bank.W-right));
   var sinkB=Math.Max(0,Math.Min(left,bank.W-Math.Min(to,left+span)));
   // At the bank end (sinkB 0) a strip drops the full r; at sinkB ≥ r it does not drop at all.
   x[i]=sinkB>=r?0:r-Math.Sqrt(Math.Max(0,r*r-(r-sinkB)*(r-sinkB)));
   // Keeping right at most W-0.01 and clamping the index keeps the cell lookup inside the Snow
   // array.
   int cell=Math.Max(0,Math.Min(bank.Snow.Length-1,(int)(Math.Min(bank.W-0.01,right)/7d)));open[i]=bank.Open[cell];
   y[i]=open[i]?bank.DepthAt(bank.X+Math.Min(bank.W-0.01,right))*Math.Min(1,0.22+0.78*sinkA/r):0;}
  for(int i=0;i<count;i++){if(!open[i]||y[i]<0.15)continue;
   var left=from+i*span;var width=Math.Min(span,to-left);if(width<=0)return;
   // The next edge height subtracts the extra drop of the following strip so adjacent tops meet;
   // the final strip keeps its own depth unless this range ends at the bank's far edge, where it
   // goes to 0.
   var next=i+1<count&&open[i+1]?y[i+1]-(x[i+1]-x[i]):to<bank.W?y[i]:0;
   // Corner strip styles alternate between two values by strip parity.
   Add(1,100000+(i&1),bank.X+dx+left,bank.Y+dy+x[i],width,y[i],next);}}
 /// <summary>
 /// Optionally brackets the figure in a kind 18/19 pair with pivot at mid-height, spin, scale and
 /// the ball's bottom, then lays bank snow over the lower part of a finished, resting ball.
 /// </summary>
 void StandingFigure(Ball ball,bool winterSkin,string outfit,double dx=0,double dy=0){
  var hop=ball.Hop;var scale=Winter.HopScale(hop);
  // The pose pair is emitted only when spin is noticeable or the hop has squashed the figure.
  bool pose=hop!=null && (Math.Abs(hop.Spin)>0.01 || scale<1);
  if(pose)Add(18,0,ball.X+dx,(ball.Y+ball.Top)*.5+dy,hop.Spin,scale,ball.Y+ball.Radius+dy);
  Figure(ball,winterSkin,outfit,dx,dy);if(pose)Add(19,0,0,0,0,0,0);
  var bank=ball.Support;
  // Foreground snow needs a finished, not held ball whose x lies over its supporting bank, checked
  // before the cell index is computed.
  if(!ball.Finished||ball.Held||bank==null||!bank.Covers(ball.X))return;
  int cell=(int)((ball.X-bank.X)/7d);if(!bank.Open[cell])return;
  // Covers the ball's full width from 0.32 radius below its center down to the bank.
  BankForeground(bank,ball.X-ball.Radius,ball.X+ball.Radius,ball.Y+ball.Radius*0.32,dx,dy);}
 /// <summary>
 /// Clamps to the bank, trims non-drawable cells from both ends, then grows outward over adjacent
 /// drawable cells so the columns form whole runs instead of cut pieces.
 /// </summary>
 void BankForeground(Bank bank,double left,double right,double top,double dx=0,double dy=0){
  left=Math.Max(bank.X,left);right=Math.Min(bank.X+bank.W,right);if(right<=left||top>=bank.Y+0.5)return;
  int first=(int)((left-bank.X)/7d),last=(int)Math.Ceiling((right-bank.X)/7d);
  while(first<last){double next;if(BankCell(bank,first,out next))break;first++;}
  while(last>first){double next;if(BankCell(bank,last-1,out next))break;last--;}
  // Nothing is emitted when no cell inside the range is drawable.
  if(last<=first)return;
  while(first>0){double next;if(!BankCell(bank,first-1,out next))break;first--;}
  while(last<bank.Snow.Length){double next;if(!BankCell(bank,last,out next))break;last++;}
  // The rectangle runs from top to half a unit below bank.Y, limiting the re-emitted columns to
  // the band in front of the figure.
  Add(8,0,left+dx,top+dy,right-left,bank.Y+0.5-top);
  BankColumns(bank,0,first,last,dx,dy);Add(9,0,0,0,0,0);}
 void Sparkle(double x,double y,double radius,double opacity){
  // Three ellipses: a wide flat streak, a tall thin streak, and a small core at 85% opacity.
  Add(4,4,x,y,radius,radius*0.24,opacity);Add(4,4,x,y,radius*0.24,radius*1.18,opacity);Add(4,2,x,y,radius*0.29,radius*0.29,opacity*0.85);}
 void Tap(Winter w){
  // rise runs 0..1 over a trail star's lifetime; stars sink by rise²·8 display units, shrink to
  // 45% and fade linearly.
  for(int i=0;i<w.PointerTrail.Count;i++){var star=w.PointerTrail.At(i);var rise=star.Age/PointerTrail.Lifetime;
   Sparkle(star.X,star.Y+rise*rise*8*w.DisplayScale,w.DisplayScale*(2.2+star.Variant*0.55)*(1-.55*rise),1-rise);}
  if(w.ClickLeft<=0)return;
  // progress goes from 0 at ClickLeft 0.34 to 1 at 0; ClickLeft 0.17 gives progress 0.5, fade 0.25
  // and eased 0.875.
  var progress=1-w.ClickLeft/0.34;
  var fade=(1-progress)*(1-progress);
  var scale=w.DisplayScale;var x=w.ClickPoint.X;var y=w.ClickPoint.Y;
  var eased=1-Math.Pow(1-progress,3);
  var style=w.ClickStyle;
  // The star style emits a ring of nine sparkles spreading out, turning slightly and sinking.
  if(style==PointerTrail.StarIndex){
   for(int i=0;i<9;i++){var a=i*Math.PI*2/9-0.5+progress*0.35;
    var d=(7+eased*(18+i%3*5))*scale;
    Sparkle(x+Math.Cos(a)*d,y+Math.Sin(a)*d+progress*progress*7*scale,
     (2.7+i%3*0.55)*(1-0.5*progress)*scale,1-progress);}
   return;}
  // Other styles outside 0..5 emit nothing; counts gives each style's number of pieces.
  if(style<0||style>5)return;
  var counts=new[]{3,7,3,4,6,5};
  for(int i=0;i<counts[style];i++){
   var a=i*Math.PI*2/counts[style]-0.8;
   var ca=Math.Cos(a);var sa=Math.Sin(a);
   var d=(4+eased*(8+i%3*2))*scale;
   var r=(1.7-0.65*progress)*scale;
   var cx=x+ca*d;var cy=y+ sa*d;
   switch(style){
    // Styles 0, 3 and 5 replace the ring position with a row spread across the click point that
    // rises as eased grows.
    case 0:cx=x+(i-1)*(5+eased*4)*scale;cy=y-(4+eased*(9-i%2*3))*scale;
     Add(4,2,cx,cy,r*1.4,r*1.15,fade*.7);break;
    case 1:Add(4,i%3,cx,cy+progress*progress*7*scale,r,r,fade*.8);break;
    case 2:for(int k=0;k<3;k++)Add(4,0,cx+ca*k*scale,cy+sa*k*scale,r*.65,r*.65,fade*(.85-k*.15));break;
    case 3:cx=x+(i-1.5)*(3+eased*4)*scale;cy=y-(3+eased*(7+i%2*5)-7*progress*progress)*scale;
     Add(4,4,cx,cy,r*.68,r*1.2,fade*.8);break;
    case 4:var a2=a+progress*0.95;
     var d2=(4+eased*6)*scale;
     Add(4,i%2==0?2:4,x+Math.Cos(a2)*d2,y+Math.Sin(a2)*d2,r*.62,r*.85,fade*.65);
     break;
    case 5:cx=x+(i-2)*(2+eased*3)*scale;cy=y-(4+eased*(6+i%2*5))*scale;
     for(int k=0;k<3;k++)Add(4,1,cx+k*scale*.75,cy-k*scale,r*.63,r*.63,fade*.68);break;
}}}
 /// <summary>
 /// When sleeping, only pointer effects are emitted; counters and rigTime are reset first in every
 /// case.
 /// </summary>
 internal void Build(Winter w,bool sleeping){FigureCount=0;rigTime=w.AnimationTime;Count=0;if(sleeping){Tap(w);return;}
  foreach(var f in w.Flakes){
   var opacity=f.Opacity*f.WeatherOpacity;
   // Flakes below 0.018 combined opacity are skipped; near-opaque ones use kind 0 and the rest
   // kind 4.
   if(opacity<0.018)continue;
   var flakeKind=opacity>0.995?0:4;
   // Loose flakes are already in display units, so only other flakes are multiplied by
   // DisplayScale.
   var r=f.R*(0.8+0.2*f.Opacity)*(f.Loose?1:w.DisplayScale);
   Add(flakeKind,f.Layer,f.X,f.Y,r,r*(f.Clump?0.78:1.07),opacity);
   // Clumps get a second, smaller lobe placed around the first by Phase.
   if(f.Clump)Add(flakeKind,1,f.X+r*0.76*Math.Cos(f.Phase),f.Y+r*0.62*Math.Sin(f.Phase),r*0.69,r*0.54,opacity);}
  int row=0;
  // Bank rows are numbered from 1 in the dictionary's enumeration order.
  foreach(var bank in w.Banks.Values) BankColumns(bank,++row,0,bank.Snow.Length);
  // Without toys the frame ends after flakes and banks, plus pointer effects.
  if(!w.Toys){Tap(w);return;}
  foreach(var ball in w.Balls)StandingFigure(ball,w.WinterSkin,w.OutfitSku);
  foreach(var grain in w.Packing){
   // eased is smoothstep of the raw phase; the target angle sweeps 0.92 to 2.24 radians, so the
   // grain lands on a moving point on the ball's side.
   var ball=grain.Ball;var rawPhase=grain.Age/grain.Duration;var eased=rawPhase*rawPhase*(3-2*rawPhase);var phase=0.92+rawPhase*1.32;
   var startX=grain.Bank.X+grain.Offset;var x=startX+(ball.X+grain.Side*ball.Radius*0.94*Math.Sin(phase)-startX)*eased;
   // Moves from its spot in the bank to the ball's surface, lifted by a sin(π·raw) arc; it shrinks
   // to 45% and its opacity peaks mid-flight.
   var startY=grain.Bank.Y-grain.Depth;var y=startY+(ball.Y+ball.Radius*0.92*Math.Cos(phase)-startY)*eased-grain.Radius*2.8*Math.Sin(Math.PI*rawPhase);
   var radius=grain.Radius*(1-0.55*eased);Add(4,1,x,y,radius,radius*0.78,0.82*Math.Sin(Math.PI*rawPhase));}
  foreach(var neighbor in w.Neighbors){if(!neighbor.Toys)continue;
   // The offsets move the neighbor's coordinates into this Winter's area.
   var offsetX=neighbor.Area.Left-w.Area.Left;var offsetY=neighbor.Area.Top-w.Area.Top;
   foreach(var ball in neighbor.Balls){if(ball.Hop!=null && (ball.Hop.Flying || ball.Hop.Warning>0))continue;
    // extent is a generous half-width so dressed figures are not culled while partly visible.
    var extent=ball.Finished?Math.Max(ball.Widest,Math.Max(ball.HeadRadius*2.2,ball.MiddleRadius*1.65)):ball.Widest;
    var x=ball.X+offsetX;var y=ball.Top+offsetY;
    if(neighbor.WinterSkin&&ball.Finished){y-=ball.HeadRadius*0.9;extent=Math.Max(extent,ball.MiddleRadius*1.8);}
    // Culls neighbor figures entirely outside this area.
    if(x+extent<0||x-extent>=w.Area.Width||ball.Y+offsetY+ball.Radius<0||y>=w.Area.Height)continue;
    StandingFigure(ball,neighbor.WinterSkin,neighbor.OutfitSku,offsetX,offsetY);}}
  if(w.Plowing){
   // Cargo balls use Figure directly, without StandingFigure's pose pair or bank foreground.
   foreach(var ball in w.PlowCargo)Figure(ball,w.WinterSkin,w.OutfitSku);
   var width=w.PlowWidth;var direction=w.PlowDirection;var left=w.PlowX-width*0.5;
   // Fallback art when DrawMarketPlow finds no clip: art 0 uses sheet slot 2 and WheelCenters[0].
   if(!DrawMarketPlow(w)){
   int art=0;int slot=art==1?1:art==0?2:5;
   // Height follows the sheet's pixel aspect ratio.
   var artHeight=width*Gpu.Art[slot].PixelHeight/Gpu.Art[slot].PixelWidth;
   bool side=direction<0;
   Add(side?7:2,slot,left,w.PlowY-artHeight,width,artHeight,0);
   var centers=WheelCenters[art];
   var tireY=w.PlowY-artHeight*(art==1?.185:art==0?.135:.19);
   for(int wheel=0;wheel<centers.Length;wheel++){
   var wheelX=w.PlowX+(side?-1:1)*width*(centers[wheel]-.5);
   // Three knobs 120° apart per wheel turn with TreadPhase in the travel direction.
   for(int spoke=0;spoke<3;spoke++){
    var angle=w.TreadPhase*direction+spoke*2*Math.PI/3;
    var knob=width*(art==0?.014:.026);
    Add(4,1,wheelX+knob*Math.Cos(angle),tireY+knob*Math.Sin(angle),width*.004,width*.004,.78);
   }}
   var beaconRelative=art==1?0.426:art==0?0.387:0.424;
   var beaconX=w.PlowX+(side?-1:1)*width*(beaconRelative-.5);
   // Two ellipses at 96% art height: a soft glow at half Beacon and a core of at least 0.12
   // opacity.
   Add(4,4,beaconX,w.PlowY-artHeight*.96,width*.025,width*.018,w.Beacon*.5);
   Add(4,4,beaconX,w.PlowY-artHeight*.96,width*.01,width*.01,.12+.88*w.Beacon);}
   var load=w.PlowLoad;
   if(load>1){
    // Mound length is the larger of load·1.8+5·PlowScale and PlowMoundLength.
    Add(11,direction,w.PlowX+direction*(width*.49-2*w.PlowScale),w.PlowY,
     Math.Max(load*1.8+5*w.PlowScale,w.PlowMoundLength),load);
    MoundSpill(w,w.PlowX+direction*width*0.49,w.TreadPhase*width*0.055);}}
  DrawGift(w.DailyGift,w,false);
  DrawGift(w.TestGift,w,false);
  foreach(var parcel in w.OpeningGifts)DrawGift(parcel,w,true);
  if(w.VisitorActive){
   var visitor=w.YetiHeight;
   // The visitor's box width follows a 700:450 aspect from YetiHeight.
   var visitorWidth=visitor*700/450;
   var prank=w.Prank;
   if(prank!=null && prank.Glow>0.01){
    Add(4,2,prank.ButtonX,prank.ButtonY,prank.ButtonW*0.62,prank.ButtonH*0.52,0.3*prank.Glow);
    Add(4,2,prank.ButtonX,prank.ButtonY,prank.ButtonW*0.34,prank.ButtonH*0.3,0.38*prank.Glow);}
   var angle=w.YetiAngle;var cx=w.YetiX+w.YetiJitter;
   bool pose=Math.Abs(angle)>0.01 || w.YetiSquash<1;
   // The pivot is at the feet or mid-height depending on YetiTurnsAtFeet.
   if(pose)Add(18,0,cx,w.YetiTurnsAtFeet?w.YetiY:w.YetiY-visitor*.5,angle,w.YetiSquash,w.YetiY);
   // The square box is set so 585/700 of it lies above YetiY.
   Add(12,w.YetiFrame,cx-visitorWidth*0.5,w.YetiY-visitorWidth*585/700,
    visitorWidth,visitorWidth,w.Facing);
   if(pose)Add(19,0,0,0,0,0,0);
   // A snowball is placed at the hand while throwing, unless a prank is active.
   if(w.ThrowPose>0.05&&prank==null)Sphere(w.YetiHand.X,w.YetiHand.Y,visitor*0.105,0);}
  DrawShots(w,w);
  // Neighbor shots are included only when a neighbor has toys, and DrawShots keeps only those with
  // a thrower.
  foreach(var neighbor in w.Neighbors)if(neighbor.Toys)DrawShots(neighbor,w);
  Tap(w);}
 void DrawShots(Winter source,Winter screen){
  foreach(var shot in source.Shots)
  if(ReferenceEquals(source,screen)||shot.Thrower!=null){
   double x=shot.X+source.Area.Left-screen.Area.Left,y=shot.Y+source.Area.Top-screen.Area.Top;
   // Shots with no radius use 3.4 display units.
   double r=shot.Radius>0?shot.Radius:3.4*source.DisplayScale;
   // Shots entirely outside the screen area are culled.
   if(x+r>0&&x-r<screen.Area.Width&&y+r>0&&y-r<screen.Area.Height)Sphere(x,y,r,0);}}
 /// <summary>
 /// Shows cell (col,row) of a grid×grid sheet by scaling the sheet so that cell fills the
 /// destination box, bottom-centered at x; boxes under half a unit are skipped.
 /// </summary>
 void GiftTile(int col,int row,int grid,double x,double bottom,double width,double height){
  if(width<0.5||height<0.5)return;
  var left=x-width*0.5;var top=bottom-height;
  Add(8,0,left,top,width,height);Add(2,4,left-col*width,top-row*height,width*grid,height*grid);Add(9,0,0,0,0,0);}
 void GiftPart(int part,double x,double bottom,double width,double height){
  // A 2×2 sheet: part 0 is cell (0,0), 1 is (1,0), 2 is (0,1).
  GiftTile(part%2,part/2,2,x,bottom,width,height);}
 void GiftConfetti(Parcel p,double size,double scale){
  // Sixteen pieces start after age 0.34 with stagger up to 0.365 and live 1.02 to 1.5 seconds.
  for(int i=0;i<16;i++){var age=p.Age-0.34-i%4*0.055-i/8*0.2;
   var duration=1.02+i%5*0.12;
   if(age<=0 || age>=duration)continue;
   var rawProgress=age/duration;
   var side=i%2==0?-1.0:1;
   // id is a 0..1 value that varies by piece and by gift day, giving each piece its reach, height
   // and size.
   var id=(i*7+p.Day*3)%17/16.0;
   var x=p.X+side*size*((0.14+0.66*id)*rawProgress+0.09*Math.Sin(5*rawProgress+i)*
    rawProgress);
   // 4t(1-t) lifts each piece up then back, with a falling term added later in its life.
   var y=p.Y-size*(0.53+4*rawProgress*(1-rawProgress)*(0.48+0.48*id)-0.35*rawProgress*rawProgress);
   // Width eases in over 0.1 seconds and out over the last 0.3 seconds.
   var width=size*(0.085+0.053*id)*scale*GiftAnimation.Smooth(age/0.1)*GiftAnimation.Smooth((duration-age)/0.3);
   var fold=0.22+0.78*Math.Abs(Math.Cos(i+rawProgress*(5+2*id)));
   // Pieces use the 4×4 cells in columns and rows 2..3, with width squeezed by fold.
   GiftTile(2+i%2,2+i/2%2,4,x,y+width*0.5,width*fold,width);}}
 void DrawGift(Parcel p,Winter world,bool opened){
  if(p==null)return;
  var size=world.GiftSize;var phase=p.X;var baseY=p.Y;var age=p.Age;
  var duration=GiftAnimation.Duration(p.Day);
  // Opened gifts shrink to nothing over the last 0.36 seconds of their duration.
  var settle=opened ? 1-GiftAnimation.Smooth((age-duration+.36)/.36) : 1.0;
  // Closed gifts, and opened ones for their first 0.2 seconds, show the whole box squashed by
  // amount.
  if(!opened || age < 0.2){
   var bounds=GiftAnimation.ClosedBounds(p,size);
   double amount=opened?0.035*Math.Pow(Math.Sin(Math.PI*age/0.2),2):0;
   double nudgeX=0,nudgeY=0;
   // After 0.8 seconds of rest with no hover, the box wiggles at repeating intervals.
   if(!opened&&p.Hover<=0&&p.Resting>0.8){
    const double restingPeriod=0.7;double elapsed=0.8;int step=0;
    while(true){var interval=3+2*((step*7919+p.Day*31)%97)/96.0;
     if(p.Resting<elapsed+interval)break;elapsed+=interval;step++;}
    var restAge=p.Resting-elapsed;
    // A wiggle lasts 0.7 seconds and fades linearly.
    if(restAge<restingPeriod){var fade=1-restAge/restingPeriod;
     nudgeX=size*0.065*Math.Sin(restAge*2*Math.PI*4.5)*fade;
     nudgeY=size*0.06*Math.Abs(Math.Sin(restAge*2*Math.PI*2.25))*fade;
     amount+= 0.03*Math.Sin(restAge*2*Math.PI*4.5)*fade;}}
   // Width grows and height shrinks by the same fraction, so a positive amount flattens the box.
   GiftPart(2,phase+nudgeX,baseY-nudgeY,bounds.Width*(1+amount),bounds.Height*(1-amount));return;}
  var boxWidth=size*settle;var boxHeight=size*settle;
  GiftPart(0,phase,baseY,boxWidth,boxHeight);GiftConfetti(p,size,settle);
  var lift=GiftAnimation.Smooth((age-.2)/.46);
  var spread=GiftAnimation.Smooth((age-.66)/.32);
  // The lid rises with lift and settles back 16% as spread grows; the rise is capped at 0.42 box
  // height and at baseY-boxHeight, keeping it from passing y=0.
  var offset=Math.Min(boxHeight*0.42,Math.Max(0,baseY-boxHeight))*(lift-0.16*spread);
  GiftPart(1,phase,baseY-offset,boxWidth,boxHeight);}
 void PlowWake(Winter w,int ribbons,double distance){
  // Spray strength scales with load, clamped between 0.45 and 1.
  var width=w.PlowWidth;var strength=Math.Max(.45,Math.Min(1,w.PlowLoad/(width*.17)));
  for(int r=0;r<ribbons;r++)for(int i=0;i<12;i++){
   // t cycles 0..1 as the plow travels; each ribbon is shifted by 0.31 so they do not line up.
   double t=(i/12.0+distance/(width*.85)+r*.31)%1;
   double x=w.PlowX-w.PlowDirection*width*(.4+t*(.26+r*.12));
   double y=w.PlowY-width*(.02+(.08+r*.055)*4*t*(1-t));
   double size=width*(.005+.005*t);
   Add(4,r==0?1:2,x,y,size*1.4,size,strength*.62*Math.Sin(t*Math.PI));}
  // Eighteen puffs trail behind the plow, each fainter and lower than the one before.
  for(int i=0;i<18;i++){
   double b=.46+.05*i,fade=1-i/18.0;
   double x=w.PlowX-w.PlowDirection*width*b,pulse=.5+.5*Math.Sin(distance/(width*.09)+i*1.7);
   double height=width*(.016+.022*fade);
   Add(4,1,x,w.PlowY-height*.85,width*(.05+.015*pulse),height,.6*fade);
   Add(4,2,x,w.PlowY-width*.006,width*.05,width*.006,.8*fade);}}
 void MoundSpill(Winter w,double blade,double distance){
  // Spill appears only when load reaches 90% of the larger of MoundCeiling and MoundTop.
  if(w.PlowLoad<Math.Max(w.MoundCeiling,w.MoundTop)*0.9)return;
  var width=w.PlowWidth;
  var reach=Math.Max(w.PlowLoad*1.8,w.PlowMoundLength);
  var height=w.PlowLoad;
  // Three chunks cycle with distance, sliding along the mound and dropping from its top.
  for(int i=0;i<3;i++){var t=(distance/(width*.33)+i/3.0)%1;
   var size=width*.012*(1-.35*t);
   var x=blade+w.PlowDirection*reach*(.14+.55*t);
   var y=w.PlowY-height*(1-t)*(1-t)*.92-size*.6;
   Add(4,1,x,y,size*1.6,size*1.4,.9*(1-.5*t));}}
 void StarTrail(Winter w,double distance){
  var width=w.PlowWidth;var t=w.AnimationTime;
  // Sixteen crosses cycle with travel, fading in and out by sin(π·span) and twinkling over time.
  for(int i=0;i<16;i++){var span=(i/16.0+distance/(width*.95))%1;
   var x=w.PlowX-w.PlowDirection*width*(.47+.55*span)+Math.Sin(i*2.3+span*6)*width*.02;
   var y=w.PlowY-width*(.035+.2*span)-Math.Sin(i*1.7)*width*.025;
   var fade=Math.Sin(span*Math.PI);var twinkle=.55+.45*Math.Sin(t*9+i*1.9);
   var radius=width*.02*fade*twinkle*(i%3==0?1.35:1);
   // Crosses smaller than 0.6 units are skipped.
   if(radius<0.6)continue;
   var style=i%3==1?2:4;
   Add(5,style,x-radius,y,x+radius,y,Math.Max(1,width*.0045));
   Add(5,style,x,y-radius,x,y+radius,Math.Max(1,width*.0045));
   Add(4,2,x,y,radius*.32,radius*.32,.9*fade);}}
 /// <summary>
 /// Strength peaks when the front is at one of two fixed fractions of the area width, mirrored by
 /// direction, falls linearly within 34·PlowScale, then is smoothed: 10 units off gives 0.706, then
 /// 0.791.
 /// </summary>
 static double BlinkAt(Winter w,double front){double strength=0;
  double radius=34*w.PlowScale;
  foreach(var position in new[]{.3,.62}){
   double x=(w.PlowDirection>0?position:1-position)*w.Area.Width;
   strength=Math.Max(strength,1-Math.Min(1,Math.Abs(front-x)/radius));}
  return strength*strength*(3-2*strength);}
 void Beacon(double x,double y,double size,double beacon){
  // Cubic brightness keeps the flash short; Beacon 0.5 gives 0.125.
  var brightness=Math.Pow(beacon,3);
  Add(4,4,x,y,size*0.12,size*0.08,0.42*brightness);
  Add(4,4,x,y,size*0.06,size*0.042,0.8*brightness);
  Add(4,4,x,y,size*0.016,size*0.016,0.2+0.8*brightness);}
 void Headlight(double x,double y,double size,int facing,double on){
  // Headlights below 0.02 strength emit nothing; the widest ellipse is shifted toward facing.
  if(on<0.02)return;
  Add(4,2,x+facing*size*0.16,y+size*0.012,size*0.17,size*0.035,0.18*on);
  Add(4,2,x,y,size*0.11,size*0.075,0.35*on);
  Add(4,4,x,y,size*0.05,size*0.045,0.5*on);
  Add(4,2,x,y,size*0.022,size*0.022,0.95*on);}
 /// <summary>
 /// Places the sprite so its anchor, given as fractions of its size, lands on (x,y); the
 /// anchor-to-center offset is turned by -degrees and its x mirrored. Anchor (0,0.5), width 100, no
 /// angle puts the center at x+50, or x-50 mirrored.
 /// </summary>
 internal void RigPart(MarketRigLayer layer,double x,double y,double width,double height,
  double anchorX,double anchorY,double degrees,bool mirror,double opacity=1){
  if(layer==null || width<=0 || height<=0 || opacity<=0)return;
  double radians=-degrees*Math.PI/180;
  double lx=(0.5-anchorX)*width,ly=(0.5-anchorY)*height;
  double cx=x+(mirror?-1:1)*(lx*Math.Cos(radians)-ly*Math.Sin(radians));
  double cy=y+lx*Math.Sin(radians)+ly*Math.Cos(radians);
  // Partial opacity is set by a kind 15 record before the sprite and reset to 1 after it.
  if(opacity<1)Add(15,0,0,0,0,0,opacity);
  Add(mirror?14:13,layer.Slot,cx-width*.5,cy-height*.5,width,height,-degrees);
  if(opacity<1)Add(15,0,0,0,0,0,1);}
 /// <summary>
 /// Runs a 10-second loop: idle for 8 seconds, then the gesture clip for 2; neighboring poses are
 /// blended by the fractional frame.
 /// </summary>
 void DressRig(Ball ball,MarketRig rig,double x,double baseY,double settle,bool behind){
  // rigTime 23.5 gives idle at t 3.5; 28.6 gives gesture at t 0.6.
  double local=rigTime%10;var mood=local>=8?"gesture":"idle";var t=mood=="gesture"?local-8:local;
  var clip=rig.Clips[mood];
  // With Fps 12 and t 0.6, position is 7.2: frame 7 if there are at least 8 poses, blended 20%
  // toward the next.
  var position=t*rig.Fps;int frame=(int)position%clip.Poses.Length;
  double phase=position-Math.Floor(position);
  var first=clip.Poses[frame];var second=clip.Poses[(frame+1)%clip.Poses.Length];
  var headSphere=first.Spheres[1];var torsoSphere=first.Spheres[2];
  double torsoY=ball.MiddleY+baseY-ball.Y-settle;
  double headY=ball.Top+ball.HeadRadius+baseY-ball.Y-settle;
  double faceX=torsoSphere[0],faceY=torsoSphere[1];
  // In the front pass the first face layer's blended point is kept for the eyes.
  if(!behind)for(int i=0;i<first.Layers.Length;i++){var layer=first.Layers[i];if(layer.Part!="face")continue;
   var next=i<second.Layers.Length && second.Layers[i].Part=="face" ? second.Layers[i] : layer;
   faceX=layer.Point[0]+(next.Point[0]-layer.Point[0])*phase;
   faceY=layer.Point[1]+(next.Point[1]-layer.Point[1])*phase;
   break;}
  for(int i=0;i<first.Layers.Length;i++){
   var first_layer=first.Layers[i];var arm=first_layer.Part.StartsWith("arm-",StringComparison.Ordinal);
   // Arm layers go only in the behind pass and all other layers only in the front pass.
   if(arm!=behind)continue;
   // A layer blends with the next pose only if that pose has the same part at the same index;
   // otherwise it holds still.
   var second_layer=i<second.Layers.Length && second.Layers[i].Part==first_layer.Part
    ? second.Layers[i] : first_layer;
   double drawnX=first_layer.Point[0]+(second_layer.Point[0]-first_layer.Point[0])*phase;
   double drawnY=first_layer.Point[1]+(second_layer.Point[1]-first_layer.Point[1])*phase;
   // IEEERemainder takes the short way around: 350° to 10° moves by +20°, not -340°.
   double drawnAngle=first_layer.Angle+Math.IEEERemainder(second_layer.Angle-first_layer.Angle,360)*phase;
   var source_layer=rig.Layers[first_layer.Part];
   bool face=first_layer.Part=="face" || first_layer.Part=="hat" ||
    first_layer.Part.StartsWith("eye-",StringComparison.Ordinal);
   // Face, hat and eye layers are measured from Spheres[2] and sized by HeadRadius; the rest from
   // Spheres[1] and MiddleRadius.
   var source=face?torsoSphere:headSphere;
   double scale=(face?ball.HeadRadius:ball.MiddleRadius)/source[2];
   double cx=x+(drawnX-source[0])*scale;double cy=(face?headY:torsoY)+(drawnY-source[1])*scale;
   double width=(first_layer.Width+(second_layer.Width-first_layer.Width)*phase)*scale;
   // Arms and props are pulled 35% toward a shoulder point on their side and shrunk to 65%.
   if(arm || first_layer.Part=="prop"){
    double side=drawnX<headSphere[0]?-1:1;
    double anchorX=x+side*ball.MiddleRadius*0.65,anchorY=torsoY-ball.MiddleRadius*0.12;
    cx=anchorX+(cx-anchorX)*0.65;cy=anchorY+(cy-anchorY)*0.65;width*=0.65;
   }
   double scaleY=first_layer.ScaleY+(second_layer.ScaleY-first_layer.ScaleY)*phase;
   if(first_layer.Part=="face"){width*=0.7;scaleY*=0.9;cy+=ball.HeadRadius*0.09;}
   else if(first_layer.Part.StartsWith("eye-",StringComparison.Ordinal)){
    var left=first_layer.Part=="eye-left";
    // Eyes ignore their own layer position and sit at fixed offsets from the blended face point.
    cx=x+(faceX-torsoSphere[0])*scale
     +ball.HeadRadius*(left?-0.31:0.31);
    cy=headY+(faceY-torsoSphere[1])*scale
     -ball.HeadRadius*(left?0.25:0.27);
    width=ball.HeadRadius*(left?0.19:0.18);
    scaleY=0.87+0.13*scaleY;}
   else if(first_layer.Part=="torso"){
    // hatAxisY is the head-center-to-chord distance where the head and middle circles meet; dx 50,
    // r 30, R 40 give 18, a chord 48 wide, and with overlap 0.6 a width limit of 80.
    var dx=torsoY-headY;var r=ball.HeadRadius;var R=ball.MiddleRadius;
    var hatAxisY=(dx*dx+r*r-R*R)/(2*dx);
    hatAxisY=Math.Max(0.3*r,Math.Min(0.76*r,hatAxisY));
    cy=headY+hatAxisY;
    double hatWidth=2*Math.Sqrt(Math.Max(0,r*r-hatAxisY*hatAxisY));
    double overlap=rig.Sku=="winter.snowman.warm-neighbor" ? 0.73 : 0.6;
    width=Math.Min(width,Math.Min(R*2.12,hatWidth/overlap));}
   double height=width/source_layer.Aspect*scaleY;
   // Torso height is capped to reach just past the middle sphere's bottom, never under 0.58 middle
   // radii.
   if(first_layer.Part=="torso")height=Math.Min(height,Math.Max(ball.MiddleRadius*0.58,torsoY+ball.MiddleRadius*1.08-cy));
   RigPart(source_layer,cx,cy,width,height,first_layer.Anchor[0],first_layer.Anchor[1],
    drawnAngle,false);}
  // Decorative snow spots are added after the front layers, with opacity from spot[2]/255.
  if(!behind && first.DecorativeSnow!=null)foreach(var spot in first.DecorativeSnow){
   double scale=ball.MiddleRadius/headSphere[2];
   Add(4,1,x+(spot[0]-headSphere[0])*scale,torsoY+(spot[1]-headSphere[1])*scale,
    scale,scale,spot[2]/255);}}
 void Kit(string name,double x,double y,double width,double ax,double ay,double degrees=0,
  bool mirror=false,double opacity=1){
  // Unknown sprite names emit nothing; height follows the sprite's aspect ratio.
  MarketRigLayer layer;if(!SnowmanKit.Sprites.TryGetValue(name,out layer))return;
  RigPart(layer,x,y,width,width/layer.Aspect,ax,ay,degrees,mirror,opacity);}
 void KitSized(string name,double x,double y,double width,double height,double ax,double ay,
  double degrees=0){
  MarketRigLayer layer;if(!SnowmanKit.Sprites.TryGetValue(name,out layer))return;
  RigPart(layer,x,y,width,height,ax,ay,degrees,false);}
 /// <summary>
 /// Uses the same rotation and mirroring as RigPart, so points stay on sprites placed by it.
 /// </summary>
 static Point Rotated(double x,double y,double localX,double localY,double degrees,bool mirror){
  double radians=-degrees*Math.PI/180;
  double rotatedX=localX*Math.Cos(radians)-localY*Math.Sin(radians);
  double rotatedY=localX*Math.Sin(radians)+localY*Math.Cos(radians);
  return new Point(x+(mirror?-rotatedX:rotatedX),y+rotatedY);}
 void Arm(string sprite,SnowmanKit.Pose p,int side,double degrees,double length){
  // The shoulder sits 0.7 torso radii out and 0.28 up; the anchor is 4 pixels into the sprite, and
  // left arms are mirrored.
  double shoulderX=p.X+side*p.Torso*0.7,shoulderY=p.TorsoY-p.Torso*0.28;
  double anchorY=sprite=="arm-baton" ? 32.0/60 : sprite=="arm-mitten" ? 26.0/52 : 0.5;
  Kit(sprite,shoulderX,shoulderY,length,4.0/(sprite=="arm-baton"?170:130),
   anchorY,degrees,side<0,1);}
 /// <summary>
 /// Maps a pixel (tipX,tipY) on a width×height arm sprite to the screen; it must get the same side,
 /// degrees and length as the matching Arm call or the point drifts off the arm.
 /// </summary>
 Point Hand(string sprite,SnowmanKit.Pose p,int side,double degrees,double length,
  double tipX,double tipY,double width,double height){
  double shoulderX=p.X+side*p.Torso*0.7,shoulderY=p.TorsoY-p.Torso*0.28;
  // scaleX is the arm's drawn height, used to scale the vertical offset from the anchor row.
  double scaleX=length/(width/height);
  return Rotated(shoulderX,shoulderY,
   (tipX-4)/width*length,(tipY-(sprite=="arm-baton"?32:sprite=="arm-mitten"?26:25))/height*scaleX,
   degrees,side<0);}
 /// <summary>
 /// Every sphere but the top gets buttons; the second from top gets three only when torso is true,
 /// and the others two.
 /// </summary>
 void Buttons(Ball ball,double x,double dy,double settle,string sprite,bool torso){
  double yy=ball.Y+dy;
  for(int i=0;i<ball.Size;i++){if(i>0)yy-=ball.Rise(i);
   double r=ball.At(i);bool vest=i==ball.Size-2;
   if(i>=ball.Size-1||(vest&&!torso))continue;
   int count=vest?3:2;
   double size=(vest?ball.MiddleRadius:Math.Min(r,ball.MiddleRadius*1.4))*0.17;
   // Three buttons sit at -0.36, 0 and 0.36 radius; two at -0.22 and 0.2.
   for(int j=0;j<count;j++){double level=count==3?(j-1)*0.36:j==0?-0.22:0.2;
    Kit(sprite,x+r*0.05,yy+r*level-settle,size,0.5,0.5);}}}
 void KitFigure(Ball ball,string look,double x,double dy){
  var settle=(1-ball.Decoration)*Math.Min(ball.HeadRadius,ball.MiddleRadius)*0.12;
  var pose=new SnowmanKit.Pose{X=x,Head=ball.HeadRadius,Torso=ball.MiddleRadius,Time=rigTime,
   HeadY=ball.Top+ball.HeadRadius+dy-settle,TorsoY=ball.MiddleY+dy-settle};
  double dx=pose.TorsoY-pose.HeadY;
  // Same circle-intersection depth as DressRig's hat axis; Max(1,dx) prevents dividing by zero,
  // and the result is kept within 0.3..0.8 head radii.
  double hatDrop=(dx*dx+pose.Head*pose.Head-pose.Torso*pose.Torso)/(2*Math.Max(1,dx));
  pose.NeckY=pose.HeadY+Math.Max(0.3*pose.Head,Math.Min(0.8*pose.Head,hatDrop));
  double t=pose.Time,arm=pose.Torso*1.12;
  bool plain=look==null || look=="winter.snowman.base";
  // The cape and back orbit come before arms and spheres so the body follows them in Items.
  if(look=="winter.snowman.winter-keeper"){
   double widest=pose.Torso;for(int i=0;i<ball.Size-1;i++)widest=Math.Max(widest,ball.At(i));
   double capeTop=pose.NeckY-pose.Torso*0.12;double capeBottom=ball.Y+dy+ball.Radius*0.55-settle;
   double width=Math.Max(pose.Torso*3.1,widest*2.45);
   KitSized("cape",x,capeTop,width,Math.Max(width*0.6,capeBottom-capeTop),0.5,0.03,
    1.4*Math.Sin(t*0.9));
   Orbit(pose,false);}
  if(!plain){
   if(look=="winter.snowman.warm-neighbor"){
    Arm("arm-mitten",pose,-1,18,arm);Arm("arm-mitten",pose,1,22,arm);
   }else if(look=="winter.snowman.lamplighter"){
    Arm("arm",pose,-1,-6,arm);Arm("arm",pose,1,24,arm);
   }else if(look=="winter.snowman.christmas-maestro"){
    Arm("arm",pose,-1,14+6*Math.Sin(t*1.6+1),arm);
    Arm("arm-baton",pose,1,26+20*Math.Sin(t*3.1),arm*1.18);
   }else if(look=="winter.snowman.winter-keeper"){
    Arm("arm",pose,-1,16,arm);Arm("arm",pose,1,4,arm);
    // The staff is placed at the hand point computed with the same arguments as the right Arm call
    // above.
    var hand=Hand("arm",pose,1,4,arm,104,13,130,50);
    Kit("staff",hand.X,hand.Y,pose.Torso*0.62,0.5,0.55);
   }}
  double yy=ball.Y+dy;
  // Spheres follow the arms and cape so they come later in Items.
  for(int i=0;i<ball.Size;i++){if(i>0)yy-=ball.Rise(i);
   Sphere(x,yy,ball.At(i),i==0?ball.Angle:i*1.2);}
  if(ball.Crack>0){var f=ball.Radius*Math.Min(1,ball.Crack/0.18);var cy=ball.Y+dy;
   Add(5,5,x-0.32*f,cy+0.54*f,x-0.1*f,cy+0.3*f,Math.Max(0.65,ball.Radius*0.035));
   Add(5,5,x-0.1*f,cy+0.3*f,x-0.17*f,cy+.16*f,Math.Max(.65,ball.Radius*.029));}
  // The plain look gets both ornament bands and two coal buttons on each lower sphere, without the
  // vest row.
  if(plain){
   var scale=ball.MiddleRadius/56;
   Ornament(x,ball.MiddleY+dy-120*scale-settle,scale,66,162);
   Ornament(x,ball.Top+dy-settle,ball.HeadRadius/43.5,0,66);
   Buttons(ball,x,dy,settle,"btn-coal",false);
   return;}
  Buttons(ball,x,dy,settle,look=="winter.snowman.christmas-maestro"?"btn-gold":
    look=="winter.snowman.winter-keeper"?"btn-ice":"btn-coal",true);
  Ornament(x,ball.Top+dy-settle,ball.HeadRadius/43.5,0,66);
  if(look=="winter.snowman.warm-neighbor")
   {Kit("scarf-teal",x,pose.NeckY,pose.Head*2.35,0.5,0.36);
    Kit("beanie",x,pose.HeadY-pose.Head*0.28,pose.Head*2.2,0.5,0.93,
     2*Math.Sin(t*1.2));}
  else if(look=="winter.snowman.lamplighter"){
   Kit("scarf-amber",x,pose.NeckY,pose.Head*2.35,0.5,0.36);
   Kit("cap",x-pose.Head*0.06,pose.HeadY-pose.Head*0.42,pose.Head*2.15,0.5,0.8,-4);
   var hand=Hand("arm",pose,-1,-6,arm,108,12,130,50);
   double angle=7*Math.Sin(t*1.7);
   Kit("lantern",hand.X,hand.Y,pose.Torso*0.62,0.5,0.03,angle);
   // The flame point is rotated with the lantern's swing, so the glow follows it.
   var @base=Rotated(hand.X,hand.Y,0,pose.Torso*0.62/0.6*0.52,angle,false);
   // Two sines at unrelated rates give an uneven flicker between about 0.18 and 0.92.
   double flame=0.55+0.25*Math.Sin(t*11.3)+0.12*Math.Sin(t*23.7);
   Add(4,4,@base.X,@base.Y,pose.Torso*0.3,pose.Torso*0.3,0.22*flame);
   Add(4,4,@base.X,@base.Y,pose.Torso*0.12,pose.Torso*0.14,0.55*flame);}
  else if(look=="winter.snowman.christmas-maestro"){
   Kit("bowtie",x,pose.NeckY+pose.Head*0.06,pose.Head*1.05,0.5,0.5,
    3*Math.Sin(t*3.1));
   Kit("tophat",x,pose.HeadY-pose.Head*0.7,pose.Head*1.9,0.5,0.87,
    1.2*Math.Sin(t*3.1));
   double angle=26+20*Math.Sin(t*3.1);
   var tip=Hand("arm-baton",pose,1,angle,arm*1.18,165,6,170,60);
   // Four notes cycle upward from the baton tip, a quarter cycle apart, and fade in and out.
   for(int i=0;i<4;i++){double cycle=(t*0.42+i/4.0)%1;
    double nx=tip.X+pose.Torso*(0.15+0.9*cycle)+Math.Sin(cycle*6.3+i)*pose.Torso*0.18;
    double ny=tip.Y-pose.Head*(0.25+2.3*cycle);
    Kit("note",nx,ny,pose.Head*0.55,0.5,0.5,12*Math.Sin(t*2+i),i%2==1,
     Math.Min(1,1.6*Math.Sin(cycle*Math.PI)));}
  }
  else if(look=="winter.snowman.winter-keeper"){
   Kit("fur",x,pose.NeckY+pose.Head*0.04,pose.Head*2.45,0.5,0.48);
   Kit("crown",x,pose.HeadY-pose.Head*0.7,pose.Head*1.9,0.5,0.86);
   var hand=Hand("arm",pose,1,4,arm,104,13,130,50);
   // The orb sits a fixed distance above the right hand.
   var orb=new Point(hand.X,hand.Y-pose.Torso*0.62/0.23333333333333334*0.42333333333333334);
   double pulse=0.5+0.5*Math.Sin(t*2.4);
   Add(4,0,orb.X,orb.Y,pose.Torso*(0.42+0.08*pulse),pose.Torso*(0.42+0.08*pulse),
    0.25+0.25*pulse);
   Add(4,2,orb.X,orb.Y,pose.Torso*0.16,pose.Torso*0.16,0.35+0.4*pulse);
   // Each crown sparkle appears only while its rise is at least 0.6.
   for(int i=0;i<3;i++){double extra=Math.Max(0,Math.Sin(t*2.6+i*2.1));double rise=pose.Head*0.16*extra;
    if(rise<0.6)continue;
    double sx=x+pose.Head*(-0.5+0.5*i)*0.75,sy=pose.HeadY-pose.Head*(1.48-0.18*Math.Abs(i-1));
    Add(5,2,sx-rise,sy,sx+rise,sy,Math.Max(1,pose.Head*0.025));
    Add(5,2,sx,sy-rise,sx,sy+rise,Math.Max(1,pose.Head*0.025));}
   Orbit(pose,true);}}
 void Orbit(SnowmanKit.Pose p,bool front){
  // Six flakes circle on an ellipse; those with positive sine come in the front pass at 0.95
  // opacity, the rest in the back pass at 0.55.
  for(int i=0;i<6;i++){double a=p.Time*0.9+i*Math.PI/3;
   bool sign=Math.Sin(a)>0;if(sign!=front)continue;
   double x=p.X+Math.Cos(a)*p.Torso*1.55;
   double y=(p.HeadY+p.TorsoY)*0.5+Math.Sin(a)*p.Torso*0.38;
   double size=p.Head*(0.3+0.1*Math.Sin(a))*(i%2==0?1:0.75);
   Kit("flake",x,y,size,0.5,0.5,p.Time*40+i*25,false,front?0.95:0.55);}}
 bool WholeSnowman(Ball ball,string sku,double x,double dy){
  // Only finished balls whose sku appears in SnowmanPerformance.Names take this path.
  if(!ball.Finished)return false;
  int index=Array.IndexOf(SnowmanPerformance.Names,sku);if(index<0)return false;
  var p=SnowmanPerformance.Get(index);if(p==null)return false;
  // Spheres below the top three each get their own bitmap slot, placed from the bottom upward.
  int bottom=ball.Size-3;double centerY=ball.Y+dy;
  for(int i=0;i<bottom;i++){if(FigureCount==Figures.Count)Figures.Add(new SnowmanBitmap());
   var box=Figures[FigureCount].BaseSphere(p,x,centerY,ball.At(i),ball.At(bottom+1)*0.085);
   // The style slot carries the Figures index so the record can be matched with its bitmap.
   Add(17,FigureCount++,box.X,box.Y,box.Width,box.Height);
   centerY-=ball.Rise(i+1);}
  double head=-ball.Rise(bottom+1);double neck=head-ball.Rise(bottom+2);
  // A 10-second cycle: action 0 loops, then action 1 plays once at the end. Action 1 with 30
  // frames at 15 fps leaves 8 seconds of idle.
  double period=10;double localTime=rigTime%period;
  var action=p.Action(1);
  double idleDuration=period-(double)action.Frames/action.Fps;
  int actionIndex=localTime>=idleDuration?1:0;
  action=p.Action(actionIndex);
  // The one-shot action stops on its last frame; the idle action wraps.
  int frame=actionIndex==1
   ?Math.Min(action.Frames-1,(int)((localTime-idleDuration)*action.Fps))
   :(int)(localTime*action.Fps)%action.Frames;
  if(FigureCount==Figures.Count)Figures.Add(new SnowmanBitmap());
  var figureBox=Figures[FigureCount].Prepare(p,action,frame,x,centerY,neck,
   head,ball.At(bottom+2),ball.At(bottom+1),ball.At(bottom),bottom>0);
  Add(17,FigureCount++,figureBox.X,figureBox.Y,figureBox.Width,figureBox.Height,frame);
  return true;}
 /// <summary>
 /// Returns false only when neither the requested design nor design 0 has a clip, which makes Build
 /// use its fallback art.
 /// </summary>
 bool DrawMarketPlow(Winter w){
 int design=w.PlowDesign;
 var clip=PlowClip.Get(design);
 if(clip==null){design=0;clip=PlowClip.Get(0);}
 if(clip==null)return false;
 // The clip is flipped when travel direction differs from the side the clip faces.
 bool flip=(w.PlowDirection<0)!=(clip.Side=="left");
 double scale=w.PlowWidth/(clip.VisibleRight-clip.VisibleLeft);
 double blade=w.PlowX+w.PlowDirection*w.PlowWidth*0.49;
 // Left edge chosen so the clip's blade column lands 0.49 plow width ahead of PlowX.
 double left=blade-(flip?clip.Width-clip.BladeX:clip.BladeX)*scale;
 double trailingTireX=left+(flip?clip.Width-clip.TireX:clip.TireX)*scale;
 // Top chosen so the trailing tire touches the plow surface.
 double top=w.PlowSurface(trailingTireX)-clip.TireY*scale;
 double rollTurns=w.TreadPhase*w.PlowWidth*0.055;
 int frame=clip.FrameAt(rollTurns,scale);
 if(design==5)PlowWake(w,2,rollTurns);
 if(design==6)StarTrail(w,rollTurns);
 // Clamped into the area before looking up the ground lane.
 double clipTrailingX=Math.Max(0,Math.Min(w.Area.Width-0.001,trailingTireX));
 var lane=w.GroundLane(clipTrailingX);double bankTop=lane.Y;
 // The rectangle runs from the clip's top down to the lane's bank top.
 Add(8,0,left,top,clip.Width*scale,Math.Max(0,bankTop-top));
 // Extra carries the frame, as -1-frame when flipped, so frame 0 flipped becomes -1.
 Add(PrimitiveKind.Garage,design,left,top,clip.Width*scale,clip.Height*scale,flip?-1-frame:frame);Add(9,0,0,0,0,0);
 // Bank snow is laid again over the plow's lower part from 0.12 plow width above the tire line.
 BankForeground(lane,left,left+clip.Width*scale,top+clip.TireY*scale-w.PlowWidth*0.12);
 // Maps clip x coordinates to the screen, mirrored when flipped.
 Func<double,double> clipX=clipOriginal=>left+(flip?clip.Width-clipOriginal:clipOriginal)*scale;
 double[] beacon=design==0?classicBeacon:PlowClip.RoofBeacons.Flash(clip.Sku);
 if(beacon!=null)Beacon(clipX(beacon[0]),top+beacon[1]*scale,w.PlowWidth,w.Beacon);
 // Headlights only for designs with a non-null entry; they glow near BlinkAt's spots.
 var positions=design<headlights.Length?headlights[design]:null;
 if(positions!=null){double glow=BlinkAt(w,blade);
  foreach(var p in positions)Headlight(clipX(p[0]),top+p[1]*scale,w.PlowWidth,w.PlowDirection,glow);}
 return true;}}
}
