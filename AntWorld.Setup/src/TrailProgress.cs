/*
 * Draws a progress track with a gold fill and three ants drawn by ArtworkScene.DrawAnt. Progress
 * is a fraction clamped into the track width; when Indeterminate is set, a 100 px gold segment and
 * the ants loop along instead. Time drives the motion, and because the properties are plain
 * auto-properties, the caller must trigger a re-render.
 */
using System;
using System.Windows;
using System.Windows.Media;
namespace AntWorld.Setup;

/// Progress trail: the leading ant follows the progress value. When indeterminate, ants walk in a loop.
internal sealed class TrailProgress : FrameworkElement
{
    internal double Progress { get; set; }
    internal bool Indeterminate { get; set; }
    internal double Time { get; set; }
    internal TrailProgress() { Height = 56; }
    protected override void OnRender(DrawingContext dc)
    {
        // Before layout gives the element a width, the track falls back to 444 px.
        double width = ActualWidth > 0 ? ActualWidth : 444;
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(38,255,245,219)),null,new Rect(0,28,width,7),4,4);
        double x=Math.Max(0,Math.Min(width,width*Progress));
        if (!Indeterminate) dc.DrawRoundedRectangle(Design.GoldBrush,null,new Rect(0,28,x,7),4,4);
        else { double start=(Time*75)%(width+100)-100; double s=Math.Max(0,start), e=Math.Min(width,start+100); if(e>s)dc.DrawRoundedRectangle(Design.GoldBrush,null,new Rect(s,28,e-s,7),4,4); }
        // In determinate mode, the lead ant trails the fill end by 12 px, and the others follow 60
        // px apart, never left of 26. With x=200 they sit at 188, 128 and 68.
        for(int i=0;i<3;i++){double ax = Indeterminate ? (Time*58+i*140)%(width+40)-10 : Math.Max(26,x-12-i*60);ArtworkScene.DrawAnt(dc,ax,18,.65,Time+i,i==0);}
    }
}
