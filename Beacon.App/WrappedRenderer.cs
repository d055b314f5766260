/*
 * Draws a community summary as a fixed 1080×1920 portrait card and saves such images as PNG files.
 * Render throws for data that is not ready. It then paints the background, a headline block, a
 * two-column stat grid, a live-activity strip and a footer into one DrawingVisual through the
 * small text helpers below, and rasterizes the result. Every position is an absolute pixel
 * coordinate, so moving one element means adjusting its neighbours by hand.
 */
using System;
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Beacon.Core;

namespace Beacon.App;

public static class WrappedRenderer
{
    public static BitmapSource Render(CommunityWrapped data)
    {
        if (!data.IsReady) throw new InvalidOperationException("More recorded history is needed.");
        var visual = new DrawingVisual();
        using (var c = visual.RenderOpen())
        {
            var bg = Brush("#111418"); var white = Brush("#F4F4F7"); var muted = Brush("#AAB2BC"); var purple = Brush("#A99BFF");
            c.DrawRectangle(bg, null, new Rect(0,0,1080,1920));
            c.DrawRoundedRectangle(Brush("#201D30"), null, new Rect(72,260,936,410), 32, 32);
            T(c,"WelriTia", 36, 76, 70, white, true); T(c,"YOUR COMMUNITY", 30, 76, 154, purple, true); T(c,data.PeriodLabel, 52, 76, 196, white, true);
            T(c,data.UniquePeople.ToString("N0"), 146, 112, 288, white, true); T(c,"unique people showed up", 35, 112, 471, white);
            // Shows the comeback percentage when one exists and otherwise falls back to the count
            // of newcomers who came back.
            T(c,$"Across {data.Lives:N0} recorded LIVEs", 32, 112, 540, muted); T(c,data.ComebackRate is int r ? $"{r}% newcomer comeback rate" : $"{data.CameBack:N0} newcomers came back", 30, 112, 592, purple, true);
            // Six stats in a grid, with columns at x 92 and 565 and rows 208 pixels apart starting
            // at y 716.
            Stat(data.NewPeople,"New people",92,716,c,white,muted); Stat(data.SeenBefore,"Seen before",565,716,c,white,muted); Stat(data.Regulars,"Regulars",92,924,c,white,muted); Stat(data.CameBack,"Newcomers who came back",565,924,c,white,muted); Stat(data.LongTimeReturns,"Long time returns",92,1132,c,white,muted); Stat(data.MemoriesSaved,"Memories saved",565,1132,c,white,muted);
            c.DrawRoundedRectangle(Brush("#1A1E24"), new Pen(Brush("#363346"),2), new Rect(72,1335,936,220), 26,26);
            T(c,"LIVE ACTIVITY",30,100,1370,purple,true); Mini(data.Comments,"Comments",100,1420,c,white,muted); Mini(data.Follows,"Follows",330,1420,c,white,muted); Mini(data.Shares,"Shares",560,1420,c,white,muted); Mini(data.GiftEvents,"Gift events",790,1420,c,white,muted);
            T(c,"Your community kept showing up.",39,88,1640,white,true); T(c,"Powered by WelriTia",34,88,1730,muted); T(c,"sparkcreators.example",32,800,1726,purple,true,210); T(c,"Based on activity recorded by WelriTia",31,88,1790,muted);
        }
        // At 96 DPI one drawing unit equals one pixel, and freezing makes the bitmap immutable so
        // other threads can use it.
        var bmp = new RenderTargetBitmap(1080,1920,96,96,PixelFormats.Pbgra32); bmp.Render(visual); bmp.Freeze(); return bmp;
    }
    public static void Save(BitmapSource bitmap, string path)
    {
        // File.Create overwrites any file already at path.
        var enc=new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bitmap)); using var s=File.Create(path); enc.Save(s);
    }
    static SolidColorBrush Brush(string hex)=>new((Color)ColorConverter.ConvertFromString(hex)!);
    /// <summary>
    /// Text wraps once it passes width, which is 920 by default. Rendering follows the current
    /// culture, as does N0 formatting at the call sites, so 12345 prints as 12,345 under an English
    /// culture.
    /// </summary>
    static void T(DrawingContext c,string s,double size,double x,double y,Brush color,bool bold=false,double width=920){var f=new FormattedText(s,CultureInfo.CurrentCulture,System.Windows.FlowDirection.LeftToRight,new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,bold?FontWeights.Bold:FontWeights.Normal,FontStretches.Normal),size,color,1){MaxTextWidth=width};c.DrawText(f,new Point(x,y));}
    /// <summary>
    /// The label sits 102 pixels below its number, so a stat drawn at y 716 has its label at 818.
    /// </summary>
    static void Stat(int n,string label,double x,double y,DrawingContext c,Brush white,Brush muted){T(c,n.ToString("N0"),76,x,y,white,true,420);T(c,label,32,x,y+102,muted,false,410);}
    static void Mini(int n,string label,double x,double y,DrawingContext c,Brush white,Brush muted){T(c,n.ToString("N0"),58,x,y,white,true,210);T(c,label,32,x,y+72,muted,false,205);}
}
