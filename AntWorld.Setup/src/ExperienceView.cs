/*
 * Draws the installer's window surface: an artwork scene under a canvas overlay that holds the
 * title-bar buttons, one content slot, a three-step indicator and a footer. SetPage is the single
 * way screens change. It clears the per-page references, rebuilds the content through a Build
 * method, refreshes the steps and the page counter, and then plays the entry animation. A real
 * install runs Home → BeginInstall → Installing → Complete, Error or Running, and Busy keeps other
 * pages out while it runs. Preview mode fakes progress with a timer and never calls the session's
 * install; capture mode leaves the animation timer stopped so Sample can set each frame.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace AntWorld.Setup
{
    /// <summary>
    /// Never closes, minimizes or drags the window itself; it raises CloseRequested,
    /// MinimizeRequested and DragRequested, and the hosting window must handle them.
    /// </summary>
    internal sealed class ExperienceView : UserControl
    {
        /// <summary>
        /// Used to validate, install and launch, and to find the log file. The constructor reads
        /// its DefaultInstallPath and Metadata, so it must not be null.
        /// </summary>
        private readonly SetupSession session;
        /// <summary>
        /// When true, the animation timer is never started, the preview arrows are not built and
        /// SetPage skips its timed animation, so frames come only from Sample.
        /// </summary>
        private readonly bool capture;
        private readonly Canvas overlay = new Canvas();
        private readonly ContentControl content = new ContentControl();
        private readonly StackPanel steps = new StackPanel { Orientation = Orientation.Horizontal };
        /// <summary>
        /// The trail and the two labels exist only while the Installing page is shown. SetPage
        /// nulls them on every page change, so the timers and progress callbacks check for null and
        /// skip their updates on any other page.
        /// </summary>
        private TrailProgress trail;
        private TextBlock progressLabel;
        private TextBlock statusLabel;
        private TextBox folderBox;
        /// <summary>
        /// Holds the last error message passed to SetPage. It is never cleared, so a later Error
        /// page opened without a message shows the previous one; while it is null, BuildError uses
        /// its own default text.
        /// </summary>
        private string failure;
        /// <summary>
        /// About 30 frames a second; each tick repaints the scene and the trail.
        /// </summary>
        private readonly DispatcherTimer animation = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        /// <summary>
        /// Each tick adds 0.0085, so a full preview run takes about 118 ticks of 60 ms, roughly 7
        /// seconds.
        /// </summary>
        private readonly DispatcherTimer previewProgress = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private double previewValue;
        /// <summary>
        /// Placeholder text only; the first SetPage call in the constructor overwrites it with the
        /// position in reviewPages.
        /// </summary>
        private readonly TextBlock pageNumber = Design.Text("01 / 05", 11);
        private readonly TextBlock footer;
        /// <summary>
        /// Sets the order of the preview arrows and the total in the page counter. With seven
        /// entries, the Welcome page reads "02 / 07".
        /// </summary>
        private readonly Page[] reviewPages =
        {
            Page.Splash, Page.Welcome, Page.Home, Page.Installing, Page.Complete, Page.Error, Page.Running
        };

        internal Page CurrentPage { get; private set; }
        internal string InstallPath { get; private set; }
        internal bool IsPreview { get; }
        /// <summary>
        /// True while an install (real or preview) is running. In real mode it blocks page changes,
        /// Escape and the close button.
        /// </summary>
        internal bool Busy { get; private set; }
        internal ArtworkScene Scene { get; } = new ArtworkScene();
        internal event Action CloseRequested;
        internal event Action MinimizeRequested;
        internal event Action DragRequested;

        internal ExperienceView(bool preview, SetupSession setup, bool forCapture = false, string installPath = null)
        {
            IsPreview = preview;
            capture = forCapture;
            session = setup;
            // A null installPath falls back to the session's default folder.
            InstallPath = installPath ?? setup.DefaultInstallPath;
            Width = Design.Width; Height = Design.Height;
            UseLayoutRounding = true; SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            // The rounded clip (radius 24) trims the scene and overlay to the window's rounded
            // shape.
            var root = new Grid { Clip = new RectangleGeometry(new Rect(0, 0, Design.Width, Design.Height), 24, 24) };
            root.Children.Add(Scene);
            root.Children.Add(overlay);
            Content = root;

            // A transparent strip across the top acts as the drag handle. Only single clicks raise
            // DragRequested, so a double click does nothing.
            var drag = new Border { Width = 990, Height = 78, Background = Brushes.Transparent };
            drag.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 1) DragRequested?.Invoke(); };
            overlay.Children.Add(drag);
            var mark = new StackPanel { Orientation = Orientation.Horizontal };
            mark.Children.Add(new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Background = Design.GoldBrush, Margin = new Thickness(0,0,10,0) });
            var title = Design.Text(preview ? "INSTALLER PREVIEW  /  NO FILES INSTALLED" : "ANT WORLD  /  SETUP", 10.5);
            title.FontWeight = FontWeights.SemiBold; title.Opacity = .87;
            mark.Children.Add(title);
            Place(mark, 62, 35);
            var minimize = WindowButton("−", "Minimize", (s,e) => MinimizeRequested?.Invoke());
            // During a real install the close button is ignored; in preview it always closes.
            var close = WindowButton("×", "Close installer", (s,e) => { if (!Busy || IsPreview) CloseRequested?.Invoke(); });
            Place(minimize, 1043, 22); Place(close, 1090, 22);

            content.Width = 520;
            Place(content, 64, 150);
            Place(steps, 64, 650);
            footer = Design.Text("WINDOWS 10 / 11     ·     ANT WORLD " + setup.Metadata.version, 10.5, Design.SoftBrush);
            footer.Opacity = .72; Place(footer, 64, 677);

            // The back and next arrows exist only in an interactive preview, never in a capture.
            if (preview && !capture)
            {
                var nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var back = WindowButton("‹", "Previous preview screen", (s,e) => Review(-1));
                var next = WindowButton("›", "Next preview screen", (s,e) => Review(1));
                pageNumber.VerticalAlignment = VerticalAlignment.Center;
                pageNumber.Margin = new Thickness(9,0,9,0);
                nav.Children.Add(back); nav.Children.Add(pageNumber); nav.Children.Add(next);
                Place(nav, 961, 643);
            }
            animation.Tick += (s, e) =>
            {
                Scene.InvalidateVisual();
                // With reduced motion the trail is frozen at time 3.4 instead of following the
                // stopwatch.
                if (trail != null) { trail.Time = Scene.ReducedMotion ? 3.4 : clock.Elapsed.TotalSeconds; trail.InvalidateVisual(); }
            };
            previewProgress.Tick += (s, e) =>
            {
                // Clamped at 1 so the percentage never passes 100.
                previewValue = Math.Min(1, previewValue + .0085);
                if (trail != null) { trail.Progress = previewValue; trail.Indeterminate = false; }
                if (progressLabel != null) progressLabel.Text = ((int)(previewValue * 100)).ToString() + "%";
                // Picks the status text by value. For example, 0.10 shows "Preparing the trail",
                // 0.50 shows "Unpacking your world" and 0.95 shows "The last little touches".
                if (statusLabel != null) statusLabel.Text = previewValue < .18 ? "Preparing the trail" : previewValue < .90 ? "Unpacking your world" : "The last little touches";
                // Busy is cleared before SetPage so the finished preview can move on to Complete.
                if (previewValue >= 1) { previewProgress.Stop(); Busy = false; SetPage(Page.Complete); }
            };
            Loaded += (s, e) => { if (!capture) animation.Start(); };
            // Stopping both timers on unload stops their ticks from updating a view that is no
            // longer loaded.
            Unloaded += (s, e) => { animation.Stop(); previewProgress.Stop(); };
            // Builds the first screen here so the view has content before it is ever loaded.
            SetPage(Page.Splash);
        }

        /// <summary>
        /// Builds a small round-glyph button. The name is used both as the tooltip and as the
        /// automation name, so screen readers announce it.
        /// </summary>
        private Button WindowButton(string glyph, string name, RoutedEventHandler action)
        {
            var b = Design.Button(glyph, action, false);
            b.FontSize = 23; b.MinHeight = 37; b.Width = 37; b.Padding = new Thickness(0);
            b.BorderThickness = new Thickness(0); b.BorderBrush = Brushes.Transparent;
            b.Background = new SolidColorBrush(Color.FromArgb(18, 255, 245, 219));
            b.ToolTip = name; AutomationProperties.SetName(b, name);
            return b;
        }
        /// <summary>
        /// Positions an element absolutely on the overlay in design pixels; the order of calls
        /// decides stacking, so later elements draw on top.
        /// </summary>
        private void Place(UIElement element, double x, double y)
        {
            overlay.Children.Add(element); Canvas.SetLeft(element, x); Canvas.SetTop(element, y);
        }

        /// <summary>
        /// The only route for changing screens; Build methods, button handlers, Review, Escape and
        /// BeginInstall all come through here.
        /// </summary>
        internal void SetPage(Page page, string error = null)
        {
            // While a real install is busy, only Installing, Complete and Error are accepted; any
            // other request returns silently and leaves the current page in place.
            if (Busy && !IsPreview && page != Page.Installing && page != Page.Complete && page != Page.Error) return;
            // Leaving Installing stops a running preview simulation so its ticks cannot later jump
            // to Complete.
            if (page != Page.Installing) previewProgress.Stop();
            if (IsPreview && page != Page.Installing) Busy = false;
            CurrentPage = page;
            // Clears any transition value set by Sample and tells the scene which page to draw.
            Scene.TransitionProgress = null; Scene.Page = page; Scene.InvalidateVisual();
            trail = null; progressLabel = null; statusLabel = null;
            if (error != null) failure = error;
            // Default content position and width; the Home page sits slightly higher (137) and
            // BuildSplash overrides all three values.
            Canvas.SetLeft(content, 64); Canvas.SetTop(content, page == Page.Home ? 137 : 155); content.Width = 520;
            switch (page)
            {
                case Page.Splash: content.Content = BuildSplash(); break;
                case Page.Welcome: content.Content = BuildWelcome(); break;
                case Page.Home: content.Content = BuildHome(); break;
                case Page.Installing: content.Content = BuildInstalling(); break;
                case Page.Complete: content.Content = BuildComplete(); break;
                case Page.Error: content.Content = BuildError(); break;
                case Page.Running: content.Content = BuildRunning(); break;
            }
            UpdateSteps();
            // A page missing from reviewPages gives -1, which the counter would show as "00".
            var index = Array.IndexOf(reviewPages, page);
            pageNumber.Text = (index + 1).ToString("00") + " / " + reviewPages.Length.ToString("00");
            // The fade and 12-pixel slide run only when Windows client-area animation is on and
            // not capturing; otherwise the content is set straight to its final state so an
            // earlier animation cannot leave it half faded.
            if (!capture && SystemParameters.ClientAreaAnimation)
            {
                content.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420)));
                var move = new TranslateTransform(0, 12);
                content.RenderTransform = move;
                move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(480)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
            else { content.Opacity = 1; content.RenderTransform = Transform.Identity; }
        }

        private StackPanel Stack() { return new StackPanel(); }
        private TextBlock Eyebrow(string text)
        {
            var tb = Design.Text(text, 11, Design.GoldBrush); tb.FontWeight = FontWeights.SemiBold; tb.Margin = new Thickness(0,0,18,20); return tb;
        }
        private TextBlock Heading(string text, double size = 64)
        {
            var tb = Design.Text(text, size, null, true); tb.Margin = new Thickness(0,0,0,20); return tb;
        }
        private TextBlock Paragraph(string text)
        {
            var tb = Design.Text(text, 17, Design.SoftBrush); tb.MaxWidth = 450; tb.HorizontalAlignment = HorizontalAlignment.Left; return tb;
        }

        private UIElement BuildSplash()
        {
            // The splash places its text lower and more centred than the other pages.
            Canvas.SetLeft(content, 310); Canvas.SetTop(content, 532); content.Width = 540;
            var panel = Stack();
            var title = Design.Text("Tiny feet. Big adventures.", 33, null, true); title.TextAlignment = TextAlignment.Center; panel.Children.Add(title);
            var sub = Design.Text("A little world is waking up.", 13, Design.SoftBrush); sub.TextAlignment = TextAlignment.Center; sub.Margin = new Thickness(0,13,0,0); panel.Children.Add(sub);
            var button = Design.Button("Step inside  →", (s,e) => SetPage(Page.Welcome), false);
            button.HorizontalAlignment = HorizontalAlignment.Center; button.Margin = new Thickness(0,21,0,0); panel.Children.Add(button);
            return panel;
        }
        private UIElement BuildWelcome()
        {
            var panel = Stack(); panel.Children.Add(Eyebrow("SMALL HERO.  BIG WORLD."));
            panel.Children.Add(Heading("A tiny ant.\nA huge adventure.")); panel.Children.Add(Paragraph("The backyard is calling.\nBring Ant World to your Windows PC."));
            var button = Design.Button("Let's get started  →", (s,e) => SetPage(Page.Home), true); button.Margin = new Thickness(0,37,0,0); panel.Children.Add(button);
            var tiny = Design.Text("A small download. A whole new perspective.", 12, Design.SoftBrush); tiny.Margin = new Thickness(1,19,0,0); tiny.Opacity = .82; panel.Children.Add(tiny);
            return panel;
        }
        private UIElement BuildHome()
        {
            var panel = Stack(); panel.Children.Add(Eyebrow("YOUR NEW HOME"));
            panel.Children.Add(Heading("Make yourself\nat home.", 55)); panel.Children.Add(Paragraph("Choose a little corner of your PC."));
            var label = Design.Text("INSTALLATION FOLDER", 10.5, Design.SoftBrush); label.FontWeight = FontWeights.SemiBold; label.Margin = new Thickness(0,22,0,9); panel.Children.Add(label);
            var row = new Grid(); row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(87) });
            // A new text box is built on every visit to Home, seeded from InstallPath so the typed
            // or browsed folder survives a trip back to Welcome.
            folderBox = new TextBox { Text = InstallPath, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Design.CreamBrush, CaretBrush = Design.GoldBrush, FontFamily = Design.Body, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(14,10,10,10), MinWidth = 0, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden };
            // Every keystroke updates InstallPath, which BeginInstall later validates and installs
            // to.
            AutomationProperties.SetName(folderBox, "Installation folder"); folderBox.TextChanged += (s,e) => InstallPath = folderBox.Text;
            row.Children.Add(folderBox);
            var browse = Design.Button("Browse", (s,e) => Browse(), false); browse.FontSize = 12; browse.MinHeight = 36; browse.Margin = new Thickness(0,5,6,5); browse.Padding = new Thickness(12,8,12,8);
            Grid.SetColumn(browse, 1); row.Children.Add(browse);
            panel.Children.Add(new Border { Child = row, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromArgb(78,255,245,219)), Background = new SolidColorBrush(Color.FromArgb(15,255,245,219)), Width = 470, HorizontalAlignment = HorizontalAlignment.Left });
            var files = Design.Text("✓  No administrator password needed\n✓  Saved games stay safe in their own folder\n✓  Uninstall anytime from Windows Settings", 12.5, Design.SoftBrush);
            files.LineHeight = 24; files.Margin = new Thickness(0,15,0,0); panel.Children.Add(files);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,25,0,0) };
            actions.Children.Add(Design.Button("Install Ant World  →", (s,e) => BeginInstall(), true));
            var back = Design.Button("Back", (s,e) => SetPage(Page.Welcome), false); back.Margin = new Thickness(16,8,0,0); actions.Children.Add(back);
            panel.Children.Add(actions);
            return panel;
        }
        /// <summary>
        /// Browse is reached only from the Home page, so folderBox is set. Cancelling the dialog
        /// leaves the path unchanged; choosing a folder updates both InstallPath and the text box.
        /// </summary>
        private void Browse()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Choose a home for Ant World"; dialog.SelectedPath = InstallPath; dialog.ShowNewFolderButton = true;
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) { InstallPath = dialog.SelectedPath; folderBox.Text = InstallPath; }
            }
        }
        private UIElement BuildInstalling()
        {
            var panel = Stack(); panel.Children.Add(Eyebrow("THE COLONY IS ON IT"));
            panel.Children.Add(Heading("Making room\nfor adventure.")); panel.Children.Add(Paragraph("A few little helpers are bringing\nyour new world together."));
            // Preview starts at a fixed 62% so the page looks right before its timer moves it. A
            // real install starts indeterminate until the first fraction arrives.
            trail = new TrailProgress { Width = 465, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,36,0,0), Progress = .62, Indeterminate = !IsPreview };
            panel.Children.Add(trail);
            var row = new Grid { Width = 465, HorizontalAlignment = HorizontalAlignment.Left };
            statusLabel = Design.Text("Unpacking your world", 14, Design.CreamBrush);
            progressLabel = Design.Text(IsPreview ? "62%" : "Working…", 14, Design.GoldBrush);
            progressLabel.HorizontalAlignment = HorizontalAlignment.Right;
            row.Children.Add(statusLabel); row.Children.Add(progressLabel); panel.Children.Add(row);
            var tiny = Design.Text("Feel free to stretch your antennae.", 12, Design.SoftBrush); tiny.Margin = new Thickness(0,36,0,0); tiny.Opacity = .76; panel.Children.Add(tiny);
            return panel;
        }
        private UIElement BuildComplete()
        {
            var panel = Stack(); panel.Children.Add(Eyebrow("WELCOME TO THE COLONY"));
            panel.Children.Add(Heading("You're one\nof the colony.")); panel.Children.Add(Paragraph("All set for a world of little discoveries.\nYour adventure starts right here."));
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,37,0,0) };
            // In preview the main button restarts at Splash. Otherwise it launches the game from
            // InstallPath and asks to close, and a launch failure shows the Error page with the
            // exception message.
            actions.Children.Add(Design.Button(IsPreview ? "Replay the preview  ↻" : "Play Ant World  →", (s,e) => { if (IsPreview) SetPage(Page.Splash); else { try { session.Launch(InstallPath); CloseRequested?.Invoke(); } catch (Exception x) { SetPage(Page.Error, x.Message); } } }, true));
            var close = Design.Button("Close", (s,e) => CloseRequested?.Invoke(), false); close.Margin = new Thickness(16,8,0,0); actions.Children.Add(close);
            panel.Children.Add(actions);
            var tiny = Design.Text(IsPreview ? "Preview complete. Nothing has been installed." : "Ant World is installed and ready to play.", 12, Design.SoftBrush); tiny.Margin = new Thickness(1,19,0,0); tiny.Opacity = .82; panel.Children.Add(tiny);
            return panel;
        }
        private UIElement BuildError()
        {
            var panel = Stack(); panel.Children.Add(Eyebrow("LET'S TRY THAT AGAIN"));
            panel.Children.Add(Heading("One tiny\nhitch."));
            // Fallback text used only while no failure message has been stored.
            string message = failure ?? "There's not enough space in this folder. Choose another home for Ant World and try again.";
            var body = Paragraph(message);
            // Long exception messages are cut at 153 pixels with an ellipsis so the buttons stay
            // above the footer.
            body.MaxHeight = 153; body.TextTrimming = TextTrimming.CharacterEllipsis;
            panel.Children.Add(body);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,32,0,0) };
            row.Children.Add(Design.Button("Choose another folder  →", (s,e) => SetPage(Page.Home), true)); panel.Children.Add(row);
            // The log button is offered only in real mode and only if the log file exists when
            // this page is built.
            if (!IsPreview && System.IO.File.Exists(session.LogPath))
            {
                // Opens the log in Notepad directly, without the shell, passing the path through
                // SetupSession.Quote.
                var view = Design.Button("View setup log", (s,e) => Process.Start(new ProcessStartInfo("notepad.exe", SetupSession.Quote(session.LogPath)) { UseShellExecute = false }), false);
                view.Margin = new Thickness(0,18,0,0);
                panel.Children.Add(view);
            }
            return panel;
        }
        private UIElement BuildRunning()
        {
            var panel = Stack(); panel.Children.Add(Eyebrow("ONE MORE MOMENT"));
            panel.Children.Add(Heading("Your ant is\nstill exploring.", 59)); panel.Children.Add(Paragraph("Close Ant World first, then come back here.\nThe installer will be ready when you are."));
            var retry = Design.Button("I've closed the game  →", (s,e) => BeginInstall(), true); retry.Margin = new Thickness(0,34,0,0); panel.Children.Add(retry);
            var back = Design.Button("Back", (s,e) => SetPage(Page.Home), false); back.Margin = new Thickness(0,18,0,0); panel.Children.Add(back);
            return panel;
        }
        /// <summary>
        /// Rebuilds the three step labels from CurrentPage. Welcome maps to 0, Home to 1 and every
        /// other page to 2. On Home, step one reads "✓  Welcome", step two is gold "02  Make it
        /// home" and step three is dimmed to 0.42.
        /// </summary>
        private void UpdateSteps()
        {
            steps.Children.Clear();
            // Hidden rather than collapsed, so the overlay layout does not shift on pages without
            // steps.
            steps.Visibility = CurrentPage == Page.Splash || CurrentPage == Page.Error || CurrentPage == Page.Running ? Visibility.Hidden : Visibility.Visible;
            string[] names = { "Welcome", "Make it home", "Adventure awaits" };
            int index = CurrentPage == Page.Welcome ? 0 : CurrentPage == Page.Home ? 1 : 2;
            for (int i = 0; i < names.Length; i++)
            {
                var item = Design.Text((i < index ? "✓" : (i + 1).ToString("00")) + "  " + names[i], 11.5, i == index ? Design.GoldBrush : Design.SoftBrush);
                item.Opacity = i > index ? .42 : .90; item.Margin = new Thickness(0,0,25,0); steps.Children.Add(item);
            }
        }
        /// <summary>
        /// Steps through reviewPages with wrap-around. Going back from Splash (index 0) gives (0 -
        /// 1 + 7) % 7 = 6, which is Running.
        /// </summary>
        private void Review(int delta)
        {
            Busy = false; var index = Array.IndexOf(reviewPages, CurrentPage);
            SetPage(reviewPages[(index + delta + reviewPages.Length) % reviewPages.Length]);
        }
        /// <summary>
        /// Declared async void, so every failure must be caught here; the Busy check ignores repeat
        /// clicks while an install is running.
        /// </summary>
        private async void BeginInstall()
        {
            if (Busy) return;
            if (IsPreview)
            {
                // Preview only resets the simulated value and starts the timer; nothing touches
                // the session.
                Busy = true; previewValue = 0; SetPage(Page.Installing); previewProgress.Start(); return;
            }
            // Validate runs before Busy is set, so a rejected folder goes straight to the catch
            // handlers with Busy still false.
            try
            {
                session.Validate(InstallPath);
                Busy = true; SetPage(Page.Installing);
                // Progress<T> created here captures the UI context, so its callback runs on the UI
                // thread and can touch the labels.
                var progress = new Progress<InstallProgress>(p =>
                {
                    // Skips reports that arrive after the page has left Installing and the
                    // references were nulled.
                    if (trail == null || statusLabel == null || progressLabel == null) return;
                    statusLabel.Text = p.Message;
                    trail.Indeterminate = !p.Fraction.HasValue;
                    if (p.Fraction.HasValue) trail.Progress = p.Fraction.Value;
                    // A missing fraction switches to the moving trail and "Working…"; a fraction
                    // of 0.457 shows 45%, because the cast truncates.
                    progressLabel.Text = p.Fraction.HasValue ? ((int)(p.Fraction.Value * 100)).ToString() + "%" : "Working…";
                });
                await session.InstallAsync(InstallPath, progress);
                // Busy is cleared first, because SetPage would otherwise still accept Complete but
                // the view would stay locked for later page changes.
                Busy = false; SetPage(Page.Complete);
            }
            catch (GameRunningException) { Busy = false; SetPage(Page.Running); }
            catch (Exception x) { Busy = false; SetPage(Page.Error, x.Message); }
        }

        /// <summary>
        /// Draws one frame at a chosen time for capture. In capture mode the content fade uses a
        /// cubic ease-out: transition 0.5 gives eased = 1 − 0.5³ = 0.875, so opacity is 0.875 and
        /// the content sits 1.5 pixels below its place.
        /// </summary>
        internal void Sample(double time, double progress = .62, double transition = 1)
        {
            Scene.SampleTime = time; Scene.TransitionProgress = transition; Scene.InvalidateVisual();
            if (trail != null) { trail.Time = time; trail.Progress = progress; trail.InvalidateVisual(); }
            if (progressLabel != null) progressLabel.Text = ((int)(progress * 100)).ToString() + "%";
            if (capture)
            {
                double eased = 1 - Math.Pow(1 - transition, 3);
                content.Opacity = eased; content.RenderTransform = new TranslateTransform(0, 12 * (1 - eased));
            }
        }
        /// <summary>
        /// Keyboard back-out. It does nothing during a real install. Home goes to Welcome, Error
        /// and Running go to Home, and every other page asks to close.
        /// </summary>
        internal void Escape()
        {
            if (Busy && !IsPreview) return; Busy = false;
            if (CurrentPage == Page.Home) SetPage(Page.Welcome);
            else if (CurrentPage == Page.Error || CurrentPage == Page.Running) SetPage(Page.Home);
            else CloseRequested?.Invoke();
        }
        /// <summary>
        /// Forces a layout pass at the design size and then measures where the content ends. It
        /// throws if the bottom passes 635, or 671 on the splash. For example, splash content at
        /// top 532 that is 150 pixels tall ends at 682 and throws.
        /// </summary>
        internal void VerifyLayout()
        {
            Measure(new Size(Design.Width, Design.Height)); Arrange(new Rect(0,0,Design.Width,Design.Height)); UpdateLayout();
            var bottom = Canvas.GetTop(content) + content.ActualHeight;
            double actionBoundary = CurrentPage == Page.Splash ? 671 : 635;
            if (bottom > actionBoundary) throw new InvalidOperationException(CurrentPage + " content crosses the footer: " + bottom);
        }
    }
}
