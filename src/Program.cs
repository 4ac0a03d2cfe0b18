/*
 * Runs a single-instance setup window whose layout is loaded from an embedded XAML resource and
 * whose logic all lives in the Setup class. At start it reads per-user registry keys to pick a
 * fresh-install, update or same-version screen, or it shows uninstall options when it is
 * constructed with an uninstall directory; a preview mode instead drives the same screens with
 * simulated progress. Install and uninstall each create a unique temp work folder, copy an engine
 * executable into it and run it hidden with NSIS-style switches. They then poll a UTF-16 log file
 * shared with that process for stage lines that move the progress bar, and check the result on
 * disk before the complete or failure screen appears. The working flag blocks re-entry and closing
 * while an operation runs, and progressDisplayHeld lets the intro animation finish before the
 * stored progress is drawn.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using Microsoft.Win32;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfGeometry = System.Windows.Media.Geometry;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMessageBox = System.Windows.MessageBox;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfSize = System.Windows.Size;

namespace MicNotesSetup {
    /// <summary>
    /// All members touch WPF elements from the UI thread; async continuations resume there, and
    /// only the delegates handed to Task.Run do file work off it.
    /// </summary>
    internal sealed class Setup {
        /// <summary>
        /// Used verbatim as the subkey name both under Software and under the Uninstall key, so
        /// detection and the engine's registration must agree on it.
        /// </summary>
        private const string AppKey = "f0c325d6-a4ad-5668-9005-076d54ff3fae";
        private const string AppExe = "MicNotes.exe";
        private const string UninstallExe = "Uninstall MicNotes.exe";
        private static readonly Assembly Assembly = typeof(Setup).Assembly;
        private static readonly TimeSpan ProgressAnimationDuration = TimeSpan.FromMilliseconds(280);
        /// <summary>
        /// 280 + 100 = 380 ms, so the final bar animation has finished before the screen switches
        /// to the complete page.
        /// </summary>
        private static readonly TimeSpan CompletedProgressHold = ProgressAnimationDuration + TimeSpan.FromMilliseconds(100);
        private static readonly TimeSpan ScreenFade = TimeSpan.FromMilliseconds(330);
        private static readonly TimeSpan LogoFade = TimeSpan.FromMilliseconds(310);
        private static readonly TimeSpan ProgressReveal = TimeSpan.FromMilliseconds(340);
        /// <summary>
        /// Names of the top-level canvases in the XAML; Show makes exactly one of them visible, and
        /// the preview selector maps its indexes 0, 1, 2 and 4 straight into this array, so the
        /// order matters.
        /// </summary>
        private static readonly string[] Screens = {
            "Options", "UpdateScreen", "SameScreen", "ProgressScreen", "CompleteScreen",
            "UninstallOptions", "UninstallComplete"
        };

        /// <summary>
        /// None is a normal run, Failure shows only the failure page, and All enables the screen
        /// selector with simulated progress.
        /// </summary>
        private enum PreviewMode {
            None,
            Failure,
            All
        }

        private readonly Window window;
        /// <summary>
        /// Default per-user install folder; SetDirectory compares against it to decide whether the
        /// reset button is shown.
        /// </summary>
        private readonly string defaultDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MicNotes");
        /// <summary>
        /// Set by DetectInstallation when an existing install is found; while non-null the folder
        /// is fixed and DirectoryError skips its checks.
        /// </summary>
        private string installedDirectory;
        /// <summary>
        /// Target folder as currently chosen; it may lack a trailing backslash, which only the
        /// label adds.
        /// </summary>
        private string directory;
        /// <summary>
        /// Log shared with the engine process; Log appends to it, ReadProgress parses it and
        /// OpenLog opens it, so it must be set before any of them run.
        /// </summary>
        private string logPath;
        private bool shortcut = true;
        private bool keepData = true;
        /// <summary>
        /// True while the uninstall options are shown, so the shared yes/no popup edits keepData
        /// instead of shortcut.
        /// </summary>
        private bool uninstallChoice;
        /// <summary>
        /// Guards Install and Uninstall against a second run and makes Closing cancel;
        /// FinishOperation clears it in a finally block.
        /// </summary>
        private bool working;
        /// <summary>
        /// While true, PublishProgress only stores the value; TransitionToProgress releases it and
        /// then draws the stored value in one animation.
        /// </summary>
        private bool progressDisplayHeld;
        /// <summary>
        /// Last published percent. Install counts up from 0 and uninstall counts down from 100, and
        /// both result checks compare against it.
        /// </summary>
        private int progress;
        /// <summary>
        /// Lets AnimateProgressIntro find the canvas to fade out.
        /// </summary>
        private string currentScreen;

        [STAThread]
        private static void Main(string[] args) {
            // The Local\ prefix scopes the named mutex to the current session, so only one setup
            // window per user session runs.
            using (Mutex mutex = new Mutex(false, @"Local\MicNotes.Setup.Window")) {
                try {
                    // A zero timeout returns at once; false means another instance holds the mutex
                    // and this one exits without showing a window.
                    if (!mutex.WaitOne(0))
                        return;
                } catch (AbandonedMutexException) {
                }
                // An AbandonedMutexException still grants ownership, so execution continues here
                // and the mutex is released normally after Run.
                Application root = new Application();
                // --uninstall <folder>, --preview and --preview-failure pick the other modes.
                Setup setup = args.Length > 1 && args[0] == "--uninstall" ? new Setup(PreviewMode.None, args[1])
                    : args.Length > 0 && args[0] == "--preview" ? new Setup(PreviewMode.All)
                    : args.Length > 0 && args[0] == "--preview-failure" ? new Setup(PreviewMode.Failure)
                    : new Setup();
                // Run blocks until the window closes; the mutex stays owned for the whole session
                // of the window.
                root.Run(setup.window);
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Normal entry point: no preview and no uninstall directory, which leads to
        /// DetectInstallation.
        /// </summary>
        private Setup() : this(PreviewMode.None) { }

        private Setup(PreviewMode preview) : this(preview, null) { }

        /// <summary>
        /// Wires shared handlers first, then returns early for the failure preview and the full
        /// preview, so the real Install, Update and Remove handlers are attached only in a normal
        /// run.
        /// </summary>
        private Setup(PreviewMode preview, string uninstallDirectory) {
            // The window, every named element and the DirectoryFade, PrimaryBrush and FailureBrush
            // resources come from this embedded XAML; Find returns null for names missing there.
            using (Stream stream = Assembly.GetManifestResourceStream("setup.xaml"))
                window = (Window)XamlReader.Load(stream);
            // Pack URI to this assembly's embedded resources, so the bundled fonts load without
            // being installed; the names after the commas are fallbacks when a glyph or face is
            // missing.
            Uri resources = new Uri("pack://application:,,,/" + Assembly.GetName().Name + ";component/");
            window.FontFamily = new WpfFontFamily(resources, "./fonts/#MicNotes Setup Sans, Microsoft YaHei UI, Segoe UI");
            Text("Brand").FontFamily = new WpfFontFamily(resources, "./fonts/#MicNotes Setup Serif 14pt, Georgia");
            Text("SameTitle").FontFamily = new WpfFontFamily(resources, "./fonts/#MicNotes Setup Heading, Microsoft YaHei UI");
            Find<Image>("Logo").Source = LoadLogo();
            Button("Close").Click += delegate { window.Close(); };
            Button("UninstallExit").Click += delegate { window.Close(); };
            Button("OpenLog").Click += delegate { OpenLog(); };
            ComboBox previewSelector = Find<ComboBox>("PreviewSelector");
            // A left press in the top 32 pixels of the surface drags the window, except when the
            // press lands on the preview selector.
            Find<Canvas>("Surface").MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
                if (e.GetPosition(window).Y < 32 && !previewSelector.IsMouseOver) window.DragMove();
            };
            // The failure preview wires nothing else, so only Close and OpenLog are active on that
            // page.
            if (preview == PreviewMode.Failure) {
                window.Title += " · 失败页预览";
                Show("ProgressScreen");
                ShowPreviewFailure(false);
                return;
            }

            Button("Exit").Click += delegate { window.Close(); };
            Button("ChooseDirectory").Click += delegate { ChooseDirectory(); };
            TextBlock pathLabel = Text("Directory");
            Canvas pathViewport = Find<Canvas>("DirectoryViewport");
            // Adds the fade mask only when the path text is wider than its viewport, hinting at
            // clipped text; it reruns when either element changes size.
            SizeChangedEventHandler fitPath = delegate {
                pathViewport.OpacityMask = pathLabel.ActualWidth > pathViewport.ActualWidth
                    ? (Brush)window.Resources["DirectoryFade"] : null;
            };
            pathLabel.SizeChanged += fitPath;
            pathViewport.SizeChanged += fitPath;
            // Focus moves to ChooseDirectory because the reset button collapses once the default
            // path is set again.
            Button("ResetDirectory").Click += delegate { SetDirectory(defaultDirectory); Button("ChooseDirectory").Focus(); };
            Button shortcutButton = Button("ShortcutButton");
            Popup shortcutMenu = Find<Popup>("ShortcutMenu");
            shortcutButton.Click += delegate { shortcutMenu.IsOpen = !shortcutMenu.IsOpen; };
            // Any press inside the window closes the menu, except on the shortcut button, whose
            // own Click toggles it; without that exception the press would close it and the click
            // reopen it. Popup content lives in its own visual tree, so presses there fail the
            // IsAncestorOf test and leave it open.
            window.PreviewMouseDown += delegate(object s, MouseButtonEventArgs e) {
                Visual source = e.OriginalSource as Visual;
                if (source != null && window.IsAncestorOf(source) && source != shortcutButton && !shortcutButton.IsAncestorOf(source))
                    shortcutMenu.IsOpen = false;
            };
            window.Deactivated += delegate { shortcutMenu.IsOpen = false; };
            // Places the menu just below the trigger, its right edge 12 pixels past the trigger's
            // right edge: trigger width 54 and menu width 120 give an x of -54.
            shortcutMenu.CustomPopupPlacementCallback = delegate(WpfSize menu, WpfSize trigger, Point offset) {
                return new[] { new CustomPopupPlacement(new Point(trigger.Width - menu.Width + 12, trigger.Height), PopupPrimaryAxis.Horizontal) };
            };
            // Focuses the entry that matches the current value: keepData on the uninstall screen,
            // shortcut on the install screen.
            shortcutMenu.Opened += delegate { Button(uninstallChoice ? keepData ? "ShortcutYes" : "ShortcutNo" : shortcut ? "ShortcutYes" : "ShortcutNo").Focus(); };
            Button("ShortcutYes").Click += delegate { SetChoice(true); };
            Button("ShortcutNo").Click += delegate { SetChoice(false); };
            Button("ShortcutYes").PreviewKeyDown += ShortcutKey;
            Button("ShortcutNo").PreviewKeyDown += ShortcutKey;
            if (preview == PreviewMode.All) {
                SetDirectory(defaultDirectory);
                SetUpPreview(previewSelector);
                return;
            }

            // While an operation runs, closing is cancelled and the user is told to wait.
            window.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) {
                if (!working) return;
                e.Cancel = true;
                WpfMessageBox.Show(window, "正在处理文件，请等待当前操作结束。", "MicNotes");
            };
            // A non-null uninstall directory turns the same window into the uninstaller, which has
            // only the Remove path.
            if (uninstallDirectory != null) {
                window.Title = "MicNotes 卸载程序";
                Button("Remove").Click += async delegate {
                    await Uninstall(uninstallDirectory);
                };
                Show("UninstallOptions");
            } else {
                // Update passes true, so the engine gets no shortcut variable; Reinstall only
                // returns to the options screen, where Install runs.
                Button("Install").Click += async delegate { await Install(false); };
                Button("Update").Click += async delegate { await Install(true); };
                Button("Reinstall").Click += delegate { Show("Options"); };
                Button("Launch").Click += delegate { Launch(); };
                DetectInstallation();
            }
        }

        /// <summary>
        /// Preview harness: selector indexes 0–4 are install pages and 5 is install failure, 6–8
        /// are uninstall pages and 9 is uninstall failure. previewRun acts as a generation counter
        /// that cancels any pending simulation whenever the selection changes or the window closes.
        /// </summary>
        private void SetUpPreview(ComboBox selector) {
            window.Title += " · 界面预览";
            selector.Visibility = Visibility.Visible;
            int previewRun = 0;
            int introRun = 0;
            // True while code moves the selector to mirror a running simulation, so that change
            // does not count as a user pick and cancel the simulation.
            bool updatingSelector = false;
            window.Closed += delegate { previewRun++; };
            selector.SelectionChanged += delegate {
                if (updatingSelector) return;
                previewRun++;
                // Clears a hold left by an interrupted intro; otherwise the bar on the newly
                // chosen page would never draw.
                progressDisplayHeld = false;
                Find<Popup>("ShortcutMenu").IsOpen = false;
                int index = selector.SelectedIndex;
                if (index < 0) return;
                // For example, index 7 gives removing = true and shows the progress page counting
                // down at 65%; index 3 shows install progress at 35%.
                bool removing = index >= 6;
                if (index == 5 || index == 9) {
                    Show("ProgressScreen");
                    ShowPreviewFailure(removing);
                } else if (index == 3 || index == 7) {
                    BeginProgress(removing);
                    SetProgress(removing ? 65 : 35, false);
                } else {
                    // Indexes 0, 1, 2 and 4 map straight into Screens; 6 and 8 are named here
                    // because Screens[6] and Screens[8] do not line up with them.
                    Show(index == 6 ? "UninstallOptions" : index == 8 ? "UninstallComplete" : Screens[index]);
                }
            };
            // Shared Click handler for Install, Update and Remove in preview; it runs the intro
            // and simulation together and then steps the selector to the progress and complete
            // entries.
            async void Select(object s, WpfRoutedEventArgs e) {
                // Ignores a repeat click while the intro it started is still the current run;
                // introRun returns to 0 once that intro ends.
                if (introRun != 0 && introRun == previewRun)
                    return;
                bool removing = s == Button("Remove");
                int run = ++previewRun;
                introRun = run;
                // A closure over this click's run number; any later selection or click makes it
                // false, and every await point below checks it.
                bool IsCurrent() { return run == previewRun; }
                // The 10% start frame is shown only for install, matching SimulateProgress, which
                // begins install at 10.
                Task<bool> intro = TransitionToProgress(removing, IsCurrent, !removing);
                // Starts at once, so install values accumulate behind the held display during the
                // intro and appear when TransitionToProgress releases it.
                Task progress = SimulateProgress(removing, IsCurrent);
                bool allowed = await intro;
                if (introRun == run)
                    introRun = 0;
                if (!allowed) return;
                // Moves the selector to the progress entry without running the SelectionChanged
                // logic, so the simulation keeps going.
                updatingSelector = true;
                selector.SelectedIndex = removing ? 7 : 3;
                updatingSelector = false;
                await progress;
                // Moving to the complete entry triggers SelectionChanged, which shows the complete
                // page.
                if (IsCurrent())
                    selector.SelectedIndex = removing ? 8 : 4;
            }
            Button("Install").Click += Select;
            Button("Update").Click += Select;
            Button("Remove").Click += Select;
            Button("Reinstall").Click += delegate { selector.SelectedIndex = 0; };
            Button("Launch").Click += delegate {
                WpfMessageBox.Show(window, "这是界面预览。正式安装完成后，此按钮会打开 MicNotes。", "MicNotes");
            };
            selector.SelectedIndex = 0;
        }

        /// <summary>
        /// Uninstall steps through 65, 28 and 0 at 450 ms intervals, mirroring the real uninstall
        /// stages. Install fills linearly from 10 to 100 over five seconds with 40 ms ticks. Each
        /// step stops as soon as isCurrent reports a newer run.
        /// </summary>
        private async Task SimulateProgress(bool removing, Func<bool> isCurrent) {
            if (removing) {
                foreach (int value in new[] { 65, 28, 0 }) {
                    await Task.Delay(450);
                    if (!isCurrent()) return;
                    SetProgress(value);
                }
            } else {
                SetProgress(10, false);
                Stopwatch run = Stopwatch.StartNew();
                while (progress < 100) {
                    await Task.Delay(40);
                    if (!isCurrent()) return;
                    // The value grows by 18 points a second: after 2.5 s it is 10 + 90 × 2.5 / 5 =
                    // 55, and from 5 s on it is capped at 100, which ends the loop.
                    int value = Math.Min(100, 10 + (int)(90 * run.Elapsed.TotalSeconds / 5));
                    // Short 65 ms steps keep the bar smooth between ticks; the final 100 is drawn
                    // without animation.
                    if (progress != value) PublishProgress(value, value == 100 ? TimeSpan.Zero : TimeSpan.FromMilliseconds(65));
                }
            }
            // Keeps the full or empty bar visible for the same time the real FinishOperation
            // waits.
            await Task.Delay(CompletedProgressHold);
        }

        /// <summary>
        /// Writes a log in the temp folder so the Open Log button has a file to open; each call
        /// appends to the same file for that operation.
        /// </summary>
        private void ShowPreviewFailure(bool removing) {
            string suffix = removing ? "uninstall" : "install";
            logPath = Path.Combine(Path.GetTempPath(), "MicNotes-setup-preview-" + suffix + ".log");
            Log(removing ? "MicNotes 卸载失败页预览。模拟剩余进度：65%。" : "MicNotes 安装失败页预览。模拟安装进度：72%。");
            SetOperation(removing);
            SetProgress(removing ? 65 : 72, false);
            ShowFailure();
        }

        /// <summary>
        /// The cast throws when the named element has a different type; a missing name gives null.
        /// </summary>
        private T Find<T>(string name) where T : class {
            return (T)window.FindName(name);
        }

        private Button Button(string name) { return Find<Button>(name); }
        private TextBlock Text(string name) { return Find<TextBlock>(name); }

        /// <summary>
        /// Builds a vector image from the path elements of an embedded SVG, using only each path's
        /// fill and d attributes.
        /// </summary>
        private static DrawingImage LoadLogo() {
            DrawingGroup drawing = new DrawingGroup();
            BrushConverter converter = new BrushConverter();
            using (Stream stream = Assembly.GetManifestResourceStream("logo.svg")) {
                XElement root = XDocument.Load(stream).Root;
                // A transparent 44 × 22 rectangle fixes the drawing bounds, so the image keeps
                // that 2:1 frame instead of shrinking to the paths' extents; Show relies on this
                // by setting height to half the width.
                drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 44, 22))));
                // Path elements are matched in the root's namespace, so a namespaced SVG still
                // yields its paths.
                foreach (XElement item in root.Descendants(root.Name.Namespace + "path")) {
                    string color = (string)item.Attribute("fill");
                    drawing.Children.Add(new GeometryDrawing((Brush)converter.ConvertFromInvariantString(color), null, WpfGeometry.Parse((string)item.Attribute("d"))));
                }
            }
            return new DrawingImage(drawing);
        }

        /// <summary>
        /// Finds an install in the per-user hive under both registry views and chooses the first
        /// screen: options for a fresh install, same-version, newer-version or update.
        /// </summary>
        private void DetectInstallation() {
            string installedVersion = null;
            // The 64-bit view is tried first; a view counts only if its InstallLocation actually
            // contains the app executable.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                using (RegistryKey app = hive.OpenSubKey(@"Software\" + AppKey))
                using (RegistryKey uninstall = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppKey)) {
                    string path = app == null ? null : app.GetValue("InstallLocation") as string;
                    if (string.IsNullOrEmpty(path) || !File.Exists(Path.Combine(path, AppExe))) continue;
                    installedDirectory = path;
                    installedVersion = uninstall == null ? null : uninstall.GetValue("DisplayVersion") as string;
                    break;
                }
            }
            // With an install found the path is fixed to it, and ChooseDirectory is disabled
            // below.
            SetDirectory(installedDirectory ?? defaultDirectory);
            if (installedDirectory == null) {
                Show("Options");
                return;
            }
            Button("ChooseDirectory").IsEnabled = false;
            Version current = Assembly.GetName().Version;
            Version installed;
            if (Version.TryParse(installedVersion, out installed)) {
                Version normalized = new Version(installed.Major, installed.Minor, Math.Max(0, installed.Build), Math.Max(0, installed.Revision));
                // Equal versions show the same-version page with Reinstall; a newer installed
                // version changes the message and hides Reinstall. Missing or unparsable versions
                // and older ones fall through to the update page.
                if (normalized >= current) {
                    if (normalized > current) {
                        Text("SameMessage").Text = "已安装更新版本的 MicNotes";
                        Button("Reinstall").Visibility = Visibility.Collapsed;
                    }
                    Show("SameScreen");
                    return;
                }
            }
            Show("UpdateScreen");
        }

        /// <summary>
        /// Clears leftover opacity and position animations and restores hit testing, since
        /// AnimateProgressIntro fades and disables screens; without this a faded screen would stay
        /// invisible.
        /// </summary>
        private void Show(string screen) {
            currentScreen = screen;
            foreach (string name in Screens) {
                Canvas item = Find<Canvas>(name);
                item.BeginAnimation(UIElement.OpacityProperty, null);
                item.IsHitTestVisible = true;
                item.Visibility = name == screen ? Visibility.Visible : Visibility.Collapsed;
            }
            Canvas choices = Find<Canvas>("ChoiceControls");
            choices.BeginAnimation(UIElement.OpacityProperty, null);
            choices.IsHitTestVisible = true;
            // The choice controls are shared by both option screens and only repositioned and
            // relabelled: y 155 for uninstall and 243 for install.
            bool options = screen == "Options" || screen == "UninstallOptions";
            choices.Visibility = options ? Visibility.Visible : Visibility.Collapsed;
            if (options) {
                uninstallChoice = screen == "UninstallOptions";
                Canvas.SetTop(choices, uninstallChoice ? 155 : 243);
                Button shortcutButton = Button("ShortcutButton");
                shortcutButton.Width = uninstallChoice ? 67 : 54;
                // Keeps the right edge at 607: widths 67 and 54 put the left edge at 540 and 553.
                Canvas.SetLeft(shortcutButton, 607 - shortcutButton.Width);
                AutomationProperties.SetName(shortcutButton, uninstallChoice ? "保留应用数据" : "添加桌面快捷方式");
                Text("YesLabel").Text = uninstallChoice ? "保留" : "是";
                Text("NoLabel").Text = uninstallChoice ? "删除" : "否";
                SetChoice(uninstallChoice ? keepData : shortcut);
            }
            // Screens not listed, including the progress and complete pages, put the logo at 140,
            // the end point of the intro animation.
            double logoTop = screen == "Options" ? 52 : screen == "SameScreen" ? 93 : screen == "UpdateScreen" ? 127 :
                             screen == "UninstallOptions" ? 52 : 140;
            Image logo = Find<Image>("Logo");
            logo.BeginAnimation(UIElement.OpacityProperty, null);
            logo.BeginAnimation(Canvas.TopProperty, null);
            Canvas.SetTop(logo, logoTop);
            logo.Width = options ? 116 : 146;
            logo.Height = logo.Width / 2;
            // Centres the logo in the 640-pixel window: width 116 gives left 262, and 146 gives
            // left 247.
            Canvas.SetLeft(logo, (640 - logo.Width) / 2);
        }

        /// <summary>
        /// Shows the progress page at once with no intro; only the preview uses it.
        /// </summary>
        private void BeginProgress(bool removing) {
            Show("ProgressScreen");
            ResetProgress(removing);
        }

        /// <summary>
        /// Restores the normal bar color, percent label and hidden failure block after a failure
        /// page, and starts at 100 for uninstall or 0 for install.
        /// </summary>
        private void ResetProgress(bool removing) {
            progressDisplayHeld = false;
            SetOperation(removing);
            Find<Border>("ProgressFill").Background = (Brush)window.Resources["PrimaryBrush"];
            Text("Percent").Visibility = Visibility.Visible;
            Find<UIElement>("Failure").Visibility = Visibility.Collapsed;
            SetProgress(removing ? 100 : 0, false);
        }

        /// <summary>
        /// Gets the progress page ready and plays the intro; it returns false when a newer preview
        /// run took over. isCurrent is null for real operations, so there it returns true after the
        /// animation.
        /// </summary>
        private async Task<bool> TransitionToProgress(bool removing, Func<bool> isCurrent = null, bool showPreviewStart = false) {
            ResetProgress(removing);
            // Install holds the display so progress reported during the intro is drawn afterwards
            // in one sweep; uninstall already shows its full bar and needs no hold.
            progressDisplayHeld = !removing;
            // Follows the system's client-area animation setting and switches pages instantly when
            // it is off.
            if (!SystemParameters.ClientAreaAnimation) {
                Show("ProgressScreen");
            } else {
                if (!await AnimateProgressIntro(isCurrent)) return false;
            }
            if (removing) return isCurrent == null || isCurrent();
            // The short pause lets the revealed page settle before the bar starts moving.
            await Task.Delay(110);
            if (isCurrent != null && !isCurrent()) return false;
            if (showPreviewStart) {
                RenderProgress(10, TimeSpan.FromMilliseconds(150));
                await Task.Delay(180);
                if (isCurrent != null && !isCurrent()) return false;
            }
            // Released before drawing; progress may already be past 0 from the work that started
            // alongside the intro.
            progressDisplayHeld = false;
            RenderProgress(progress, ProgressAnimationDuration);
            return isCurrent == null || isCurrent();
        }

        /// <summary>
        /// First fades the current screen, its choices and the logo over 330 ms. Then it shows the
        /// progress page, fades the logo back in over 310 ms while it rests at 154, and eases it to
        /// 140 as the page fades in over the next 340 ms.
        /// </summary>
        private async Task<bool> AnimateProgressIntro(Func<bool> isCurrent) {
            Image logo = Find<Image>("Logo");
            Canvas current = Find<Canvas>(currentScreen);
            Canvas choices = Find<Canvas>("ChoiceControls");
            Find<Popup>("ShortcutMenu").IsOpen = false;

            // Disabling hit testing keeps the fading controls from taking clicks during the 330 ms
            // fade.
            current.IsHitTestVisible = choices.IsHitTestVisible = false;
            DoubleAnimation changeFade = new DoubleAnimation(1, 0, ScreenFade);
            current.BeginAnimation(UIElement.OpacityProperty, changeFade);
            choices.BeginAnimation(UIElement.OpacityProperty, changeFade);
            logo.BeginAnimation(UIElement.OpacityProperty, changeFade);
            await Task.Delay(ScreenFade);
            if (isCurrent != null && !isCurrent()) return false;

            // Show clears the fade-out animations, so the logo animations below start from fresh
            // values.
            Show("ProgressScreen");
            TimeSpan duration = LogoFade + ProgressReveal;
            logo.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, LogoFade));

            // Discrete frames hold the logo at 154 until LogoFade, then it eases to 140 by 650 ms.
            DoubleAnimationUsingKeyFrames logoTop = new DoubleAnimationUsingKeyFrames();
            logoTop.KeyFrames.Add(new DiscreteDoubleKeyFrame(154, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            logoTop.KeyFrames.Add(new DiscreteDoubleKeyFrame(154, KeyTime.FromTimeSpan(LogoFade)));
            logoTop.KeyFrames.Add(new EasingDoubleKeyFrame(140, KeyTime.FromTimeSpan(duration), new CubicEase { EasingMode = EasingMode.EaseInOut }));
            logo.BeginAnimation(Canvas.TopProperty, logoTop);

            // Keeps the page transparent while the logo fades in, then reveals it linearly in sync
            // with the logo's move.
            DoubleAnimationUsingKeyFrames progressReveal = new DoubleAnimationUsingKeyFrames();
            progressReveal.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            progressReveal.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(LogoFade)));
            progressReveal.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(duration)));
            Find<Canvas>("ProgressScreen").BeginAnimation(UIElement.OpacityProperty, progressReveal);
            await Task.Delay(duration);
            return isCurrent == null || isCurrent();
        }

        private void SetOperation(bool removing) {
            Text("FailureLabel").Text = removing ? "卸载失败" : "安装失败";
            Button("OpenLog").Content = removing ? "打开卸载日志" : "打开安装日志";
        }

        /// <summary>
        /// The label always ends in exactly one backslash, because TrimEnd removes all trailing
        /// ones first. Any earlier directory error is cleared.
        /// </summary>
        private void SetDirectory(string path) {
            directory = path;
            Text("Directory").Text = path.TrimEnd('\\') + @"\";
            Text("Directory").ToolTip = Text("Directory").Text;
            Text("DirectoryError").Text = "";
            // Reset shows only on a fresh install when the path differs from the default, ignoring
            // case and trailing backslashes.
            bool showReset = installedDirectory == null &&
                !string.Equals(path.TrimEnd('\\'), defaultDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            Button("ResetDirectory").Visibility = showReset ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ChooseDirectory() {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog()) {
                dialog.Description = "选择 MicNotes 的安装目录";
                // The default folder usually does not exist yet, so the dialog opens at its parent
                // instead.
                dialog.SelectedPath = Directory.Exists(directory) ? directory : Path.GetDirectoryName(directory);
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                string path = dialog.SelectedPath.TrimEnd('\\');
                // Appends the app's folder name unless the chosen folder already has it in any
                // case, so picking D:\Apps installs into a subfolder and never into D:\Apps
                // itself.
                SetDirectory(string.Equals(Path.GetFileName(path), "MicNotes", StringComparison.OrdinalIgnoreCase)
                    ? path : Path.Combine(dialog.SelectedPath, "MicNotes"));
            }
        }

        /// <summary>
        /// One yes/no control serves both screens; uninstallChoice decides whether it sets keepData
        /// or shortcut. Choosing to delete data turns Remove to the failure color.
        /// </summary>
        private void SetChoice(bool value) {
            if (uninstallChoice) {
                keepData = value;
                Button("Remove").Background = (Brush)window.Resources[value ? "PrimaryBrush" : "FailureBrush"];
            } else {
                shortcut = value;
            }
            Text("ShortcutValue").Text = Text(value ? "YesLabel" : "NoLabel").Text;
            Find<UIElement>("YesMark").Visibility = value ? Visibility.Visible : Visibility.Hidden;
            Find<UIElement>("NoMark").Visibility = value ? Visibility.Hidden : Visibility.Visible;
            Brush selected = (Brush)new BrushConverter().ConvertFromInvariantString("#F0EEE6");
            Button("ShortcutYes").Background = value ? selected : Brushes.Transparent;
            Button("ShortcutNo").Background = value ? Brushes.Transparent : selected;
            Popup popup = Find<Popup>("ShortcutMenu");
            // Picking from the open menu closes it and returns focus to its trigger; the call from
            // Show finds it closed and changes nothing.
            if (popup.IsOpen) {
                popup.IsOpen = false;
                Button("ShortcutButton").Focus();
            }
        }

        /// <summary>
        /// Escape closes the menu; Up and Down switch focus between the two entries, since there
        /// are only two. Other keys are left unhandled and keep their default behavior.
        /// </summary>
        private void ShortcutKey(object sender, WpfKeyEventArgs e) {
            if (e.Key == Key.Escape) {
                Find<Popup>("ShortcutMenu").IsOpen = false;
                Button("ShortcutButton").Focus();
            } else if (e.Key == Key.Up || e.Key == Key.Down) {
                Button(sender == Button("ShortcutYes") ? "ShortcutNo" : "ShortcutYes").Focus();
            } else {
                return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Returns a message or null. An existing install skips every check, because its folder is
        /// expected to contain files.
        /// </summary>
        private string DirectoryError() {
            if (installedDirectory != null) return null;
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MicNotes");
            // Rejects the per-user data folder and anything inside it, which uninstall deletes
            // when data is not kept. The "\\" suffix keeps a sibling such as a name with extra
            // characters from matching.
            if (string.Equals(data, directory, StringComparison.OrdinalIgnoreCase) ||
                directory.StartsWith(data + "\\", StringComparison.OrdinalIgnoreCase))
                return "请选择应用数据目录之外的位置。";
            // A leading double backslash marks a UNC network path.
            if (directory.StartsWith(@"\\", StringComparison.Ordinal))
                return "请选择本机磁盘上的安装目录。";
            try {
                // A file at that path, or an existing folder with any entry, is refused; a missing
                // folder passes.
                if (File.Exists(directory) || (Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any()))
                    return "请选择空的安装目录，以免覆盖已有文件。";
            } catch (IOException) {
                return "无法访问该安装目录，请选择其他位置。";
            } catch (UnauthorizedAccessException) {
                return "无法访问该安装目录，请选择其他位置。";
            }
            return null;
        }

        /// <summary>
        /// Validates the folder, then runs the engine while the intro plays. Success needs exit
        /// code 0, a stage 90 line in the log (progress of at least 90) and the executable present
        /// in the target folder.
        /// </summary>
        private async Task Install(bool update) {
            if (working) return;
            string error = DirectoryError();
            if (error != null) {
                Text("DirectoryError").Text = error;
                return;
            }
            working = true;
            // A unique folder per run, so CreateNew below cannot collide; it is left in place
            // afterwards so the log can still be opened.
            string work = Path.Combine(Path.GetTempPath(), "MicNotes", Guid.NewGuid().ToString("N"));
            string payload = Path.Combine(work, "MicNotes-engine.exe");
            logPath = Path.Combine(work, "install.log");
            // Started without awaiting; FinishOperation awaits it, so the result page never
            // interrupts the animation.
            Task intro = TransitionToProgress(false);
            bool succeeded = false;
            try {
                Action prepare = delegate {
                    Directory.CreateDirectory(work);
                    Log("Preparing installation in " + directory);
                    // The engine is copied out of the embedded resources on a worker thread to
                    // keep the window responsive.
                    using (Stream source = Assembly.GetManifestResourceStream("engine.exe"))
                    using (FileStream target = File.Open(payload, FileMode.CreateNew, FileAccess.Write))
                        source.CopyTo(target);
                };
                await Task.Run(prepare);
                // This 5 is stored while the display is held and drawn when the intro ends.
                SetProgress(5);
                ProcessStartInfo startInfo = new ProcessStartInfo(payload);
                // The path follows /D= without quotes; NSIS reads /D= as the last parameter,
                // including any spaces.
                startInfo.Arguments = "/S /currentuser /D=" + directory;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WorkingDirectory = work;
                // UseShellExecute must be false for these variables to reach the child. The
                // variable dictionary starts as a copy of this process's environment, so Remove
                // drops any inherited shortcut value on updates.
                startInfo.EnvironmentVariables["MICNOTES_SETUP_LOG"] = logPath;
                if (update) startInfo.EnvironmentVariables.Remove("MICNOTES_SETUP_SHORTCUT");
                else startInfo.EnvironmentVariables["MICNOTES_SETUP_SHORTCUT"] = shortcut ? "1" : "0";
                using (Process process = Process.Start(startInfo)) {
                    // Polls the log every 120 ms until the engine exits, then reads once more to
                    // catch lines written at the end.
                    while (!process.HasExited) {
                        ReadProgress();
                        await Task.Delay(120);
                    }
                    ReadProgress();
                    // For example, exit code 0 with progress still at 15 fails here because no
                    // stage 90 line was seen.
                    if (process.ExitCode != 0 || progress < 90 || !File.Exists(Path.Combine(directory, AppExe)))
                        throw new InvalidOperationException("NSIS exit code: " + process.ExitCode);
                }
                succeeded = true;
            } catch (Exception x) {
                Log(x.ToString());
            } finally {
                // Only the engine copy is deleted; the log stays for OpenLog.
                try { File.Delete(payload); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // Awaited outside the try, so a thrown error still ends at the failure page.
            await FinishOperation(intro, succeeded, false);
        }

        /// <summary>
        /// Runs a copy of the installed uninstaller from a temp folder. Success needs exit code 0,
        /// progress at or below 65, and both the original uninstaller and the app executable gone;
        /// after that it optionally deletes app data.
        /// </summary>
        private async Task Uninstall(string installDirectory) {
            if (working) return;
            string work = Path.Combine(Path.GetTempPath(), "MicNotes", Guid.NewGuid().ToString("N"));
            string payload = Path.Combine(work, "uninstall-engine.exe");
            logPath = Path.Combine(work, "uninstall.log");
            // Captured before the work starts, so the rest of the run uses the value chosen at
            // this point.
            bool deleteData = !keepData;
            working = true;
            Task intro = TransitionToProgress(true);
            bool succeeded = false;
            try {
                string sourceUninstaller = Path.Combine(installDirectory, UninstallExe);
                Action prepare = delegate {
                    Directory.CreateDirectory(work);
                    Log("Uninstall directory: " + installDirectory);
                    Log("Keep application data: " + !deleteData);
                    // Running a copy lets the uninstaller delete its own file, which the success
                    // check requires.
                    File.Copy(sourceUninstaller, payload);
                };
                await Task.Run(prepare);
                // Progress counts down: 100 at start, 90 after the copy, 65 on the stage line, 28
                // during data removal and 0 at the end.
                SetProgress(90);
                ProcessStartInfo startInfo = new ProcessStartInfo(payload);
                // In NSIS, _?= makes the uninstaller run in place against that folder instead of
                // relaunching itself from temp; it has to be the last argument.
                startInfo.Arguments = "/S _?=" + installDirectory;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WorkingDirectory = work;
                startInfo.EnvironmentVariables["MICNOTES_UNINSTALL_LOG"] = logPath;
                using (Process process = Process.Start(startInfo)) {
                    while (!process.HasExited) {
                        ReadProgress(true);
                        await Task.Delay(120);
                    }
                    ReadProgress(true);
                    // Example: an uninstaller that exits 0 without writing a stage 65 line leaves
                    // progress at 90, which is more than 65, so the run fails.
                    if (process.ExitCode != 0 || progress > 65 ||
                        File.Exists(sourceUninstaller) || File.Exists(Path.Combine(installDirectory, AppExe)))
                        throw new InvalidOperationException("Uninstaller exit code: " + process.ExitCode);
                }
                if (deleteData) {
                    SetProgress(28);
                    Log("Removing application data.");
                    string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MicNotes");
                    await Task.Run(delegate {
                        if (!Directory.Exists(data)) return;
                        // A folder that is a reparse point is reported as an error instead of
                        // deleted recursively.
                        if ((File.GetAttributes(data) & FileAttributes.ReparsePoint) != 0)
                            throw new IOException("Application data directory is a reparse point: " + data);
                        Directory.Delete(data, true);
                    });
                }
                succeeded = true;
            } catch (Exception x) {
                Log(x.ToString());
            } finally {
                try { File.Delete(payload); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            await FinishOperation(intro, succeeded, true);
        }

        /// <summary>
        /// Shared ending for both operations: waits for the intro, then shows the failure page or
        /// the final value and the complete page.
        /// </summary>
        private async Task FinishOperation(Task intro, bool succeeded, bool removing) {
            try {
                // Awaiting here also keeps the completion hold from overlapping the intro
                // animation.
                await intro;
                if (!succeeded) {
                    ShowFailure();
                    return;
                }
                // Install ends at 100 and uninstall at 0, even if the last stage line left another
                // value.
                SetProgress(removing ? 0 : 100);
                Log(removing ? "Uninstall completed." : "Installation completed.");
                await Task.Delay(CompletedProgressHold);
                Show(removing ? "UninstallComplete" : "CompleteScreen");
            } finally {
                // Cleared in finally so the window can be closed again even if the UI steps throw.
                working = false;
            }
        }

        /// <summary>
        /// Freezes the bar where it is. Width read during an animation is the animated value, so
        /// clearing the animation and writing it back keeps the bar from jumping to its target.
        /// </summary>
        private void ShowFailure() {
            Border fill = Find<Border>("ProgressFill");
            double width = fill.Width;
            fill.BeginAnimation(FrameworkElement.WidthProperty, null);
            fill.Width = width;
            fill.Background = (Brush)window.Resources["FailureBrush"];
            Text("Percent").Visibility = Visibility.Collapsed;
            Find<UIElement>("Failure").Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A convenience over PublishProgress: the standard 280 ms animation, or an instant jump
        /// when animate is false.
        /// </summary>
        private void SetProgress(int value, bool animate = true) {
            PublishProgress(value, animate ? ProgressAnimationDuration : TimeSpan.Zero);
        }

        /// <summary>
        /// Always stores the value, so the result checks see it even while drawing is held.
        /// </summary>
        private void PublishProgress(int value, TimeSpan duration) {
            progress = value;
            if (!progressDisplayHeld) RenderProgress(value, duration);
        }

        /// <summary>
        /// Maps percent to a 240-pixel track, for example 35% to 84 pixels. The local value is set
        /// to the target first, so when the animation stops (FillBehavior.Stop) the bar stays at
        /// the target.
        /// </summary>
        private void RenderProgress(int value, TimeSpan duration) {
            Text("Percent").Text = value + "%";
            Border fill = Find<Border>("ProgressFill");
            // The width read here may be mid-animation, so a new animation starts from where the
            // bar is instead of snapping back.
            double current = fill.Width;
            double target = 240.0 * value / 100.0;
            fill.BeginAnimation(FrameworkElement.WidthProperty, null);
            fill.Width = target;
            // No animation when the duration is zero, the system disables client-area animation,
            // or the width does not change.
            if (duration > TimeSpan.Zero && SystemParameters.ClientAreaAnimation && current != target)
                fill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(current, target, duration) {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    FillBehavior = FillBehavior.Stop
                });
        }

        /// <summary>
        /// Re-reads the whole log on every poll and applies stage lines one way only: install moves
        /// up to 15 or 90, and uninstall moves down to 65. Seeing a line again changes nothing.
        /// </summary>
        private void ReadProgress(bool removing = false) {
            try {
                // FileShare.ReadWrite allows reading while the child process has the log open for
                // writing. UTF-16 matches what Log writes, and a missing or locked log is an
                // IOException that is ignored until the next poll.
                using (FileStream file = File.Open(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(file, Encoding.Unicode)) {
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        if (removing) {
                            if (line.StartsWith("stage 65  ", StringComparison.Ordinal) && progress > 65) SetProgress(65);
                        } else {
                            // Both checks run on every line, but once 90 is set the 15 check
                            // cannot lower it.
                            if (line.StartsWith("stage 90  ", StringComparison.Ordinal) && progress < 90) SetProgress(90);
                            if (line.StartsWith("stage 15  ", StringComparison.Ordinal) && progress < 15) SetProgress(15);
                        }
                    }
                }
            } catch (IOException) { }
        }

        /// <summary>
        /// Appends UTF-16 text to match ReadProgress. Write failures are swallowed so logging never
        /// aborts an install or uninstall.
        /// </summary>
        private void Log(string text) {
            try { File.AppendAllText(logPath, text + Environment.NewLine, Encoding.Unicode); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private void OpenLog() {
            // Shell execution opens the log in the program associated with .log files; any failure
            // becomes a message box.
            try { Process.Start(new ProcessStartInfo(logPath) { UseShellExecute = true }); }
            catch (Exception) { WpfMessageBox.Show(window, "无法打开日志。", "MicNotes"); }
        }

        private void Launch() {
            try {
                // Starts the installed app from its own folder and closes setup only if the start
                // succeeded.
                Process.Start(new ProcessStartInfo(Path.Combine(directory, AppExe)) { WorkingDirectory = directory });
                window.Close();
            } catch (Exception x) {
                Log(x.ToString());
                WpfMessageBox.Show(window, "无法启动 MicNotes，请检查安装目录后重试。", "MicNotes");
            }
        }
    }
}
