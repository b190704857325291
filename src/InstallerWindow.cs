/*
 * Runs a borderless WPF window that guides the user through installing a product: choose a folder
 * and options, watch progress, then reach a done or error screen. Each screen is a new element
 * tree that Present swaps into the single stage control, fading out the old one first and using a
 * token so that only the latest request lands. Install checks the folder with Check and then
 * either simulates progress or extracts an embedded engine executable to a temp folder. It runs
 * that engine silently and estimates progress from the bytes added to the target folder. The busy
 * flag blocks closing while work runs, and installButton is re-pointed on each screen so Enter
 * triggers that screen's main action. Stage and PreviewState let outside code jump to a named
 * screen or set the main button's look.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace EmberSetup
{
    internal class InstallerWindow : Window
    {
        /// <summary>
        /// W and H size the root border to 760 by 480, and HERO is the fixed width of the left
        /// image column.
        /// </summary>
        private const double W = 760, H = 480, HERO = 280;

        private readonly Meta meta;
        private readonly bool demo;
        /// <summary>
        /// Null when Existing.Find found no earlier install. Verb and DefaultFolder both branch on
        /// it.
        /// </summary>
        private readonly Existing existing;
        private readonly Border root;
        private readonly ContentControl stage;
        /// <summary>
        /// True while an install runs. TryClose returns early on it, so Escape, Cancel and the
        /// close chip do nothing mid-install.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Counts calls to Present. A delayed show only proceeds if no newer call has raised it
        /// meanwhile.
        /// </summary>
        private int presentToken;

        /// <summary>
        /// These fields point at the controls of the most recently built screen. bar, status and
        /// percent exist only after ShowInstalling, and Progress needs them.
        /// </summary>
        private TextBox location;
        private Border locationWell;
        private TextBlock space, problem;
        private EmToggle desktop, startup;
        private EmButton installButton;
        private EmProgress bar;
        private TextBlock status, percent;

        public InstallerWindow(Meta meta, bool demo)
        {
            this.meta = meta;
            this.demo = demo;
            // Looked up once. Every later screen and label uses this snapshot.
            existing = Existing.Find();

            Title = "Install " + meta.Product;
            // With no window frame and a transparent background, only the rounded root border and
            // its drop shadow are drawn. The root's 20 px margin leaves room for the shadow.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.CanMinimize;
            // The window takes its size from root: 760 + 2×20 by 480 + 2×20, which gives 800 by
            // 520.
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

            Grid shell = new Grid();
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(HERO) });
            shell.ColumnDefinitions.Add(new ColumnDefinition());

            // LoadPng returns null when the resource is absent, leaving the image empty over the
            // Theme.Hero background.
            Image heroImage = new Image
            {
                Source = LoadPng("hero.png"), Stretch = Stretch.UniformToFill,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top
            };

            // The clip radius of 11 matches the root's 12 radius minus its 1 px border, and H − 2
            // = 478 allows for the border at top and bottom.
            Grid hero = new Grid
            {
                Background = Theme.Hero, ClipToBounds = true,
                Clip = new RectangleGeometry(new Rect(0, 0, 304, H - 2), 11, 11)
            };
            hero.Children.Add(heroImage);
            hero.Children.Add(new Sparks());

            // Its gradient keeps one colour and ramps alpha from 00 to FF, blending the hero's
            // right edge into the panel.
            Rectangle fade = new Rectangle { Width = 130, HorizontalAlignment = HorizontalAlignment.Right, IsHitTestVisible = false };
            fade.Fill = Motion.MakeGradient(true, "0:#00171513", "0.3:#3D171513", "0.65:#B3171513", "0.88:#F0171513", "1:#FF171513");
            hero.Children.Add(fade);
            shell.Children.Add(hero);

            // Added after the hero and before the stage, so it tints over the image but under the
            // screen content. Hit testing is off so clicks and drags pass through.
            Border glow = new Border
            {
                CornerRadius = new CornerRadius(11), IsHitTestVisible = false,
                Background = new RadialGradientBrush
                {
                    Center = new Point(0.64, 0), GradientOrigin = new Point(0.64, 0), RadiusX = 0.6, RadiusY = 0.55,
                    GradientStops = { new GradientStop(Color.FromArgb(18, 255, 106, 26), 0), new GradientStop(Color.FromArgb(0, 255, 106, 26), 1) }
                }
            };
            Grid.SetColumnSpan(glow, 2);
            shell.Children.Add(glow);

            // Present swaps this control's Content on every screen change.
            stage = new ContentControl { Margin = new Thickness(40, 40, 36, 30) };
            Grid.SetColumn(stage, 1);
            shell.Children.Add(stage);

            // Added last, so the minimise and close chips sit above everything in the right
            // column's top corner.
            StackPanel chrome = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 8, 8, 0)
            };
            chrome.Children.Add(ChromeButton("\uE921", "Minimise", () => { WindowState = WindowState.Minimized; }));
            chrome.Children.Add(ChromeButton("\uE8BB", "Close", TryClose));
            Grid.SetColumn(chrome, 1);
            shell.Children.Add(chrome);

            root = new Border
            {
                Width = W, Height = H, Margin = new Thickness(20), CornerRadius = new CornerRadius(12),
                Background = Theme.Base, BorderBrush = Theme.Edge, BorderThickness = new Thickness(1),
                Child = shell,
                Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Direction = 270, Opacity = .5, Color = Colors.Black }
            };
            Content = root;

            // Dragging anywhere on the root moves the window. Any exception from DragMove is
            // swallowed.
            root.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch { }
            };
            // Records whether the last input was keyboard or mouse in Theme.KeyNav, for Theme-side
            // code to read.
            PreviewKeyDown += (s, e) => { Theme.KeyNav = true; };
            PreviewMouseDown += (s, e) => { Theme.KeyNav = false; };
            KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) TryClose();
                // Enter fires the current main button only when it is in the shown screen and
                // focus is not on some EmButton. On the installing screen the old install button
                // is out of the tree, so IsVisible is false and Enter does nothing.
                if (e.Key == Key.Return && installButton != null && stage.Content != null && installButton.IsVisible && !(Keyboard.FocusedElement is EmButton))
                    installButton.Fire();
            };

            // The window is not yet visible here, so Present shows this first screen without the
            // fade-out step.
            ShowInstall();
        }

        public FrameworkElement Root { get { return root; } }

        /// <summary>
        /// Returns null if the named resource is missing. OnLoad decodes the whole stream during
        /// EndInit, so disposing the stream afterwards is fine, and Freeze makes the image
        /// immutable.
        /// </summary>
        private static BitmapSource LoadPng(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) return null;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = s;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Builds a small hover chip that runs act on left-button release.
        /// </summary>
        private FrameworkElement ChromeButton(string glyph, string tip, Action act)
        {
            Border chip = new Border
            {
                Width = 34, Height = 28, CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = tip
            };
            TextBlock g = Theme.MakeText(glyph, 10, Theme.Ink3, FontWeights.Normal, Theme.Icons);
            g.HorizontalAlignment = HorizontalAlignment.Center;
            g.VerticalAlignment = VerticalAlignment.Center;
            chip.Child = g;
            chip.MouseEnter += delegate { chip.Background = Theme.Raise; g.Foreground = Theme.Ink0; };
            chip.MouseLeave += delegate { chip.Background = Brushes.Transparent; g.Foreground = Theme.Ink3; };
            // Marking the press handled stops it bubbling to root, so clicking a chip does not
            // start a window drag.
            chip.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; };
            chip.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; act(); };
            return chip;
        }

        private void TryClose()
        {
            if (busy) return;
            Close();
        }

        /// <summary>
        /// With a previous screen, animation on and the window visible, the old screen fades to 0
        /// over 120 ms before show runs. Otherwise show runs at once. If Present is called again
        /// during the fade, say as token 4 while token 3 waits, token 3's show sees presentToken 4
        /// and returns, so only the newest screen appears.
        /// </summary>
        private void Present(FrameworkElement screen)
        {
            int token = ++presentToken;
            UIElement previous = stage.Content as UIElement;

            Action show = delegate
            {
                if (token != presentToken) return;
                stage.Content = screen;
                // With Motion.On false the screen appears instantly with no entry animation.
                if (!Motion.On) return;

                // The new screen starts 6 px low and transparent, then rises and fades in over 280
                // ms.
                TranslateTransform lift = new TranslateTransform(0, 6);
                screen.RenderTransform = lift;
                screen.Opacity = 0;
                QuadraticEase ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
                screen.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)) { EasingFunction = ease });
                lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(6, 0, TimeSpan.FromMilliseconds(280)) { EasingFunction = ease });
            };

            if (previous != null && Motion.On && IsVisible)
            {
                DoubleAnimation fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(120))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                fadeOut.Completed += delegate { show(); };
                previous.BeginAnimation(OpacityProperty, fadeOut);
            }
            else show();
        }

        /// <summary>
        /// The footer is added first and docked bottom, the heading docked top. With LastChildFill,
        /// the body that callers add afterwards gets the remaining space.
        /// </summary>
        private static DockPanel Screen(string title, string sub, FrameworkElement footer)
        {
            DockPanel panel = new DockPanel { LastChildFill = true };
            if (footer != null)
            {
                DockPanel.SetDock(footer, Dock.Bottom);
                panel.Children.Add(footer);
            }

            StackPanel heading = new StackPanel();
            DockPanel.SetDock(heading, Dock.Top);
            heading.Children.Add(Theme.MakeText(title, 28, Theme.Ink0, FontWeights.SemiBold, Theme.Display));
            if (sub != null)
            {
                TextBlock s = Theme.MakeText(sub, 14, Theme.Ink3);
                s.Margin = new Thickness(0, 8, 0, 0);
                s.LineHeight = 21;
                heading.Children.Add(s);
            }
            panel.Children.Add(heading);
            return panel;
        }

        /// <summary>
        /// Lays out a top hairline and a right-aligned row of buttons, giving each button after the
        /// first a 10 px left gap.
        /// </summary>
        private static Grid Footer(params FrameworkElement[] right)
        {
            Grid g = new Grid();
            Rectangle hairline = new Rectangle
            {
                Height = 1, Fill = Motion.MakeGradient(true, "0:#002A2622", "0.18:#FF2A2622", "1:#FF2A2622"),
                VerticalAlignment = VerticalAlignment.Top
            };
            g.Children.Add(hairline);

            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            for (int i = 0; i < right.Length; i++)
            {
                if (i > 0) right[i].Margin = new Thickness(10, 0, 0, 0);
                row.Children.Add(right[i]);
            }
            g.Children.Add(row);
            return g;
        }

        /// <summary>
        /// Picks the noun from existing: null gives "Install", a matching version gives
        /// "Reinstall", anything else "Update". With ing true it returns the matching -ing form,
        /// for example "Updating".
        /// </summary>
        private string Verb(bool ing)
        {
            string noun = existing == null ? "Install" : existing.Version == meta.Version ? "Reinstall" : "Update";
            return !ing ? noun : noun == "Install" ? "Installing" : noun == "Reinstall" ? "Reinstalling" : "Updating";
        }

        /// <summary>
        /// Uses the earlier install's folder if there is one, otherwise
        /// LocalApplicationData\Programs\&lt;Product&gt;.
        /// </summary>
        private string DefaultFolder()
        {
            if (existing != null) return existing.Folder;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", meta.Product);
        }

        /// <summary>
        /// Rebuilds the whole first screen each time, including after Try again, so the path resets
        /// to DefaultFolder and the toggles to their defaults.
        /// </summary>
        private void ShowInstall()
        {
            EmButton cancel = new EmButton("Cancel", Brushes.Transparent, Theme.Raise, Theme.Ink2, 40);
            cancel.Click += TryClose;
            // installButton now points at this screen's button, for the Enter key and
            // PreviewState.
            installButton = new EmButton(Verb(false), Theme.Ember, Theme.EmberHover, Theme.EmberInk, 40) { MinWidth = 112 };
            installButton.Click += Install;

            string title = "Install " + meta.Product;
            string sub = "A local AI studio for your code. It runs models on this PC and works offline once a model is downloaded.";
            if (existing != null)
            {
                title = Verb(false) + " " + meta.Product;
                sub = "Version " + existing.Version + " is on this PC. This puts " + meta.Product + " " + meta.Version + " in its place and keeps your settings, threads and models.";
            }
            DockPanel screen = Screen(title, sub, Footer(cancel, installButton));

            StackPanel body = new StackPanel { Margin = new Thickness(0, 26, 0, 0) };
            body.Children.Add(Theme.MakeText("Install location", 13, Theme.Ink1, FontWeights.SemiBold, null));

            Grid pathRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            pathRow.ColumnDefinitions.Add(new ColumnDefinition());
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            location = new TextBox
            {
                Text = DefaultFolder(), FontFamily = Theme.Mono, FontSize = 13,
                Foreground = Theme.Ink0, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                CaretBrush = Theme.Ember, SelectionBrush = Theme.Ember, SelectionOpacity = .35,
                VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 8, 0)
            };

            LinearGradientBrush wellRest = Motion.MakeGradient(false, "0:#FF0E0C0B", "1:#FF48413A");
            DropShadowEffect wellGlow = new DropShadowEffect { Color = Motion.ColorFromHex("#FF6A1A"), BlurRadius = 10, ShadowDepth = 0, Opacity = 0 };
            Grid well = new Grid();
            Border innerShade = new Border
            {
                Height = 9, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false,
                Background = Motion.MakeGradient(false, "0:#5C000000", "1:#00000000")
            };
            well.Children.Add(innerShade);
            well.Children.Add(location);
            locationWell = new Border
            {
                Height = 40, CornerRadius = new CornerRadius(10),
                Background = Motion.MakeGradient(false, "0:#FF191614", "1:#FF221F1B"),
                BorderBrush = wellRest, BorderThickness = new Thickness(1),
                Child = well, Effect = wellGlow
            };
            // Focus swaps the well border to the ember brush and fades the glow in. Losing focus
            // restores the rest gradient and fades the glow out.
            location.GotKeyboardFocus += delegate
            {
                locationWell.BorderBrush = Theme.Ember;
                Motion.Prop(wellGlow, DropShadowEffect.OpacityProperty, 0.4, 160);
            };
            location.LostKeyboardFocus += delegate
            {
                locationWell.BorderBrush = wellRest;
                Motion.Prop(wellGlow, DropShadowEffect.OpacityProperty, 0, 200);
            };
            // Attached after the initial Text is set, so it first runs on user edits, once problem
            // exists. Editing refreshes the space line and hides any earlier error.
            location.TextChanged += delegate
            {
                UpdateSpace();
                problem.Visibility = Visibility.Collapsed;
            };
            pathRow.Children.Add(locationWell);

            EmButton browse = new EmButton("Browse", Theme.Raise, Theme.RaiseHover, Theme.Ink1, 40)
            {
                Margin = new Thickness(8, 0, 0, 0), MinWidth = 0
            };
            browse.Click += Browse;
            Grid.SetColumn(browse, 1);
            pathRow.Children.Add(browse);
            body.Children.Add(pathRow);

            space = Theme.MakeText("", 12.5, Theme.Ink3);
            space.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(space);

            TextBlock note = Theme.MakeText("Models are stored separately and can be large (5 to 20 GB each).", 12.5, Theme.Ink4);
            note.Margin = new Thickness(0, 2, 0, 0);
            body.Children.Add(note);

            problem = Theme.MakeText("", 13, Theme.Danger);
            problem.Margin = new Thickness(0, 8, 0, 0);
            problem.Visibility = Visibility.Collapsed;
            body.Children.Add(problem);

            desktop = new EmToggle("Create a desktop shortcut", true) { Margin = new Thickness(0, 20, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            startup = new EmToggle("Start " + meta.Product + " when Windows starts", false) { Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            body.Children.Add(desktop);
            body.Children.Add(startup);

            screen.Children.Add(body);
            Present(screen);
            // Fills the space line for the default folder, which no TextChanged event did.
            UpdateSpace();

            // Focus is queued on the dispatcher instead of set straight away.
            Dispatcher.BeginInvoke((Action)(() => installButton.Focus()), DispatcherPriority.Input);
        }

        /// <summary>
        /// Sizes of 1 GiB or more show in GB, with one decimal below 100 GiB and none from 100 GiB
        /// up. Smaller sizes show in whole MB, rounded down, never below 1. For example 1.5 GiB
        /// gives "1.5 GB", 700 MiB gives "700 MB" and 500 KB gives "1 MB".
        /// </summary>
        private static string Size(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024)
            {
                double gb = bytes / 1073741824.0;
                return gb.ToString(bytes >= 100L * 1024 * 1024 * 1024 ? "0" : "0.0") + " GB";
            }
            return Math.Max(1, bytes >> 20) + " MB";
        }

        /// <summary>
        /// Shows the needed size plus free space on the path's drive, such as "C:". An empty or
        /// relative path makes GetPathRoot return no root, DriveInfo throws, and only the needed
        /// size is shown.
        /// </summary>
        private void UpdateSpace()
        {
            string needed = "Needs about " + Size(meta.Bytes);
            try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(location.Text.Trim()));
                space.Text = needed + "  ·  " + Size(drive.AvailableFreeSpace) + " free on " + drive.Name.TrimEnd('\\');
            }
            catch { space.Text = needed; }
        }

        /// <summary>
        /// A null result means the picker was cancelled. The product name is appended unless the
        /// pick already ends in it, so "D:\Apps" becomes "D:\Apps\&lt;Product&gt;". The caret then
        /// moves to the end of the text.
        /// </summary>
        private void Browse()
        {
            string picked = FolderPicker.Pick(new WindowInteropHelper(this).Handle, "Choose where to install " + meta.Product, location.Text.Trim());
            if (picked == null) return;
            if (!picked.TrimEnd('\\').EndsWith("\\" + meta.Product, StringComparison.OrdinalIgnoreCase))
                picked = Path.Combine(picked, meta.Product);
            location.Text = picked;
            location.CaretIndex = location.Text.Length;
        }

        private void Problem(string text)
        {
            problem.Text = text;
            problem.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Returns a message for the first failed test, or null when the folder is usable. Tests
        /// run in order: not empty, rooted with valid characters, not a bare drive such as "C:\",
        /// drive ready, and free space above meta.Bytes plus 64 MiB. Last, the folder must be
        /// creatable and writable.
        /// </summary>
        private string Check(string folder)
        {
            if (folder.Length == 0) return "Choose a folder for " + meta.Product + ".";
            try
            {
                if (!Path.IsPathRooted(folder) || folder.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                    return "That folder path is not valid. Use Browse to pick one.";
                folder = Path.GetFullPath(folder);
                if (Path.GetPathRoot(folder).TrimEnd('\\') == folder.TrimEnd('\\'))
                    return "Pick a folder, not a whole drive.";
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(folder));
                if (!drive.IsReady) return "That drive is not available.";
                if (drive.AvailableFreeSpace < meta.Bytes + 64L * 1024 * 1024)
                    return "There is not enough free space on " + drive.Name.TrimEnd('\\') + ". " + meta.Product + " needs about " + Size(meta.Bytes) + ".";
                // Creates the folder as a side effect, then writes and deletes a probe file to
                // confirm write access. An access denial maps to the administrator-rights message.
                Directory.CreateDirectory(folder);
                string probe = Path.Combine(folder, ".ember-install-check");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
            }
            catch (UnauthorizedAccessException) { return meta.Product + " can't write to that folder without administrator rights. Pick one in your own space, such as the default."; }
            catch (Exception e) { return "That folder can't be used: " + e.Message; }
            // Runs only after the folder passes. A running process with either name blocks the
            // install.
            if (Process.GetProcessesByName("Fireleaf").Length > 0 || Process.GetProcessesByName("Ember").Length > 0)
                return meta.Product + " is open. Close it (and its tray icon), then press " + Verb(false) + " again.";
            return null;
        }

        /// <summary>
        /// Has no footer, so the installing screen shows no buttons.
        /// </summary>
        private void ShowInstalling()
        {
            DockPanel screen = Screen(Verb(true) + " " + meta.Product, "This takes about a minute.", null);

            StackPanel body = new StackPanel { Margin = new Thickness(0, 64, 0, 0) };
            bar = new EmProgress();
            body.Children.Add(bar);

            Grid readout = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            status = Theme.MakeText("Getting ready", 13, Theme.Ink3);
            percent = Theme.MakeText("0%", 13, Theme.Ink1, FontWeights.Normal, Theme.Mono);
            percent.HorizontalAlignment = HorizontalAlignment.Right;
            readout.Children.Add(status);
            readout.Children.Add(percent);
            body.Children.Add(readout);

            screen.Children.Add(body);
            Present(screen);
        }

        /// <summary>
        /// v runs from 0 to 1. For example 0.495 shows "50%" after rounding. A null what keeps the
        /// current status text.
        /// </summary>
        private void Progress(double v, string what)
        {
            bar.Value = v;
            percent.Text = ((int)Math.Round(v * 100)) + "%";
            if (what != null) status.Text = what;
        }

        /// <summary>
        /// Being async void, it catches its own failures and routes them to ShowError. Demo mode
        /// skips Check entirely.
        /// </summary>
        private async void Install()
        {
            string folder = location.Text.Trim();
            string problemText = demo ? null : Check(folder);
            if (problemText != null)
            {
                Problem(problemText);
                return;
            }
            // The checked path is normalised once here, so the engine, the done screen and the
            // launch button all get the same absolute folder. Demo mode checked nothing, so its
            // text, which may be empty or not a path, is shown as it stands.
            if (!demo) folder = Path.GetFullPath(folder);

            // Read before ShowInstalling replaces the screen that holds the toggles.
            bool wantDesktop = desktop.On;
            bool wantStartup = startup.On;
            busy = true;
            ShowInstalling();

            try
            {
                if (demo || !meta.HasEngine)
                {
                    // The simulated run takes 50 steps of 90 ms, about 4.5 s. Steps 1 to 45 say
                    // "Copying files" and 46 to 50 say "Creating shortcuts".
                    for (int i = 1; i <= 50; i++)
                    {
                        await Task.Delay(90);
                        Progress(i / 50.0, i < 46 ? "Copying files" : "Creating shortcuts");
                    }
                }
                else await RunEngine(folder, wantDesktop, wantStartup);

                Progress(1, "Done");
                // After a 350 ms pause, busy is cleared so the done screen can be closed.
                bar.Settle();
                await Task.Delay(350);
                busy = false;
                ShowDone(folder, wantDesktop);
            }
            catch (Exception e)
            {
                // Clearing busy first lets the error screen's Close and Escape work.
                busy = false;
                ShowError(e.Message);
            }
        }

        /// <summary>
        /// Extracts the embedded engine into a temp folder unique to this run, named from the
        /// version and the first 8 hex digits of a new GUID. The copy runs off the UI thread.
        /// </summary>
        private async Task RunEngine(string folder, bool wantDesktop, bool wantStartup)
        {
            Progress(0.01, "Getting ready");

            string unique = meta.Version + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string tmp = Path.Combine(Path.GetTempPath(), "FireleafInstaller-" + unique);
            string engine = Path.Combine(tmp, "Fireleaf-Setup-" + meta.Version + ".exe");
            await Task.Run(() =>
            {
                Directory.CreateDirectory(tmp);
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("engine.exe"))
                using (FileStream o = File.Create(engine))
                    s.CopyTo(o);
            });

            // The desktop toggle being off adds the no-shortcut switch, and the startup toggle
            // being on adds the startup switch. The folder follows /D= as the final argument.
            string args = "/S /currentuser" + (wantDesktop ? "" : " --no-desktop-shortcut") + (wantStartup ? " --ember-startup" : "") + " /D=" + folder;
            // An update or reinstall finds the old files in the folder; they are not counted as
            // copied.
            long present = await Task.Run(() => FolderBytes(folder));
            // The engine runs with no window and without the shell.
            Process process = Process.Start(new ProcessStartInfo(engine, args) { UseShellExecute = false, CreateNoWindow = true });

            // shown starts at 0.02 and only ever rises, so the bar never moves back when the
            // folder size dips during replacement. The folder is polled every 250 ms.
            double shown = .02;
            while (!process.HasExited)
            {
                await Task.Delay(250);
                long copied = await Task.Run(() => FolderBytes(folder)) - present;
                // Progress is estimated from bytes added to the target folder against meta.Bytes
                // and mapped into 0.02 to 0.97. For example, 300 MB copied of 600 MB gives 0.02 +
                // 0.95 * 0.5 = 0.495. Max(1.0, ...) keeps a zero byte count from dividing by zero.
                double v = Math.Min(.97, .02 + .95 * copied / Math.Max(1.0, meta.Bytes));
                shown = Math.Max(shown, v);
                // The label switches to "Creating shortcuts" once the estimate reaches 0.95, that
                // is about 98% of meta.Bytes copied.
                Progress(shown, shown < .95 ? "Copying files" : "Creating shortcuts");
            }
            int code = process.ExitCode;
            // The engine file is removed whatever the exit code. A delete failure is ignored.
            try { File.Delete(engine); } catch { }
            // A non-zero code, or a missing executable afterwards, throws, and Install turns the
            // message into the error screen.
            if (code != 0) throw new Exception("The installer engine stopped (code " + code + "). Nothing was left half-installed; try again, or pick another folder.");
            if (!File.Exists(Path.Combine(folder, Meta.Exe)))
                throw new Exception("The install finished but Fireleaf.exe is not in " + folder + ".");
        }

        /// <summary>
        /// Sums file sizes under folder recursively. A file that can't be read is skipped, and a
        /// missing folder, as before the engine creates it, gives 0.
        /// </summary>
        private static long FolderBytes(string folder)
        {
            long total = 0;
            try
            {
                foreach (FileInfo f in new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories))
                    try { total += f.Length; } catch { }
            }
            catch { }
            return total;
        }

        /// <summary>
        /// Launch starts the installed executable with the shell and the folder as working
        /// directory, then closes. On failure it shows the error screen instead and stays open. In
        /// demo mode it only closes.
        /// </summary>
        private void ShowDone(string folder, bool withDesktop)
        {
            EmButton close = new EmButton("Close", Brushes.Transparent, Theme.Raise, Theme.Ink2, 40);
            close.Click += Close;
            EmButton launch = new EmButton("Launch " + meta.Product, Theme.Ember, Theme.EmberHover, Theme.EmberInk, 40);
            launch.Click += delegate
            {
                if (!demo)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(Path.Combine(folder, Meta.Exe)) { UseShellExecute = true, WorkingDirectory = folder });
                    }
                    catch (Exception e) { ShowError(meta.Product + " is installed but did not start: " + e.Message); return; }
                }
                Close();
            };

            DockPanel screen = Screen(meta.Product + " is ready", "Find it in the Start menu" + (withDesktop ? " and on your desktop" : "") + ".", Footer(close, launch));

            StackPanel body = new StackPanel { Margin = new Thickness(0, 26, 0, 0) };
            body.Children.Add(Theme.MakeText("Installed in", 13, Theme.Ink3));
            TextBlock where = Theme.MakeText(folder, 13, Theme.Ink1, FontWeights.Normal, Theme.Mono);
            where.Margin = new Thickness(0, 4, 0, 0);
            body.Children.Add(where);
            TextBlock more = Theme.MakeText("When " + meta.Product + " opens it helps you pick a model that fits this PC.", 13, Theme.Ink3);
            more.Margin = new Thickness(0, 22, 0, 0);
            body.Children.Add(more);

            screen.Children.Add(body);
            Present(screen);

            // Re-pointing installButton makes Enter trigger Launch on this screen.
            installButton = launch;
            Dispatcher.BeginInvoke((Action)(() => launch.Focus()), DispatcherPriority.Input);
        }

        private void ShowError(string reason)
        {
            EmButton close = new EmButton("Close", Brushes.Transparent, Theme.Raise, Theme.Ink2, 40);
            close.Click += Close;
            EmButton retry = new EmButton("Try again", Theme.Ember, Theme.EmberHover, Theme.EmberInk, 40);
            // Try again rebuilds the install screen, which re-points installButton to a fresh
            // install button.
            retry.Click += ShowInstall;

            DockPanel screen = Screen(meta.Product + " was not installed", reason, Footer(close, retry));
            Present(screen);
            installButton = retry;
        }

        /// <summary>
        /// Forwards a named state to whichever main button the current screen has.
        /// </summary>
        public void PreviewState(string state)
        {
            if (installButton != null) installButton.Preview(state);
        }

        /// <summary>
        /// Jumps straight to a named screen with fixed sample content, and unknown names do
        /// nothing. "installing" sets busy and leaves it set, so closing is blocked on that staged
        /// screen.
        /// </summary>
        public void Stage(string screen)
        {
            if (screen == "installing") { busy = true; ShowInstalling(); Progress(0.42, "Copying files"); return; }
            if (screen == "done") { ShowDone(DefaultFolder(), true); return; }
            if (screen == "error")
            {
                ShowError("The installer engine stopped (code 2). Nothing was left half-installed; try again, or pick another folder.");
                return;
            }
            if (screen == "problem")
            {
                ShowInstall();
                // ShowInstall has just replaced problem with the new screen's TextBlock, so the
                // message lands on the screen now shown.
                Problem(meta.Product + " can't write to that folder without administrator rights. Pick one in your own space, such as the default.");
            }
        }
    }
}
