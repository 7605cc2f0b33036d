/*
 * Builds one shared texture atlas from bundled images and drawn shapes, then hands it to a native
 * DirectComposition renderer through a handle-based surface API. The static constructor paints
 * every art region onto one canvas 1152 pixels wide and keeps the result as Pbgra32 bytes.
 * SetPrivateArt repaints rig cells in those bytes and bumps a revision counter. Open creates the
 * native surface from the current bytes. Submit first re-uploads stale art, snowman textures and
 * the plow sheet, then draws the frame's primitives; any negative native code sets Status and
 * disposes the surface.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using D = System.Drawing;
namespace PeldaRo{internal sealed class Gpu:IDisposable{
/// <summary>
/// Cell size for art slots 0 to 5, laid out 3 across and 2 down above y 768; also passed to
/// create_surface.
/// </summary>
const int CellSize=384;
/// <summary>
/// Slots 0 to 5 hold the large art, and market and private rig layers start at slot 21.
/// </summary>
internal static readonly BitmapSource[] Art=new BitmapSource[21+MarketRig.Sprites.Count+PrivateRigArt.Skus.Length*PrivateRigArt.SlotsPerRig];
/// <summary>
/// Filled from a 9 by 6 grid of 128-pixel cells in yeti-motion.png.
/// </summary>
internal static readonly BitmapSource[] YetiFrames=new BitmapSource[54];
internal static readonly BitmapSource[] SnowFaces=SnowMaterial.Bake();
/// <summary>
/// Painted left to right on the row at y 2304 with a 1-pixel gap, which spans 476 plus 15 pixels,
/// so 491 in total.
/// </summary>
internal static readonly int[] FlakeDiscSizes={3,4,5,6,8,10,12,16,20,24,32,48,64,96,128};
/// <summary>
/// pixels is the atlas shared by every instance; artRevision counts edits to it, and each instance
/// compares it with its own appliedRevision.
/// </summary>
static byte[] pixels;static int artRevision;
int appliedRevision;
internal static BitmapSource GuideSnowman,GuideGift,GuideYeti;
[DllImport("Wallpip.Render.dll",EntryPoint="create_surface_v7",CallingConvention=CallingConvention.Cdecl)]static extern int create_surface(int x,int y,int width,int height,byte[] pixels,int cell,int atlasHeight,out IntPtr result,out int stage);
[DllImport("Wallpip.Render.dll",CallingConvention=CallingConvention.Cdecl)]static extern int replace_surface_art(IntPtr surface,byte[]pixels,int width,int height);
[DllImport("Wallpip.Render.dll",CallingConvention=CallingConvention.Cdecl)]static extern int set_plow_sheet(IntPtr surface,byte[]pixels,int width,int height);
[DllImport("Wallpip.Render.dll",CallingConvention=CallingConvention.Cdecl)]static extern int draw_surface(IntPtr surface,[In]Primitive[] primitives,int count);
[DllImport("Wallpip.Render.dll",CallingConvention=CallingConvention.Cdecl)]static extern void release_surface(IntPtr surface);
[DllImport("Wallpip.Render.dll",CallingConvention=CallingConvention.Cdecl)]static extern int set_snowman_frame(IntPtr surface,int index,byte[]pixels,int width,int height);
/// <summary>
/// 368 by 612 pixels at 192 dpi is 184 by 306 units, so the coordinates below are in those units;
/// each side gets an arm ending at an elbow with two twigs.
/// </summary>
static BitmapSource Decorations(){DrawingVisual v=new DrawingVisual();var stroke=new Pen(new SolidColorBrush(Color.FromRgb(103,65,45)),3.3){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};var coal=new RadialGradientBrush(Color.FromRgb(85,90,97),Color.FromRgb(22,30,39)){GradientOrigin=new Point(.32,.22)};
var scarf=new LinearGradientBrush(Color.FromRgb(238,52,67),Color.FromRgb(192,27,48),75);
using(var c=v.RenderOpen()){foreach(var direction in new[]{-1,1}){var elbow=new Point(92+direction*74,104);c.DrawLine(stroke,new Point(92+direction*46,119),elbow);c.DrawLine(stroke,elbow,new Point(92+direction*89,98));c.DrawLine(stroke,elbow,new Point(92+direction*80,86));}
c.DrawGeometry(scarf,null,Geometry.Parse("M60,70 Q90,79 124,69 L124,77 Q95,89 61,78 Z M101,76 L113,74 L121,114 L110,117 Z"));
c.DrawGeometry(new LinearGradientBrush(Colors.Orange,Colors.DarkOrange,75),null,Geometry.Parse("M91,43 Q94,40 100,42 L124,46 L92,50 Z"));
foreach(Point p in new[]{new Point(78,34),new Point(98,33)})c.DrawEllipse(coal,null,p,3.4,3.7);
// Five mouth dots step 6 units in x while a sine lifts them by up to 3 units.
for(int i=0;i<5;i++)c.DrawEllipse(coal,null,new Point(74+i*6,54+Math.Sin(i*Math.PI/4)*3),1.3,1.4);
for(int i=0;i<3;i++)c.DrawEllipse(coal,null,new Point(92,116+i*18),3.5,4.3);}
var bitmap=new RenderTargetBitmap(368,612,192,192,PixelFormats.Pbgra32);bitmap.Render(v);bitmap.Freeze();return bitmap;}
/// <summary>
/// OnLoad reads the whole stream before the using block disposes it, and Freeze makes the bitmap
/// shareable.
/// </summary>
static BitmapSource Image(string name){using(var source=Studio.Asset(name)){var bitmap=new BitmapImage();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.StreamSource=source;bitmap.EndInit();bitmap.Freeze();return bitmap;}}
static Gpu(){
// decorated and crops are read together by slot, and a null entry leaves that slot as a 1-pixel
// transparent image.
var plates=Image("toys.png");var decorated=new[]{plates,null,Image("plow-trail.png"),plates,plates,null};
var transparent=BitmapSource.Create(1,1,96,96,PixelFormats.Pbgra32,null,new byte[4],4);transparent.Freeze();
var crops=new[]{new Int32Rect(44,8,409,482),new Int32Rect(14,146,1510,743),new Int32Rect(64,139,1436,783),new Int32Rect(15,530,466,463),new Int32Rect(548,526,440,469),new Int32Rect(23,165,1492,682)};
var canvas=new DrawingVisual();RenderOptions.SetBitmapScalingMode(canvas,BitmapScalingMode.HighQuality);using(var c=canvas.RenderOpen()){
// Slot 0 must load GuideSnowman before slot 3 passes it to MakeSheet; slot 3 keeps its toys crop
// as GuideYeti while its cell shows the outfit sheet.
for(int slot=0;slot<6;slot++){BitmapSource img=transparent;if(decorated[slot]!=null){var part=new CroppedBitmap(decorated[slot],crops[slot]);part.Freeze();img=part;}Art[slot]=img;if(slot==0){GuideSnowman=Image("winter-snowman.png");Art[0]=Decorations();}if(slot==3){GuideYeti=img;Art[slot]=SnowmanOutfit.MakeSheet(GuideSnowman);}if(slot==4){Art[4]=Image("winter-gift.png");GuideGift=GiftAnimation.ClosedIcon(Art[4]);}
// For example, slot 4 lands at x 384, y 384.
c.DrawImage(Art[slot],new Rect(slot%3*CellSize,slot/3*CellSize,CellSize,CellSize));}
// Six faces per row of 192 from y 768, so face 7 sits at x 192, y 960.
for(int i=0;i<SnowFaces.Length;i++)c.DrawImage(SnowFaces[i],new Rect(i%6*192,768+i/6*192,192,192));
// Frame i comes from column i%9 and row i/9, so frame 10 is at (128,128); the full sheet is also
// drawn from y 1536 to 2304.
const int motionCell=128;var motion=Image("yeti-motion.png");for(int i=0;i<YetiFrames.Length;i++){var frame=new CroppedBitmap(motion,new Int32Rect(i%9*motionCell,i/9*motionCell,motionCell,motionCell));frame.Freeze();YetiFrames[i]=frame;}c.DrawImage(motion,new Rect(0,1536,motionCell*9,motionCell*6));
int discX=0;foreach(var d in FlakeDiscSizes){c.DrawEllipse(Brushes.White,null,new Point(discX+d*.5,2304+d*.5),d*.5,d*.5);discX+=d+1;}
const int marketCell=192;
// A layer's cell index is Slot-21, six cells per row from y 2688.
foreach(var layer in MarketRig.Sprites){int n=layer.Slot-21;var image=layer.Image??Image("market-rig/"+layer.File);Art[layer.Slot]=image;c.DrawImage(image,new Rect(n%6*marketCell,2688+n/6*marketCell,marketCell,marketCell));}
}
// Rounds up to whole rows of six, so 7 sprites give 2 rows and a height of 3072.
int rows=2688+(MarketRig.Sprites.Count+5)/6*192;
var bitmap=new RenderTargetBitmap(1152,rows,96,96,PixelFormats.Pbgra32);bitmap.Render(canvas);
pixels=new byte[bitmap.PixelWidth*bitmap.PixelHeight*4];bitmap.CopyPixels(pixels,bitmap.PixelWidth*4,0);}
internal static void SetPrivateArt(PrivateRigArt pack,bool enable){
const int cell=192,width=6*cell,stride=width*4;
int rows=2688+(Art.Length-21+5)/6*cell;
// The buffer only grows, and only when enabling, so space from earlier private art stays.
if(enable&&pixels.Length<rows*stride)Array.Resize(ref pixels,rows*stride);
foreach(var y in pack.Rig.Layers.Values){var image=enable?pack.Images[y.File]:null;Art[y.Slot]=image;int ordinal=y.Slot-21,x=ordinal%6*cell,yy=2688+ordinal/6*cell;
// The image is scaled into one 192 cell, then copied with the atlas stride at offset
// yy*stride+x*4; ordinal 8, for example, goes to x 384, y 2880.
if(image!=null){var scene=new DrawingVisual();RenderOptions.SetBitmapScalingMode(scene,BitmapScalingMode.HighQuality);using(var c=scene.RenderOpen())c.DrawImage(image,new Rect(0,0,cell,cell));var r=new RenderTargetBitmap(cell,cell,96,96,PixelFormats.Pbgra32);r.Render(scene);r.CopyPixels(Int32Rect.Empty,pixels,stride,yy*stride+x*4);}
else for(int row=0;row<cell;row++)Array.Clear(pixels,(yy+row)*stride+x*4,cell*4);}
// Makes each active Gpu re-upload the whole atlas on its next Submit.
artRevision++;}
internal string Status="Waiting for window";
public bool Active{get{return handle!=IntPtr.Zero;}}
IntPtr handle;
internal void Open(IntPtr h,D.Rectangle area){
// create_surface receives the current bytes, so this revision counts as applied; the height is
// bytes divided by 1152*4.
try{appliedRevision=artRevision;int stage;int code=create_surface(area.X,area.Y,area.Width,area.Height,pixels,CellSize,pixels.Length/(1152*4),out handle,out stage);Status=code==0?"DirectComposition":"0x"+code.ToString("X8")+" at "+stage;}
catch(DllNotFoundException error){Status=error.Message;}
catch(BadImageFormatException error){Status=error.Message;}
catch(EntryPointNotFoundException error){Status=error.Message;}
}
BitmapSource activeVehicleSheet;
internal bool Submit(FrameData frame){var data=frame.Items;var n=frame.Count;if(!Active)return false;
// A negative code disposes the surface, so Active turns false until Open runs again.
if(appliedRevision!=artRevision){const int width=6*192,stride=width*4;int code=replace_surface_art(handle,pixels,width,pixels.Length/stride);if(code<0){Status="Artwork 0x"+code.ToString("X8");Dispose();return false;}appliedRevision=artRevision;}
// Tells the native side to drop figures from index FigureCount on, then trims the cache to match.
if(frame.FigureCount<figureRevisions.Count){set_snowman_frame(handle,frame.FigureCount,null,0,0);figureRevisions.RemoveRange(frame.FigureCount,figureRevisions.Count-frame.FigureCount);}
// Each new entry starts at -1 so its first texture is uploaded; later ones upload only when
// Revision changes.
for(int f=0;f<frame.FigureCount;f++){var image=frame.Figures[f];if(f==figureRevisions.Count)figureRevisions.Add(-1);if(figureRevisions[f]!=image.Revision){int code=set_snowman_frame(handle,f,image.Pixels,image.Width,image.Height);if(code<0){Status="Snowman texture 0x"+code.ToString("X8");Dispose();return false;}figureRevisions[f]=image.Revision;}}
BitmapSource sheet=null;
// Only the first Garage primitive picks the sheet; if its clip is missing, no sheet is used.
for(int i=0;i<n;i++) if(data[i].Kind==PrimitiveKind.Garage){var clip=PlowClip.Get(data[i].Style);if(clip==null) break;sheet=clip.SheetAt(clip.DetailLevel(data[i].W));break;}
// Compared by reference, so the sheet is uploaded only when a different bitmap is chosen, and a
// null sheet is sent as zero size.
if(!ReferenceEquals(activeVehicleSheet,sheet)){
    byte[] vehicle=null;
    if(sheet!=null){vehicle=new byte[sheet.PixelWidth*sheet.PixelHeight*4];sheet.CopyPixels(vehicle,sheet.PixelWidth*4,0);}
    int code=set_plow_sheet(handle,vehicle,sheet==null?0:sheet.PixelWidth,sheet==null?0:sheet.PixelHeight);
    if(code<0){Status="Vehicle texture 0x"+code.ToString("X8");Dispose();return false;}
    activeVehicleSheet=sheet;
}
int status=draw_surface(handle,data,n);
// Negative codes fail, zero counts as a presented frame, and positive codes still return true
// without counting.
if(status<0){Status="Present 0x"+status.ToString("X8");Dispose();return false;}if(status==0)Presented++;
return true;}
internal long Presented;
readonly System.Collections.Generic.List<int> figureRevisions=new System.Collections.Generic.List<int>();
/// <summary>
/// Clearing the cached sheet and revisions makes the next Open and Submit upload them again.
/// </summary>
public void Dispose(){if(handle!=IntPtr.Zero){release_surface(handle);handle=IntPtr.Zero;activeVehicleSheet=null;figureRevisions.Clear();}}
}}
