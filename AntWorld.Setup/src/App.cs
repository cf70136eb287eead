using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AntWorld.Setup
{
    /// <summary>
    /// The installer's start. The command line chooses the mode:
    ///   (nothing)                 install, into the default folder
    ///   FOLDER                    install, with FOLDER offered instead
    ///   --preview                 walk through every page; no files are written
    ///   --capture OUTPUT          save every page as PNG frames into OUTPUT and exit
    /// </summary>
    internal sealed class App : Application
    {
        /// <summary>
        /// The scene times, in seconds, at which capture draws each page. 3.4 is the frame that
        /// reduced motion holds.
        /// </summary>
        private static readonly double[] CaptureTimes = { 0, 3.4 };

        [STAThread]
        internal static int Main(string[] args)
        {
            bool preview = false;
            string folder = null, capture = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--preview") preview = true;
                else if (args[i] == "--capture") capture = ++i < args.Length ? args[i] : Environment.CurrentDirectory;
                else folder = args[i];
            }
            // The application comes first: the view's artwork loads from pack URIs, which need it.
            var app = new App();
            var session = new SetupSession();
            if (capture != null)
            {
                try { Capture(new ExperienceView(true, session, true), capture); return 0; }
                catch (InvalidOperationException x) { Console.Error.WriteLine(x.Message); return 1; }
            }
            var view = new ExperienceView(preview, session, false, folder);
            var window = new Window
            {
                Title = "Ant World Setup", Content = view, Width = Design.Width, Height = Design.Height,
                // Borderless and see-through around the view's rounded corners.
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                ResizeMode = ResizeMode.CanMinimize, WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            view.CloseRequested += window.Close;
            view.MinimizeRequested += () => window.WindowState = WindowState.Minimized;
            view.DragRequested += window.DragMove;
            window.KeyDown += (s, e) => { if (e.Key == Key.Escape) { view.Escape(); e.Handled = true; } };
            // Alt+F4 and the taskbar are refused during a real install, as the close button is.
            window.Closing += (s, e) => { if (view.Busy && !view.IsPreview) e.Cancel = true; };
            return app.Run(window);
        }

        /// <summary>
        /// Draws each page at each capture time, checks its layout, and saves it as
        /// NN-Page-T.Ts.png. A page whose layout fails stops the capture.
        /// </summary>
        private static void Capture(ExperienceView view, string output)
        {
            Directory.CreateDirectory(output);
            foreach (Page page in Enum.GetValues<Page>())
            {
                view.SetPage(page);
                foreach (double time in CaptureTimes)
                {
                    view.Sample(time);
                    view.VerifyLayout();
                    var frame = new RenderTargetBitmap((int)Design.Width, (int)Design.Height, 96, 96, PixelFormats.Pbgra32);
                    frame.Render(view);
                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(frame));
                    string name = ((int)page + 1).ToString("00") + "-" + page + "-" + time.ToString("0.0", CultureInfo.InvariantCulture) + "s.png";
                    using (var file = File.Create(Path.Combine(output, name))) png.Save(file);
                }
            }
        }
    }
}
