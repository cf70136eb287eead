/*
 * Draws a whole animated scene in one OnRender pass from a single time value t, layer by layer
 * from back to front: garden image, sun trails, page-dependent shading, bottom shade, motes, logo
 * with sparks, butterflies, walking ants and foreground leaves, all clipped to the Design.Width by
 * Design.Height frame. t comes from SampleTime when set, otherwise a fixed 3.4 under
 * ReducedMotion, otherwise the running stopwatch. Setting Page records where the logo is now and
 * when the change happened, so CurrentLogoRect can ease from there to the new page's logo rect.
 * Each OnRender call draws one frame, so motion appears only when the element is rendered again.
 * DrawAnt and DrawButterfly are static and internal, so TrailProgress reuses DrawAnt.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace AntWorld.Setup;

/// Every visible thing — garden, logo, sun trails, motes, butterflies and ants — is drawn on one canvas.
internal sealed class ArtworkScene : FrameworkElement
{
    /// <summary>
    /// Defaults to the opposite of the system client-area animation setting. When true, time is
    /// frozen, the logo stops bobbing and turning, and page changes snap the logo without easing.
    /// </summary>
    internal bool ReducedMotion { get; set; } = !SystemParameters.ClientAreaAnimation;
    private readonly BitmapImage garden = Design.Image("backyard.png"), logo = Design.Image("logo.png");
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// The fixed seed gives the same mote layout every time a scene is built.
    /// </summary>
    private readonly Random random = new(31);
    /// <summary>
    /// motes and sizes are parallel arrays. Loops index sizes with motes.Length, so both must keep
    /// the same length.
    /// </summary>
    private readonly System.Windows.Point[] motes = new System.Windows.Point[32];
    private readonly double[] sizes = new double[32];
    /// <summary>
    /// The leaf outline sits in local space with its stem tip at the origin and the blade running
    /// up and to the left; DrawLeaf places, turns and scales it.
    /// </summary>
    private readonly Geometry leaf = Geometry.Parse("M0,0 C-24,-79 -125,-150 -152,-207 C-190,-108 -106,-22 0,0 Z");
    private readonly LinearGradientBrush shade, bottomShade;
    /// <summary>
    /// Starting at the splash rect means the first page change eases the logo out of its splash
    /// position.
    /// </summary>
    private Rect previousLogo = LogoRect(Page.Splash);
    private Page page;
    private double changedAt;
    /// <summary>
    /// CurrentLogoRect must run before page and changedAt change, because it reads the old values.
    /// That is how an interrupted transition carries on from wherever the logo is mid-flight.
    /// Setting the same page again restarts the ease from the current position.
    /// </summary>
    internal Page Page { get => page; set { previousLogo = CurrentLogoRect(); page = value; changedAt = clock.Elapsed.TotalSeconds; } }
    /// <summary>
    /// When set, this is used as the raw 0..1 transition value instead of elapsed time, and it is
    /// not clamped.
    /// </summary>
    internal double? TransitionProgress { get; set; }
    /// <summary>
    /// When set, this fixes the frame time. If TransitionProgress is null, the logo transition also
    /// counts as finished.
    /// </summary>
    internal double? SampleTime { get; set; }

    internal ArtworkScene()
    {
        // Hit testing is off, so mouse input goes to the elements underneath the artwork.
        IsHitTestVisible = false;
        // Motes are scattered over the whole frame, with radii from 1 to 3.1.
        for (int i = 0; i < motes.Length; i++) { motes[i] = new System.Windows.Point(random.NextDouble()*Design.Width, random.NextDouble()*Design.Height); sizes[i] = 1 + random.NextDouble()*2.1; }
        // A horizontal gradient that is nearly opaque at the left and fades to clear at the right
        // edge, used on every page except the splash. It is frozen once because it never changes.
        shade = new LinearGradientBrush { StartPoint=new(0,.5), EndPoint=new(1,.5), GradientStops=new GradientStopCollection { new(Color.FromArgb(247,17,39,28),0), new(Color.FromArgb(228,24,47,29),.37), new(Color.FromArgb(90,35,57,29),.65), new(Color.FromArgb(0,35,57,29),1) } }; shade.Freeze();
        // An angle of 90 makes this gradient run top to bottom, from clear to dark.
        bottomShade = new LinearGradientBrush(Color.FromArgb(0,18,33,20), Color.FromArgb(215,17,36,22), 90); bottomShade.Freeze();
    }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        double t = SampleTime ?? (ReducedMotion ? 3.4 : clock.Elapsed.TotalSeconds);
        // This clip is pushed here and popped at the end of OnRender. Everything drawn in between
        // is clipped to the frame.
        dc.PushClip(new RectangleGeometry(new Rect(0,0,Design.Width,Design.Height)));
        // The backyard image underpins the composition.
        dc.DrawImage(garden, new Rect(-35, -16 + Math.Sin(t*.17)*2, 1230, 780));
        // Film-like sun trails sweep through the frame.
        var light = new LinearGradientBrush(Color.FromArgb(24,255,246,178), Colors.Transparent, 90);
        // Draws three slanted quadrilaterals, 125 px apart, from above the top edge down to y=640,
        // each swaying by ±12 px.
        for (int i=0; i<3; i++)
        {
            double x = 640 + i*125 + Math.Sin(t*.19+i)*12;
            var trail = new StreamGeometry(); using (var g = trail.Open()) { g.BeginFigure(new System.Windows.Point(x,-20),true,true); g.LineTo(new System.Windows.Point(x+38,-20),true,false); g.LineTo(new System.Windows.Point(x-85,640),true,false); g.LineTo(new System.Windows.Point(x-205,640),true,false); }
            dc.DrawGeometry(light,null,trail);
        }
        if (page == Page.Splash) dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(70,28,51,24)), null, new Rect(0,0,Design.Width,Design.Height));
        else dc.DrawRectangle(shade, null, new Rect(0,0,Design.Width,Design.Height));
        dc.DrawRectangle(bottomShade,null,new Rect(0,490,Design.Width,250));
        // Each mote rises at 7 to 13 px/s, depending on i%7. The double modulo keeps y in [0,800)
        // even when the subtraction goes negative, because C# % keeps the dividend's sign.
        // Example: Y=100, depth 10, t=20 gives −100, then 700, then 670 after the −30 offset.
        // Alpha pulses between 35 and 155.
        for (int i=0;i<motes.Length;i++) { double depth = 7+i%7; double y = ((motes[i].Y - t*depth)%800+800)%800 - 30; double x = motes[i].X + Math.Sin(t*.4+i*1.7)*24; byte a=(byte)(35+120*Math.Pow(Math.Sin(t*.65+i),2)); dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(a,255,243,181)),null,new System.Windows.Point(x,y),sizes[i],sizes[i]); }

        DrawLogo(dc, CurrentLogoRect(), t, 1);
        // Only the Complete page gets nine sparks spaced around an ellipse centred at (850,355),
        // with radii 255 by 210, which turns at 0.07 rad/s.
        if (Page == Page.Complete) for (int i=0;i<9;i++) { double a=i*Math.PI*2/9+t*.07; DrawSpark(dc,850+Math.Cos(a)*255,355+Math.Sin(a)*210,t+i*.9,4+i%3); }

        // Butterflies drift over the garden, with an extra one on the splash screen.
        DrawButterfly(dc, 1010 + Math.Sin(t*.25)*40, 120+Math.Cos(t*.37)*16, t, .80, Color.FromRgb(255,187,92));
        DrawButterfly(dc, 600 + Math.Sin(t*.19+1)*35, 490+Math.Cos(t*.29)*25, t+.13, .62, Color.FromRgb(215,183,228));
        if (page == Page.Splash) DrawButterfly(dc, 205+Math.Sin(t*.32)*45, 310+Math.Cos(t*.27)*35, t+.4, 1, Color.FromRgb(248,220,155));
        // Ants walk right at 31 px/s. x wraps over a 1360 px span starting at −90, so each ant
        // enters off the left edge and leaves past the right one; at t=0, ant 0 is at −90. Every
        // third ant carries a crumb, and scales cycle through .69, .745 and .80.
        for (int i=0;i<8;i++) { double x=(t*31 + i*169)%1360-90; double y=707+Math.Sin(x*.008)*2; DrawAnt(dc,x,y,.69+i%3*.055,t+i,i%3==0); }
        // Swaying leaves in the foreground.
        DrawLeaf(dc, 28, 777, .97, -10+Math.Sin(t*.38)*2, Color.FromRgb(67,100,41));
        // Each leaf's rotation sways by only a couple of degrees around its base angle.
        DrawLeaf(dc, 1204, 760, 1.05, -137+Math.Sin(t*.29+2)*2.5, Color.FromRgb(86,119,42));
        dc.Pop();
    }

    /// <summary>
    /// Home, Running and Error share one rect. Any page not listed falls back to the default rect.
    /// </summary>
    private static Rect LogoRect(Page page) => page switch
    {
        Page.Splash     => new(337,103,486,389),
        Page.Home       => new(675,196,400,320),
        Page.Running    => new(675,196,400,320),
        Page.Error      => new(675,196,400,320),
        Page.Complete   => new(613,146,485,388),
        _ => new(604,147,488,391)
    };
    private Rect CurrentLogoRect()
    {
        Rect target = LogoRect(page); if (ReducedMotion) return target;
        // Raw progress is the time since the page change divided by 0.65 s, clamped to [0,1].
        double raw = TransitionProgress ?? (SampleTime is null ? Math.Max(0,Math.Min(1,(clock.Elapsed.TotalSeconds - changedAt) / .65)) : 1);
        // Cubic ease-out: a raw value of 0.5 gives 1 − 0.125 = 0.875, so most of the movement
        // happens early.
        double eased = 1 - Math.Pow(1-raw,3);
        // Each edge is interpolated linearly from the previous rect to the target by the eased
        // amount.
        return new Rect(previousLogo.X + (target.X-previousLogo.X)*eased, previousLogo.Y + (target.Y-previousLogo.Y)*eased,
            previousLogo.Width + (target.Width-previousLogo.Width)*eased, previousLogo.Height + (target.Height-previousLogo.Height)*eased);
    }
    private void DrawLogo(DrawingContext dc, Rect r, double t, double opacity)
    {
        // The logo bobs ±6 px and turns ±1.1°, and both drop to zero under ReducedMotion.
        double bob = Math.Sin(t*.8)*(ReducedMotion?0:6), turn=Math.Sin(t*.43)*(ReducedMotion?0:1.1);
        dc.PushTransform(new RotateTransform(turn, r.X+r.Width/2,r.Y+r.Height/2));
        dc.PushTransform(new TranslateTransform(0,bob));
        var glow = new RadialGradientBrush(Color.FromArgb(47,255,239,161), Colors.Transparent);
        dc.DrawEllipse(glow,null,new System.Windows.Point(r.X+r.Width/2,r.Y+r.Height*.65),r.Width*.63,r.Height*.57);
        // The three pops undo opacity, translation and rotation, so the sparks that follow stay
        // still while the logo and its glow move.
        dc.PushOpacity(opacity); dc.DrawImage(logo,r); dc.Pop(); dc.Pop(); dc.Pop();
        // The sparks are placed relative to the logo rect's edges, with different phases and
        // sizes.
        DrawSpark(dc,r.X+r.Width*.05,r.Y+r.Height*.32,t+2,7); DrawSpark(dc,r.Right+6,r.Y+r.Height*.17,t,10); DrawSpark(dc,r.Right-2,r.Bottom-40,t+4,6);
    }
    private static void DrawSpark(DrawingContext dc,double x,double y,double t,double size)
    {
        // The opacity pulses between 0.35 and 1 and also scales the arm length, so a spark shrinks
        // as it fades. The push is matched by the pop at the end.
        double o=.35+.65*Math.Pow(Math.Sin(t*.8),2); dc.PushOpacity(o);
        var p=new System.Windows.Media.Pen(new SolidColorBrush(Color.FromRgb(255,243,186)),1.7);
        dc.DrawLine(p,new System.Windows.Point(x-size*o,y),new System.Windows.Point(x+size*o,y)); dc.DrawLine(p,new System.Windows.Point(x,y-size*o),new System.Windows.Point(x,y+size*o));
        dc.DrawEllipse(Design.CreamBrush,null,new System.Windows.Point(x,y),1.5,1.5); dc.Pop();
    }

    private void DrawLeaf(DrawingContext dc,double x,double y,double scale,double angle,Color colour)
    {
        // The last transform pushed is applied first: scale about the stem tip, then rotate, then
        // move to (x,y). The three pops match these three pushes.
        dc.PushTransform(new TranslateTransform(x,y)); dc.PushTransform(new RotateTransform(angle)); dc.PushTransform(new ScaleTransform(scale,scale));
        dc.DrawGeometry(new SolidColorBrush(colour), new System.Windows.Media.Pen(new SolidColorBrush(Color.FromRgb(35,64,32)),2), leaf);
        var vein = new System.Windows.Media.Pen(new SolidColorBrush(Color.FromArgb(135,164,184,74)),2);
        dc.DrawLine(vein,new System.Windows.Point(-5,-5),new System.Windows.Point(-145,-197)); dc.DrawLine(vein,new System.Windows.Point(-54,-72),new System.Windows.Point(-102,-75)); dc.DrawLine(vein,new System.Windows.Point(-92,-122),new System.Windows.Point(-137,-128));
        dc.Pop(); dc.Pop(); dc.Pop();
    }
    internal static void DrawButterfly(DrawingContext dc,double x,double y,double time,double scale,Color colour)
    {
        // The body tilts between −26° and 6° as time goes on.
        dc.PushTransform(new TranslateTransform(x,y)); dc.PushTransform(new RotateTransform(Math.Sin(time*.8)*16-10)); dc.PushTransform(new ScaleTransform(scale,scale));
        // The wing width factor swings between 0.3 and 1. Its period of π/11, about 0.29 s, gives
        // a fast flutter.
        double flap=.3+.7*Math.Abs(Math.Sin(time*11)); var wing=new SolidColorBrush(colour); var edge=new System.Windows.Media.Pen(new SolidColorBrush(Color.FromRgb(94,66,31)),1);
        // This squashes only the x axis. It is popped before the body is drawn, so only the wings
        // flap.
        dc.PushTransform(new ScaleTransform(flap,1));
        dc.DrawEllipse(wing,edge,new System.Windows.Point(-10,-4),11,17); dc.DrawEllipse(wing,edge,new System.Windows.Point(10,-4),11,17);
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(110,209,112,50)),null,new System.Windows.Point(-9,5),6,7); dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(110,209,112,50)),null,new System.Windows.Point(9,5),6,7);
        dc.Pop(); dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(68,46,25)),null,new Rect(-1.4,-11,2.8,23),2,2); dc.DrawLine(edge,new System.Windows.Point(0,-9),new System.Windows.Point(-4,-17)); dc.DrawLine(edge,new System.Windows.Point(0,-9),new System.Windows.Point(4,-17));
        dc.Pop(); dc.Pop(); dc.Pop();
    }
    internal static void DrawAnt(DrawingContext dc,double x,double y,double scale,double time,bool crumb)
    {
        // The ant faces +x and uses two pushes, which are matched by the two pops at the end.
        dc.PushTransform(new TranslateTransform(x,y)); dc.PushTransform(new ScaleTransform(scale,scale));
        var colour=new SolidColorBrush(Color.FromRgb(68,33,19)); var p=new System.Windows.Media.Pen(colour,1.8){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(35,0,0,0)),null,new System.Windows.Point(-5,9),22,3);
        // Three leg pairs sit at bx = −8, −2 and 4. Phase steps of π alternate the swing between
        // neighbouring pairs, and upper and lower legs swing in opposite directions by ±3.
        for(int i=0;i<3;i++){double s=Math.Sin(time*21+i*Math.PI)*3;double bx=-8+i*6;dc.DrawLine(p,new System.Windows.Point(bx,-1),new System.Windows.Point(bx-3+s,-10));dc.DrawLine(p,new System.Windows.Point(bx-3+s,-10),new System.Windows.Point(bx-9+s,-12));dc.DrawLine(p,new System.Windows.Point(bx,2),new System.Windows.Point(bx-4-s,11));dc.DrawLine(p,new System.Windows.Point(bx-4-s,11),new System.Windows.Point(bx-9-s,12));}
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(147,66,30)),p,new System.Windows.Point(-19,0),10,7);
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(182,84,34)),p,new System.Windows.Point(-5,0),5,4.8);
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(211,105,46)),p,new System.Windows.Point(6,-1),6.2,5.4);
        dc.DrawEllipse(Design.CreamBrush,null,new System.Windows.Point(8,-3),1.3,1.3);
        dc.DrawLine(p,new System.Windows.Point(10,-5),new System.Windows.Point(16,-11));dc.DrawLine(p,new System.Windows.Point(16,-11),new System.Windows.Point(20,-10));dc.DrawLine(p,new System.Windows.Point(12,0),new System.Windows.Point(20,-1));
        // The crumb is tilted 16° around a point near the jaws, inside its own push and pop.
        if(crumb){dc.PushTransform(new RotateTransform(16,21,-2));dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(244,192,96)),p,new Rect(17,-7,10,9),3,3);dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(171,105,44)),null,new System.Windows.Point(21,-4),1,1);dc.Pop();}
        dc.Pop();dc.Pop();
    }
}
