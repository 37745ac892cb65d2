/*
 * Builds and runs a borderless WPF launcher window for a game client. It draws an animated
 * background with drifting snow and neon-styled buttons, and swaps pages (home, download, news,
 * realm list) into one content area. Settings live in a Base64-encoded config file under the
 * user's application data folder; the constructor loads them before any control is built, and
 * every change to the client folder, realm choice or folders is written back at once through
 * SaveConfig. Playing writes the chosen realm into the client's realmlist.wtf and starts the
 * executable. The download page fetches a ZIP with WebClient into a timestamped partial file,
 * renames it when complete and extracts it on a pool thread, while a TCP probe, also on a pool
 * thread, reports whether the selected realm answers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using MediaColor = System.Windows.Media.Color;
using Path = System.IO.Path;

namespace CyviVex
{
    /// <summary>
    /// The whole visual tree is built in code, with no XAML. Page controls that later code updates
    /// (status, folder and download texts, the boxes, the progress bar, the download button) are
    /// kept in fields. Each rebuild of their page replaces them, so handlers always write to the
    /// most recent instances.
    /// </summary>
    internal sealed class LauncherWindow : Window
    {
        /// <summary>
        /// Realm host that is always in the realm list, because LoadConfig adds it first and
        /// nothing removes it. It is also the fallback whenever the saved selection matches no
        /// listed realm.
        /// </summary>
        private const string DefaultRealm = "calvenia.example";
        private const string AccountUrl = "https://calvenia.example";
        /// <summary>
        /// Default download source. A non-empty DOWNLOAD entry in the config replaces it through
        /// downloadUrl.
        /// </summary>
        private const string ClientDownloadUrl = "https://downloads.example/WoW-Templar-335a-Limpio.zip";

        /// <summary>
        /// Settings file, rewritten in full by SaveConfig. Each line is a key, a pipe and Base64
        /// text, and REALM lines carry a second Base64 field for the host.
        /// </summary>
        private readonly string configPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CalveNia",
            "launcher.cfg");

        /// <summary>
        /// Realms shown on the REALMLISTS page. Hosts stay unique ignoring case, both when the
        /// config is loaded and when the add form is used.
        /// </summary>
        private readonly List<Realm> realms = new List<Realm>();
        /// <summary>
        /// currentHost, statusText and folderText belong to the home page and are recreated by each
        /// ShowHome call. CheckRealmStatus writes to whichever statusText is current when its
        /// result arrives.
        /// </summary>
        private TextBlock currentHost;
        private TextBlock statusText;
        private TextBlock folderText;
        private TextBlock footerText;
        /// <summary>
        /// Download page controls created by ShowDownload. They stay null until that page is first
        /// shown, which is why StartOrCancelDownload and StartExtraction fall back to the string
        /// fields when the boxes are null.
        /// </summary>
        private TextBlock downloadStatus;
        private TextBlock downloadProgressText;
        private ProgressBar downloadProgress;
        private TextBox downloadFolderBox;
        private TextBox extractFolderBox;
        private Button downloadButton;
        /// <summary>
        /// Non-null from the moment a download is set up until its completion handler disposes it.
        /// While it is busy, the download button acts as a cancel button.
        /// </summary>
        private WebClient downloader;
        /// <summary>
        /// UTC start of the running download, used to derive its average speed.
        /// </summary>
        private DateTime downloadStarted;
        /// <summary>
        /// Set while ExtractArchive runs on the pool. Download-button clicks are ignored until the
        /// continuation clears it on the UI thread.
        /// </summary>
        private bool extracting;
        private StackPanel page;
        private Border contentHost;
        private Grid root;
        private Image background;
        private Canvas snow;
        private DispatcherTimer snowTimer;
        private System.Media.SoundPlayer ambientPlayer;
        private Button maximizeButton;
        /// <summary>
        /// soundOn mirrors whether ambientPlayer is looping. statusChecking allows one realm probe
        /// at a time and is only set and cleared on the UI thread.
        /// </summary>
        private bool soundOn;
        private bool statusChecking;
        private string selectedHost = DefaultRealm;
        /// <summary>
        /// Folder holding the client executable. Empty means none has been chosen yet, which makes
        /// PlayGame stop with a message.
        /// </summary>
        private string clientFolder = "";
        /// <summary>
        /// Both default folders derive from the user profile. The extract folder starts as a
        /// sub-folder of the download folder, and the download-folder picker keeps that pairing as
        /// long as the user has not moved the extract folder.
        /// </summary>
        private string downloadFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads";
        private string extractFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads\\WoW-Templar-335a";
        private string downloadUrl = ClientDownloadUrl;
        private readonly List<Ellipse> flakes = new List<Ellipse>();
        private readonly Brush ice = new SolidColorBrush(MediaColor.FromRgb(0x75, 0xE8, 0xFF));
        private readonly Brush gold = new SolidColorBrush(MediaColor.FromRgb(0xEF, 0xBD, 0x53));
        private readonly Brush panelFill = new SolidColorBrush(MediaColor.FromArgb(0xEE, 0x04, 0x12, 0x22));

        /// <summary>
        /// Order matters here. LoadConfig must fill the fields before BuildUi reads them into
        /// controls, and CheckRealmStatus needs statusText, which BuildUi creates through ShowHome.
        /// ShowHome already starts a probe, so the call at the end normally returns at once because
        /// statusChecking is still set.
        /// </summary>
        public LauncherWindow()
        {
            Title = "WoW Templar Launcher";
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-icon.ico");
            if (File.Exists(iconPath))
            {
                // OnLoad caching decodes the whole icon before the using block closes the stream.
                using (FileStream iconFile = File.OpenRead(iconPath))
                    Icon = BitmapFrame.Create(iconFile, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            Width = 1320;
            Height = 720;
            MinWidth = 1040;
            MinHeight = 650;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // With no system chrome, the header supplies its own drag, minimize, maximize and
            // close controls.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            Background = new SolidColorBrush(MediaColor.FromRgb(0x02, 0x09, 0x16));
            LoadConfig();
            // With no saved client folder, a Wow.exe beside the launcher makes the launcher's own
            // directory the client folder. It is saved so later starts already have a folder and
            // skip this check.
            if (String.IsNullOrEmpty(clientFolder) && File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Wow.exe")))
            {
                clientFolder = AppDomain.CurrentDomain.BaseDirectory;
                SaveConfig();
            }
            BuildUi();
            CheckRealmStatus();
        }

        /// <summary>
        /// Children of the root grid draw in the order they are added, so background, shade and
        /// snow sit behind the header and body. All three span both rows and ignore hit tests, so
        /// clicks reach the controls above them.
        /// </summary>
        private void BuildUi()
        {
            root = new Grid();
            // Row 0 is an 82-pixel header; row 1 takes the remaining height.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(82) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            background = new Image
            {
                Stretch = Stretch.UniformToFill,
                Opacity = 1,
                IsHitTestVisible = false
            };
            string backgroundPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-fondo.png");
            if (File.Exists(backgroundPath))
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(backgroundPath);
                // With OnLoad caching the file is read in full at EndInit, so the image does not
                // keep it open.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                background.Source = image;
            }
            background.RenderTransformOrigin = new Point(.5, .5);
            ScaleTransform backgroundScale = new ScaleTransform(1, 1);
            background.RenderTransform = backgroundScale;
            // Scales the background from 1 to 1.045 over 24 seconds and back again, so one full
            // breath lasts 48 seconds. The center origin set above makes it grow evenly on all
            // sides, and UniformToFill fills the area at any window size.
            DoubleAnimation breathe = new DoubleAnimation(1, 1.045, TimeSpan.FromSeconds(24))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            backgroundScale.BeginAnimation(ScaleTransform.ScaleXProperty, breathe);
            backgroundScale.BeginAnimation(ScaleTransform.ScaleYProperty, breathe);
            Grid.SetRowSpan(background, 2);
            root.Children.Add(background);

            // Its alpha byte is zero, so this layer paints nothing while that stays so. Raising
            // the alpha darkens everything behind the header and body.
            Border shade = new Border
            {
                Background = new SolidColorBrush(MediaColor.FromArgb(0x00, 0x02, 0x0A, 0x17)),
                IsHitTestVisible = false
            };
            Grid.SetRowSpan(shade, 2);
            root.Children.Add(shade);

            // The canvas opacity multiplies each flake's own opacity, so the brightest possible
            // flake (.80) shows at about .21.
            snow = new Canvas { IsHitTestVisible = false, Opacity = .26 };
            Grid.SetRowSpan(snow, 2);
            root.Children.Add(snow);
            BuildSnow();

            UIElement header = BuildHeader();
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            UIElement body = BuildBody();
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            // Frames the whole root with a thin border. ClipToBounds keeps the scaled background
            // from drawing outside the window's content area.
            Border outer = new Border
            {
                BorderBrush = new SolidColorBrush(MediaColor.FromArgb(0xB4, 0x46, 0x91, 0xAE)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                ClipToBounds = true,
                Child = root
            };
            Content = outer;
        }

        /// <summary>
        /// Two-column header: the brand on the left in the star column, and the sound and window
        /// buttons in the auto-sized right column. Both the brand panel and the grid start a window
        /// drag on a left press.
        /// </summary>
        private UIElement BuildHeader()
        {
            Grid grid = new Grid { Background = new SolidColorBrush(MediaColor.FromArgb(0x76, 0x02, 0x0B, 0x18)) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel brand = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(25, 0, 0, 0)
            };
            string logoFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-logo.png");
            Image logoImage = new Image
            {
                Width = 108,
                Height = 68,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (File.Exists(logoFile))
            {
                BitmapImage logo = new BitmapImage();
                logo.BeginInit();
                logo.UriSource = new Uri(logoFile);
                logo.CacheOption = BitmapCacheOption.OnLoad;
                logo.EndInit();
                logoImage.Source = logo;
            }

            StackPanel titles = new StackPanel
            {
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            LinearGradientBrush titleBrush = new LinearGradientBrush();
            titleBrush.StartPoint = new Point(0, 0);
            titleBrush.EndPoint = new Point(1, 0);
            titleBrush.GradientStops.Add(new GradientStop(MediaColor.FromRgb(255, 91, 202), 0));
            titleBrush.GradientStops.Add(new GradientStop(MediaColor.FromRgb(121, 190, 255), .52));
            titleBrush.GradientStops.Add(new GradientStop(MediaColor.FromRgb(73, 245, 255), 1));
            TextBlock wow = new TextBlock
            {
                Text = "W O W   T E M P L A R",
                Foreground = titleBrush,
                FontSize = 16,
                FontWeight = FontWeights.ExtraBold,
                Effect = new DropShadowEffect
                {
                    Color = MediaColor.FromRgb(83, 222, 255),
                    BlurRadius = 14,
                    ShadowDepth = 0,
                    Opacity = .90
                }
            };
            TextBlock edition = new TextBlock
            {
                Text = "WRATH OF THE LICH KING",
                Foreground = ice,
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(1, 3, 0, 0)
            };
            titles.Children.Add(wow);
            titles.Children.Add(edition);

            brand.Children.Add(logoImage);
            brand.Children.Add(titles);
            grid.Children.Add(brand);
            // DragMove throws when the left button is no longer down, and the empty catch absorbs
            // that. MouseLeftButtonDown bubbles, so a press on the brand also reaches the grid
            // handler below.
            brand.MouseLeftButtonDown += delegate { try { DragMove(); } catch { } };

            StackPanel windowButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            // Starts with the off label, matching soundOn's initial false; ToggleSound switches
            // the label and border from then on.
            Button sound = MakeButton("♫  SONIDO: APAGADO", false);
            sound.Padding = new Thickness(13, 7, 13, 7);
            sound.Margin = new Thickness(0, 0, 18, 0);
            sound.Click += delegate { ToggleSound(sound); };
            windowButtons.Children.Add(sound);
            Button minimize = WindowButton("—");
            minimize.Click += delegate { WindowState = WindowState.Minimized; };
            windowButtons.Children.Add(minimize);
            maximizeButton = WindowButton("□");
            maximizeButton.ToolTip = "Maximizar";
            maximizeButton.Click += delegate { ToggleMaximize(); };
            windowButtons.Children.Add(maximizeButton);
            Button close = WindowButton("×");
            close.Click += delegate { Close(); };
            windowButtons.Children.Add(close);
            Grid.SetColumn(windowButtons, 1);
            grid.Children.Add(windowButtons);
            // A double click toggles maximize instead of dragging; single presses drag the window.
            grid.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                if (e.ClickCount == 2) ToggleMaximize();
                else if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } }
            };
            return grid;
        }

        /// <summary>
        /// Flips between Maximized and Normal, then shows the restore glyph and tooltip while
        /// maximized. The null check covers calls made before the header has created the button.
        /// </summary>
        private void ToggleMaximize()
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            if (maximizeButton != null)
            {
                maximizeButton.Content = WindowState == WindowState.Maximized ? "❐" : "□";
                maximizeButton.ToolTip = WindowState == WindowState.Maximized ? "Restaurar" : "Maximizar";
            }
        }

        /// <summary>
        /// A fixed 278-pixel navigation column next to a star content column. contentHost must
        /// exist before ShowHome runs, because SetPage writes into it.
        /// </summary>
        private UIElement BuildBody()
        {
            Grid body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(278) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel nav = new StackPanel
            {
                Background = new SolidColorBrush(MediaColor.FromArgb(0x70, 0x02, 0x0B, 0x19)),
                Margin = new Thickness(12, 30, 12, 0)
            };
            // Each nav entry passes a page method as its click action, so every click rebuilds
            // that page rather than showing a cached one.
            AddNav(nav, "✦", "INICIO", ShowHome);
            AddNav(nav, "⬇", "DESCARGAR JUEGO", ShowDownload);
            AddNav(nav, "▤", "NOTICIAS", ShowNews);
            AddNav(nav, "⌖", "REALMLISTS", ShowRealms);
            body.Children.Add(nav);

            contentHost = new Border
            {
                Background = new SolidColorBrush(MediaColor.FromArgb(0, 0x02, 0x0D, 0x19)),
                Padding = new Thickness(48, 32, 48, 26)
            };
            Grid.SetColumn(contentHost, 1);
            body.Children.Add(contentHost);
            ShowHome();
            return body;
        }

        /// <summary>
        /// Builds a nav button from MakeButton, then replaces its colors and template with an
        /// accent chosen by the label text. A label that matches none of the three names gets the
        /// default cyan.
        /// </summary>
        private void AddNav(Panel nav, string symbol, string label, Action action)
        {
            MediaColor accent = label == "NOTICIAS"
                ? MediaColor.FromRgb(255, 73, 190)
                : label == "DESCARGAR JUEGO" ? MediaColor.FromRgb(49, 235, 133)
                : label == "REALMLISTS" ? MediaColor.FromRgb(76, 164, 255)
                : MediaColor.FromRgb(65, 226, 255);
            // Joins the characters with thin spaces (U+2009), so INICIO becomes I N I C I O with
            // narrow gaps. The five regular spaces keep the symbol apart from the label.
            string spacedLabel = String.Join("\u2009", label.Select(ch => ch.ToString()).ToArray());
            Button b = MakeButton(symbol + "     " + spacedLabel, false);
            // Tag carries the accent brush. NeonButtonTemplate binds the inset border and the
            // circuit stroke to it, so Tag and template colors must be set together.
            b.Tag = new SolidColorBrush(accent);
            b.BorderBrush = new SolidColorBrush(accent);
            b.Background = ButtonFill(accent);
            b.Template = NeonButtonTemplate(accent);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            b.Padding = new Thickness(17, 13, 8, 13);
            b.Height = 58;
            b.Margin = new Thickness(0, 0, 0, 13);
            // The longest label, DESCARGAR JUEGO, gets 13 points instead of 15.
            b.FontSize = label == "DESCARGAR JUEGO" ? 13 : 15;
            b.FontWeight = FontWeights.Bold;
            b.Click += delegate { action(); };
            nav.Children.Add(b);
        }

        /// <summary>
        /// Primary buttons take a gold accent, larger bold text and wider padding; all others are
        /// cyan and semi-bold. The template and the hover and press scale motion are attached here,
        /// so callers that only restyle the button keep both.
        /// </summary>
        private Button MakeButton(string text, bool primary)
        {
            MediaColor accent = primary ? MediaColor.FromRgb(255, 195, 76) : MediaColor.FromRgb(65, 226, 255);
            Button b = new Button
            {
                Content = text,
                Tag = new SolidColorBrush(accent),
                Foreground = new SolidColorBrush(MediaColor.FromRgb(248, 250, 255)),
                Background = ButtonFill(accent),
                BorderBrush = new SolidColorBrush(accent),
                BorderThickness = new Thickness(1.5),
                FontWeight = primary ? FontWeights.Bold : FontWeights.SemiBold,
                FontSize = primary ? 19 : 15,
                Padding = primary ? new Thickness(28, 16, 28, 16) : new Thickness(20, 12, 20, 12),
                MinHeight = 54,
                Cursor = Cursors.Hand,
                SnapsToDevicePixels = true
            };
            b.Template = NeonButtonTemplate(accent);
            AddButtonMotion(b);
            return b;
        }

        /// <summary>
        /// Vertical gradient: the accent at alpha 0xF2 at the top, fading to a dark blue at 46% and
        /// to a nearly opaque navy at the bottom.
        /// </summary>
        private Brush ButtonFill(MediaColor accent)
        {
            MediaColor glow = MediaColor.FromArgb(0xF2, accent.R, accent.G, accent.B);
            return new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
                GradientStops =
                {
                    new GradientStop(glow, 0),
                    new GradientStop(MediaColor.FromArgb(0xDC, 22, 28, 55), .46),
                    new GradientStop(MediaColor.FromArgb(0xF5, 5, 12, 31), 1)
                }
            };
        }

        /// <summary>
        /// Layers four parts in one Grid. A rounded frame is painted with the button's Background
        /// and an accent glow, an inset border 5 pixels inside it is stroked with the Tag brush, a
        /// circuit-like path is also stroked with Tag, and the content sits on top. The frame and
        /// path are named so the hover trigger can reach them by TargetName.
        /// </summary>
        private ControlTemplate NeonButtonTemplate(MediaColor accent)
        {
            ControlTemplate template = new ControlTemplate(typeof(Button));
            FrameworkElementFactory outer = new FrameworkElementFactory(typeof(Grid));
            FrameworkElementFactory frame = new FrameworkElementFactory(typeof(Border));
            frame.Name = "NeonChrome";
            frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            frame.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            frame.SetValue(UIElement.EffectProperty, new DropShadowEffect { Color = accent, BlurRadius = 12, ShadowDepth = 0, Opacity = .6 });

            FrameworkElementFactory inset = new FrameworkElementFactory(typeof(Border));
            inset.Name = "NeonInset";
            inset.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            inset.SetValue(FrameworkElement.MarginProperty, new Thickness(5));
            inset.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            inset.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            inset.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("Tag") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });

            // Dibuja el marco como un circuito con el color del boton: trazos finos
            // a lo largo del borde y pequenos nodos redondos en algunos puntos.
            GeometryGroup circuit = new GeometryGroup();
            // The path coordinates span roughly 4 to 96 across and 4 to 27 down. Stretch.Fill
            // below maps that box onto the button's size, so the lines scale with the button
            // rather than staying at these pixel positions.
            circuit.Children.Add(System.Windows.Media.Geometry.Parse(
                "M 9,4 L 27,4 M 37,4 L 88,4 Q 96,4 96,12 L 96,18 Q 96,23 91,23 L 82,23 L 82,27 L 29,27 M 20,27 L 11,27 Q 4,27 4,20 L 4,12 L 11,5 M 10,8 L 28,8 M 38,8 L 87,8 Q 92,8 92,13 L 92,18 Q 92,20 89,20 L 79,20"));
            // Five small round nodes placed at gaps and corners of the path. They stretch together
            // with the path because both are in the same geometry group.
            circuit.Children.Add(new EllipseGeometry(new Point(32, 4), 1.30, 1.30));
            circuit.Children.Add(new EllipseGeometry(new Point(95, 24), 1.30, 1.30));
            circuit.Children.Add(new EllipseGeometry(new Point(24, 27), 1.30, 1.30));
            circuit.Children.Add(new EllipseGeometry(new Point(78, 27), 1.30, 1.30));
            circuit.Children.Add(new EllipseGeometry(new Point(11, 5), 1.30, 1.30));
            FrameworkElementFactory trace = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            trace.Name = "CircuitTrace";
            trace.SetValue(System.Windows.Shapes.Path.DataProperty, circuit);
            trace.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding("Tag") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            trace.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.25);
            trace.SetValue(System.Windows.Shapes.Shape.StrokeLineJoinProperty, PenLineJoin.Round);
            trace.SetValue(System.Windows.Shapes.Shape.StrokeStartLineCapProperty, PenLineCap.Round);
            trace.SetValue(System.Windows.Shapes.Shape.StrokeEndLineCapProperty, PenLineCap.Round);
            trace.SetValue(System.Windows.Shapes.Shape.StretchProperty, Stretch.Fill);
            // The path is drawn over the content but ignores hit tests, so clicks still reach the
            // button.
            trace.SetValue(UIElement.IsHitTestVisibleProperty, false);
            trace.SetValue(UIElement.EffectProperty, new DropShadowEffect { Color = accent, BlurRadius = 9, ShadowDepth = 0, Opacity = .90 });

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            // These fixed alignments are replaced by the bindings set just after, which follow the
            // button's content alignment. AddNav relies on that to left-align its labels.
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            content.SetBinding(FrameworkElement.HorizontalAlignmentProperty, new System.Windows.Data.Binding("HorizontalContentAlignment") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            content.SetBinding(FrameworkElement.VerticalAlignmentProperty, new System.Windows.Data.Binding("VerticalContentAlignment") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            // Padding becomes the content margin, because this template has no border with padding
            // around the presenter.
            content.SetBinding(FrameworkElement.MarginProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            content.SetValue(UIElement.EffectProperty, new DropShadowEffect { Color = accent, BlurRadius = 8, ShadowDepth = 0, Opacity = .95 });

            outer.AppendChild(frame);
            outer.AppendChild(inset);
            outer.AppendChild(trace);
            outer.AppendChild(content);
            template.VisualTree = outer;

            // Al pasar el raton se intensifica el brillo del marco y se engrosan los
            // trazos del circuito, sin cambiar de color.
            Trigger circuitHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            circuitHover.Setters.Add(new Setter(UIElement.EffectProperty,
                new DropShadowEffect { Color = accent, BlurRadius = 24, ShadowDepth = 0, Opacity = 1.0 }, "NeonChrome"));
            circuitHover.Setters.Add(new Setter(Shape.StrokeThicknessProperty, 1.8, "CircuitTrace"));
            template.Triggers.Add(circuitHover);
            // A setter without a target name applies to the button itself, so the whole control
            // dims to .84 while pressed.
            Trigger press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            press.Setters.Add(new Setter(UIElement.OpacityProperty, .84));
            template.Triggers.Add(press);
            return template;
        }

        /// <summary>
        /// Installs a center-origin ScaleTransform and drives it from mouse events: it grows to
        /// 1.035 on enter and shrinks to .975 on press. On release it returns to 1.035 if the
        /// pointer is still over the button, otherwise to 1.
        /// </summary>
        private void AddButtonMotion(Button button)
        {
            button.RenderTransformOrigin = new Point(.5, .5);
            button.RenderTransform = new ScaleTransform(1, 1);
            button.MouseEnter += delegate { AnimateButton(button, 1.035, 160); };
            button.MouseLeave += delegate { AnimateButton(button, 1, 180); };
            button.PreviewMouseDown += delegate { AnimateButton(button, .975, 75); };
            button.PreviewMouseUp += delegate { AnimateButton(button, button.IsMouseOver ? 1.035 : 1, 130); };
        }

        /// <summary>
        /// The animations are built with only a target value, so each one starts from the current
        /// animated scale. A quick enter followed by a leave moves smoothly from wherever the scale
        /// had reached. The method returns quietly if RenderTransform is not a ScaleTransform, for
        /// example when a caller replaced it.
        /// </summary>
        private void AnimateButton(Button button, double scale, int milliseconds)
        {
            ScaleTransform transform = button.RenderTransform as ScaleTransform;
            if (transform == null) return;
            DoubleAnimation x = new DoubleAnimation(scale, TimeSpan.FromMilliseconds(milliseconds)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            DoubleAnimation y = new DoubleAnimation(scale, TimeSpan.FromMilliseconds(milliseconds)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            transform.BeginAnimation(ScaleTransform.ScaleXProperty, x);
            transform.BeginAnimation(ScaleTransform.ScaleYProperty, y);
        }

        /// <summary>
        /// Template used only by WindowButton. A chrome border is bound to the button's background,
        /// border, padding and border thickness, a white-to-clear shine sits 2 pixels inside it,
        /// and the content is centered. While the mouse is over it, the trigger setters override
        /// the bound border brush and strengthen the glow.
        /// </summary>
        private ControlTemplate ButtonTemplate()
        {
            ControlTemplate template = new ControlTemplate(typeof(Button));
            FrameworkElementFactory outer = new FrameworkElementFactory(typeof(Grid));
            FrameworkElementFactory chrome = new FrameworkElementFactory(typeof(Border));
            chrome.Name = "ButtonChrome";
            chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(15));
            chrome.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            chrome.SetValue(UIElement.EffectProperty, new DropShadowEffect { Color = MediaColor.FromRgb(37, 182, 232), BlurRadius = 17, ShadowDepth = 0, Opacity = .58 });
            chrome.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            chrome.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            chrome.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            FrameworkElementFactory shine = new FrameworkElementFactory(typeof(Border));
            shine.SetValue(Border.CornerRadiusProperty, new CornerRadius(13));
            shine.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
            shine.SetValue(UIElement.IsHitTestVisibleProperty, false);
            // The brush angle is 90 degrees, so it runs from white at alpha 52 at the top to fully
            // transparent at the bottom.
            shine.SetValue(Border.BackgroundProperty, new LinearGradientBrush(MediaColor.FromArgb(52, 255, 255, 255), MediaColor.FromArgb(0, 255, 255, 255), 90));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            outer.AppendChild(chrome);
            outer.AppendChild(shine);
            outer.AppendChild(content);
            template.VisualTree = outer;

            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(MediaColor.FromRgb(255, 231, 153)), "ButtonChrome"));
            hover.Setters.Add(new Setter(UIElement.EffectProperty, new DropShadowEffect { Color = MediaColor.FromRgb(93, 225, 255), BlurRadius = 28, ShadowDepth = 0, Opacity = 1 }, "ButtonChrome"));
            template.Triggers.Add(hover);
            Trigger press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            press.Setters.Add(new Setter(UIElement.OpacityProperty, .88));
            template.Triggers.Add(press);
            return template;
        }

        /// <summary>
        /// Small fixed-size header button for the minimize, maximize and close glyphs. It shares
        /// the scale motion with the other buttons but not the neon template.
        /// </summary>
        private Button WindowButton(string text)
        {
            Button b = new Button
            {
                Content = text,
                Width = 38,
                Height = 36,
                Margin = new Thickness(4),
                Foreground = Brushes.White,
                Background = new SolidColorBrush(MediaColor.FromArgb(70, 70, 170, 195)),
                BorderBrush = new SolidColorBrush(MediaColor.FromArgb(130, 125, 210, 225)),
                BorderThickness = new Thickness(1),
                FontSize = 19
            };
            b.Template = ButtonTemplate();
            AddButtonMotion(b);
            return b;
        }

        /// <summary>
        /// Rebuilds the home page with new statusText, currentHost and folderText instances, then
        /// starts a probe so the fresh status text does not stay on its initial checking message.
        /// If a probe is already running, that call returns early and the running probe writes its
        /// result into the new statusText.
        /// </summary>
        private void ShowHome()
        {
            page = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 900 };
            LinearGradientBrush title = new LinearGradientBrush();
            title.StartPoint = new Point(0, 0); title.EndPoint = new Point(1, 0);
            title.GradientStops.Add(new GradientStop(MediaColor.FromRgb(255, 83, 196), 0));
            title.GradientStops.Add(new GradientStop(MediaColor.FromRgb(119, 202, 255), .52));
            title.GradientStops.Add(new GradientStop(MediaColor.FromRgb(65, 240, 255), 1));
            page.Children.Add(new TextBlock
            {
                Text = "W O W   T E M P L A R",
                Foreground = title,
                FontSize = 22,
                FontWeight = FontWeights.ExtraBold,
                TextAlignment = TextAlignment.Center,
                Effect = new DropShadowEffect { Color = MediaColor.FromRgb(74, 211, 255), BlurRadius = 17, ShadowDepth = 0, Opacity = .9 },
                Margin = new Thickness(0, 0, 0, 23)
            });
            page.Children.Add(new TextBlock { Text = "A Z E R O T H   T E   E S P E R A", Foreground = ice, FontSize = 11, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center });
            page.Children.Add(IcyTitle("EL REINO DE HIELO", 49, new Thickness(0, 14, 0, 1)));
            page.Children.Add(IcyTitle("TE ESPERA", 47, new Thickness(0, 0, 0, 0)));
            page.Children.Add(new TextBlock { Text = "World of Warcraft · Wrath of the Lich King · 3.3.5a", Foreground = new SolidColorBrush(MediaColor.FromRgb(210, 233, 245)), FontFamily = new FontFamily("Georgia"), FontSize = 17, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 10, 0, 19) });
            Border realm = new Border
            {
                Background = new SolidColorBrush(MediaColor.FromArgb(230, 7, 37, 30)),
                BorderBrush = new SolidColorBrush(MediaColor.FromRgb(58, 142, 116)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(25),
                Padding = new Thickness(17, 7, 17, 7),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            StackPanel realmStatus = new StackPanel { Orientation = Orientation.Horizontal };
            Ellipse dot = new Ellipse { Width = 9, Height = 9, Fill = new SolidColorBrush(MediaColor.FromRgb(71, 237, 141)), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            statusText = new TextBlock { Text = "COMPROBANDO REINO...", Foreground = new SolidColorBrush(MediaColor.FromRgb(164, 255, 209)), FontWeight = FontWeights.Bold, FontSize = 12 };
            realmStatus.Children.Add(dot);
            realmStatus.Children.Add(statusText);
            realm.Child = realmStatus;
            page.Children.Add(realm);
            // Shows selectedHost as it is at build time. A choice made on the REALMLISTS page
            // appears here the next time the home page is built.
            currentHost = new TextBlock { Text = "REALMLIST: " + selectedHost, Foreground = new SolidColorBrush(MediaColor.FromRgb(198, 217, 230)), FontSize = 13, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 13, 0, 4) };
            page.Children.Add(currentHost);
            folderText = new TextBlock
            {
                Text = String.IsNullOrEmpty(clientFolder) ? "Cliente: selecciona la carpeta donde está Wow.exe" : "Cliente: " + clientFolder,
                Foreground = new SolidColorBrush(MediaColor.FromRgb(170, 195, 212)),
                FontSize = 12,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 3, 0, 16)
            };
            page.Children.Add(folderText);

            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // Overrides MakeButton's primary sizing with a larger serif font and a fixed 260 by 78
            // size.
            Button play = MakeButton("⚔  JUGAR  ⚔", true);
            play.FontFamily = new FontFamily("Georgia");
            play.FontSize = 29;
            play.FontWeight = FontWeights.Black;
            play.Width = 260;
            play.Height = 78;
            play.Padding = new Thickness(26, 15, 26, 15);
            play.Margin = new Thickness(0, 0, 18, 0);
            play.Click += delegate { PlayGame(); };
            Button chooseClient = MakeButton("ELEGIR CLIENTE", false);
            chooseClient.Width = 238;
            chooseClient.Height = 78;
            chooseClient.FontSize = 17;
            chooseClient.Padding = new Thickness(20, 15, 20, 15);
            chooseClient.Click += delegate { ChooseClient(); };
            actions.Children.Add(play);
            actions.Children.Add(chooseClient);
            page.Children.Add(actions);
            footerText = new TextBlock { Text = "WoW Templar Launcher · Cliente 3.3.5a", Foreground = new SolidColorBrush(MediaColor.FromRgb(207, 228, 239)), FontSize = 12, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 28, 0, 0) };
            page.Children.Add(footerText);
            SetPage(page);
            CheckRealmStatus();
        }

        /// <summary>
        /// Letters are joined with thin spaces, and each word gap becomes an en space (U+2002)
        /// within that sequence. TE ESPERA therefore shows as T E, a wider gap, then E S P E R A.
        /// The vertical gradient runs from white at the top to a deeper blue at the bottom.
        /// </summary>
        private TextBlock IcyTitle(string text, double size, Thickness margin)
        {
            LinearGradientBrush brush = new LinearGradientBrush();
            brush.StartPoint = new Point(0, 0);
            brush.EndPoint = new Point(0, 1);
            brush.GradientStops.Add(new GradientStop(MediaColor.FromRgb(255, 255, 255), 0));
            brush.GradientStops.Add(new GradientStop(MediaColor.FromRgb(195, 244, 255), .42));
            brush.GradientStops.Add(new GradientStop(MediaColor.FromRgb(104, 193, 238), 1));
            string spacedText = String.Join("\u2009", text.Select(ch => ch == ' ' ? "\u2002" : ch.ToString()).ToArray());
            return new TextBlock
            {
                Text = spacedText,
                Foreground = brush,
                FontFamily = new FontFamily("Georgia"),
                FontSize = size,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = margin,
                Effect = new DropShadowEffect { Color = MediaColor.FromRgb(73, 204, 255), BlurRadius = 22, ShadowDepth = 1, Direction = 270, Opacity = .95 }
            };
        }

        /// <summary>
        /// Lists every realm with a button that selects it, followed by a form for adding one.
        /// Selecting saves the choice, rebuilds this page so the button labels show it, and starts
        /// a status probe.
        /// </summary>
        private void ShowRealms()
        {
            StackPanel panel = new StackPanel { MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock { Text = "REALMLISTS", Foreground = gold, FontFamily = new FontFamily("Georgia"), FontSize = 33, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
            panel.Children.Add(new TextBlock { Text = "Elige el reino que usará este cliente. Al pulsar JUGAR se guardará su dirección en realmlist.wtf.", Foreground = new SolidColorBrush(MediaColor.FromRgb(190, 214, 229)), FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 17) });
            // Iterates over a snapshot. Each click handler captures its own realm because foreach
            // gives a fresh variable on every pass.
            foreach (Realm realm in realms.ToArray())
            {
                Grid row = new Grid { Margin = new Thickness(0, 0, 0, 9), Background = new SolidColorBrush(MediaColor.FromArgb(230, 4, 20, 34)) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                StackPanel text = new StackPanel { Margin = new Thickness(15, 12, 8, 12) };
                text.Children.Add(new TextBlock { Text = realm.Name, Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 15 });
                text.Children.Add(new TextBlock { Text = realm.Host, Foreground = new SolidColorBrush(MediaColor.FromRgb(159, 183, 200)), FontSize = 12 });
                row.Children.Add(text);
                Button use = MakeButton(realm.Host == selectedHost ? "SELECCIONADO" : "USAR ESTE", false);
                use.Margin = new Thickness(8);
                use.VerticalAlignment = VerticalAlignment.Center;
                // The probe started here updates the last statusText the home page built. If a
                // probe is already running, its callback sees the changed host and probes again.
                use.Click += delegate { selectedHost = realm.Host; SaveConfig(); ShowRealms(); CheckRealmStatus(); };
                Grid.SetColumn(use, 1); row.Children.Add(use); panel.Children.Add(row);
            }

            TextBlock sub = new TextBlock { Text = "AÑADIR OTRO REINO", Foreground = gold, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 14, 0, 9) };
            panel.Children.Add(sub);
            Grid add = new Grid();
            add.ColumnDefinitions.Add(new ColumnDefinition()); add.ColumnDefinitions.Add(new ColumnDefinition()); add.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBox name = Input("Nombre del reino");
            TextBox host = Input("dirección, por ejemplo realm.ejemplo.com");
            host.Margin = new Thickness(10, 0, 10, 0);
            add.Children.Add(name);
            Grid.SetColumn(host, 1); add.Children.Add(host);
            Button addBtn = MakeButton("AÑADIR", false);
            Grid.SetColumn(addBtn, 2);
            addBtn.Click += delegate
            {
                string n = name.Text.Trim();
                // Normalizes what users often paste: it strips a set realmlist command, an http or
                // https prefix and trailing slashes. A pasted line of the form set realmlist
                // NAME:PORT/ is reduced to NAME:PORT. The replacements are case-sensitive.
                string h = host.Text.Trim().Replace("set realmlist ", "").Replace("https://", "").Replace("http://", "").TrimEnd('/');
                // The pattern accepts only letters, digits, dots and hyphens, optionally followed
                // by a colon and one to five digits, so spaces, paths and query text are rejected.
                // An empty name is rejected as well.
                if (n.Length == 0 || !Regex.IsMatch(h, "^[A-Za-z0-9.-]+(:[0-9]{1,5})?$"))
                {
                    Message("Escribe un nombre y una dirección válida.");
                    return;
                }
                // Duplicates are compared ignoring case, the same rule LoadConfig uses, so the
                // list never holds one host twice.
                if (realms.Any(x => String.Equals(x.Host, h, StringComparison.OrdinalIgnoreCase)))
                {
                    Message("Esa dirección ya está en la lista.");
                    return;
                }
                realms.Add(new Realm(n, h)); SaveConfig(); ShowRealms();
            };
            add.Children.Add(addBtn);
            panel.Children.Add(add);
            panel.Children.Add(new TextBlock { Text = "La selección se guarda en este equipo. Para jugar, elige primero la carpeta del cliente en INICIO.", Foreground = new SolidColorBrush(MediaColor.FromRgb(143, 170, 188)), FontSize = 11, Margin = new Thickness(0, 13, 0, 0), TextWrapping = TextWrapping.Wrap });
            SetPage(panel);
        }

        /// <summary>
        /// Static page with a fixed card and a button that opens AccountUrl through OpenUrl.
        /// </summary>
        private void ShowNews()
        {
            StackPanel panel = new StackPanel { MaxWidth = 820, VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock { Text = "NOTICIAS DEL REINO", Foreground = gold, FontFamily = new FontFamily("Georgia"), FontSize = 34, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = "Conoce las novedades de WoW Templar.", Foreground = ice, FontSize = 15, Margin = new Thickness(0, 6, 0, 20) });
            Border card = new Border
            {
                Background = panelFill,
                BorderBrush = new SolidColorBrush(MediaColor.FromArgb(150, 63, 125, 155)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18)
            };
            card.Child = new TextBlock { Text = "Visita la página oficial para ver avisos, eventos y actualizaciones del reino.", Foreground = Brushes.White, FontSize = 16, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(card);
            Button openPage = MakeButton("ABRIR PÁGINA OFICIAL", false);
            openPage.HorizontalAlignment = HorizontalAlignment.Left;
            openPage.Margin = new Thickness(0, 15, 0, 0);
            openPage.Click += delegate { OpenUrl(AccountUrl); };
            panel.Children.Add(openPage);
            SetPage(panel);
        }

        /// <summary>
        /// Builds the download page and reassigns every download field (boxes, button, status
        /// texts, progress bar). A download or extraction that is already running keeps working
        /// after a rebuild, because its handlers read these fields when they fire and so update the
        /// new controls.
        /// </summary>
        private void ShowDownload()
        {
            Grid panel = new Grid { MaxWidth = 1000, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock title = new TextBlock { Text = "DESCARGA EL CLIENTE", Foreground = Brushes.White, FontFamily = new FontFamily("Georgia"), FontSize = 38, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(title);
            StackPanel cardBox = new StackPanel { Margin = new Thickness(0, 56, 0, 0) };
            Grid.SetRow(cardBox, 1);
            panel.Children.Add(cardBox);

            Border card = new Border
            {
                Background = new SolidColorBrush(MediaColor.FromArgb(226, 4, 20, 38)),
                BorderBrush = new SolidColorBrush(MediaColor.FromArgb(225, 87, 194, 223)),
                BorderThickness = new Thickness(1.4),
                CornerRadius = new CornerRadius(17),
                Padding = new Thickness(32),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 24, ShadowDepth = 4, Opacity = .70 }
            };
            StackPanel cardPanel = new StackPanel();
            cardPanel.Children.Add(new TextBlock { Text = "World of Warcraft · Wrath of the Lich King · 3.3.5a", Foreground = gold, FontSize = 21, FontWeight = FontWeights.Bold });
            cardPanel.Children.Add(new TextBlock { Text = "Cliente completo de WoW Templar · archivo ZIP de aproximadamente 22,4 GB", Foreground = new SolidColorBrush(MediaColor.FromRgb(203, 226, 240)), FontSize = 16, Margin = new Thickness(0, 8, 0, 20), TextWrapping = TextWrapping.Wrap });
            cardPanel.Children.Add(new TextBlock { Text = "Guardar el ZIP en", Foreground = ice, FontWeight = FontWeights.Bold, FontSize = 15, Margin = new Thickness(0, 0, 0, 7) });
            Grid downloadRow = new Grid();
            downloadRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            downloadRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            downloadFolderBox = Input("Carpeta donde guardar el ZIP");
            // The boxes start from the saved folders. Text typed into them is read back only when
            // a download starts or an extraction begins.
            downloadFolderBox.Text = downloadFolder;
            downloadRow.Children.Add(downloadFolderBox);
            Button chooseDownload = MakeButton("ELEGIR CARPETA", false);
            chooseDownload.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(chooseDownload, 1);
            downloadRow.Children.Add(chooseDownload);
            chooseDownload.Click += delegate
            {
                using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
                {
                    dialog.Description = "Elige dónde guardar el ZIP del cliente";
                    dialog.ShowNewFolderButton = true;
                    if (dialog.ShowDialog() == Forms.DialogResult.OK)
                    {
                        // Computes the default extract path for the old download folder before
                        // replacing it. If the extract folder still equals that default, it
                        // follows the new folder: with download folder A and extract folder
                        // A\WoW-Templar-335a, choosing B moves extraction to B\WoW-Templar-335a. A
                        // custom extract folder is left alone.
                        string previousDirectory = Path.Combine(downloadFolder, "WoW-Templar-335a");
                        downloadFolder = dialog.SelectedPath;
                        downloadFolderBox.Text = downloadFolder;
                        if (String.Equals(extractFolder, previousDirectory, StringComparison.OrdinalIgnoreCase))
                        {
                            extractFolder = Path.Combine(downloadFolder, "WoW-Templar-335a");
                            // The null check covers a click before the extract box exists; that
                            // box is created further down in this method.
                            if (extractFolderBox != null) extractFolderBox.Text = extractFolder;
                        }
                        SaveConfig();
                    }
                }
            };
            cardPanel.Children.Add(downloadRow);
            cardPanel.Children.Add(new TextBlock { Text = "Extraer el juego en", Foreground = ice, FontWeight = FontWeights.Bold, FontSize = 15, Margin = new Thickness(0, 17, 0, 7) });
            Grid extractRow = new Grid();
            extractRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            extractRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            extractFolderBox = Input("Carpeta donde extraer el cliente");
            extractFolderBox.Text = extractFolder;
            extractRow.Children.Add(extractFolderBox);
            Button chooseExtract = MakeButton("ELEGIR CARPETA", false);
            chooseExtract.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(chooseExtract, 1);
            extractRow.Children.Add(chooseExtract);
            chooseExtract.Click += delegate
            {
                using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
                {
                    dialog.Description = "Elige una carpeta vacía para extraer el cliente";
                    dialog.ShowNewFolderButton = true;
                    if (dialog.ShowDialog() == Forms.DialogResult.OK)
                    {
                        // This only records the folder. StartExtraction later refuses it if it
                        // already holds files.
                        extractFolder = dialog.SelectedPath;
                        extractFolderBox.Text = extractFolder;
                        SaveConfig();
                    }
                }
            };
            cardPanel.Children.Add(extractRow);
            downloadButton = MakeButton("⬇   DESCARGAR Y EXTRAER   ⬇", true);
            downloadButton.FontSize = 23;
            downloadButton.Height = 72;
            downloadButton.Margin = new Thickness(0, 24, 0, 18);
            downloadButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            // One button both starts and cancels, because StartOrCancelDownload cancels whenever a
            // download is busy.
            downloadButton.Click += delegate { StartOrCancelDownload(); };
            cardPanel.Children.Add(downloadButton);
            downloadStatus = new TextBlock { Text = "Se descargará el ZIP y se extraerá automáticamente. El ZIP se conserva.", Foreground = new SolidColorBrush(MediaColor.FromRgb(197, 220, 236)), FontSize = 14, Margin = new Thickness(0, 0, 0, 9), TextWrapping = TextWrapping.Wrap };
            cardPanel.Children.Add(downloadStatus);
            downloadProgress = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 20,
                Background = new SolidColorBrush(MediaColor.FromRgb(12, 31, 49)),
                Foreground = new SolidColorBrush(MediaColor.FromRgb(86, 218, 246)),
                BorderBrush = new SolidColorBrush(MediaColor.FromRgb(79, 145, 173)),
                BorderThickness = new Thickness(1)
            };
            cardPanel.Children.Add(downloadProgress);
            downloadProgressText = new TextBlock { Text = "Listo", Foreground = ice, FontSize = 14, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 5, 0, 0) };
            cardPanel.Children.Add(downloadProgressText);
            cardPanel.Children.Add(new TextBlock { Text = "Al terminar, abre la carpeta extraída y usa CyviVex.exe para entrar al reino.", Foreground = new SolidColorBrush(MediaColor.FromRgb(168, 195, 212)), FontSize = 14, Margin = new Thickness(0, 17, 0, 0), TextWrapping = TextWrapping.Wrap });
            card.Child = cardPanel;
            Grid.SetRow(card, 1);
            cardBox.Children.Add(card);
            SetPage(panel);
        }

        /// <summary>
        /// Steps run in order: ignore clicks while extracting, cancel a busy download, check the
        /// URL, read and save both folders, make sure the download folder exists, offer to reuse an
        /// existing ZIP, and only then start a new transfer. WebClient raises its progress and
        /// completion events through the synchronization context captured when the download starts,
        /// so those handlers run on the UI thread.
        /// </summary>
        private void StartOrCancelDownload()
        {
            if (extracting) return;
            if (downloader != null && downloader.IsBusy)
            {
                // CancelAsync only requests the stop. The completion handler later sees
                // e.Cancelled, restores the button and disposes the client.
                downloader.CancelAsync();
                return;
            }
            // An empty URL or one that does not start with https stops here with a message instead
            // of starting a transfer.
            if (String.IsNullOrWhiteSpace(downloadUrl) || !downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Message("El cliente ya está en R2, pero aún falta conectar aquí la URL pública de descarga. No pegues claves de R2 en el launcher.");
                return;
            }
            // Text typed in the boxes wins over the fields and is saved before it is validated, so
            // even a rejected attempt keeps what was typed.
            downloadFolder = downloadFolderBox == null ? downloadFolder : downloadFolderBox.Text.Trim();
            extractFolder = extractFolderBox == null ? extractFolder : extractFolderBox.Text.Trim();
            SaveConfig();
            if (String.IsNullOrWhiteSpace(downloadFolder) || String.IsNullOrWhiteSpace(extractFolder))
            {
                Message("Elige las carpetas para guardar y extraer el cliente.");
                return;
            }
            if (!Directory.Exists(downloadFolder))
            {
                try { Directory.CreateDirectory(downloadFolder); }
                catch { Message("No pude crear la carpeta elegida."); return; }
            }
            string finalPath = Path.Combine(downloadFolder, "WoW-Templar-335a-Limpio.zip");
            // An existing final ZIP is never downloaded over. The user either extracts it or
            // nothing happens.
            if (File.Exists(finalPath))
            {
                MessageBoxResult use = MessageBox.Show(this, "Ya existe el ZIP del cliente en la carpeta elegida. ¿Quieres extraer ese archivo sin volver a descargarlo?", "WoW Templar", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (use == MessageBoxResult.Yes) StartExtraction(finalPath);
                return;
            }
            // The partial file name adds the local start time (yyyyMMdd-HHmmss), so each attempt
            // writes a new file and a partial kept from a cancelled or failed run is never
            // overwritten. Only a clean finish gives the file its final name, through File.Move.
            string partialPath = finalPath + ".part-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            try
            {
                downloader = new WebClient();
                downloadStarted = DateTime.UtcNow;
                downloader.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                {
                    if (downloadProgress == null) return;
                    downloadProgress.Value = e.ProgressPercentage;
                    // Speed is the average since the start, not an instant rate. For example, 1024
                    // MB received after 64 s gives 16 MB/s. With 4 GiB in total, 3072 MB remain,
                    // and 3072 / 16 = 192 s shows as faltan 3:12. Estimates of an hour or more
                    // switch to h:mm, so 5400 s shows as 1:30.
                    double mb = e.BytesReceived / 1024d / 1024d;
                    // Elapsed time is floored at one second so the first events do not divide by a
                    // near-zero span.
                    double seconds = Math.Max(1, (DateTime.UtcNow - downloadStarted).TotalSeconds);
                    double speed = mb / seconds;
                    // When the server sends no length, TotalBytesToReceive is zero or below, and
                    // both the total and the time estimate are left out.
                    string total = e.TotalBytesToReceive > 0 ? " / " + (e.TotalBytesToReceive / 1024d / 1024d / 1024d).ToString("0.00") + " GB" : "";
                    double remaining = e.TotalBytesToReceive > e.BytesReceived && speed > 0
                        ? (e.TotalBytesToReceive - e.BytesReceived) / (speed * 1024d * 1024d)
                        : 0;
                    string eta = remaining > 0
                        ? " · faltan " + TimeSpan.FromSeconds(remaining).ToString(remaining >= 3600 ? @"h\:mm" : @"m\:ss")
                        : "";
                    downloadProgressText.Text = e.ProgressPercentage + "% · " + (mb / 1024d).ToString("0.00") + " GB" + total + " · " + speed.ToString("0.0") + " MB/s" + eta;
                    downloadStatus.Text = "Descargando cliente…";
                };
                // Runs once per transfer whatever the outcome. Cancellation and errors keep the
                // partial file; only a clean finish renames it and starts extraction.
                downloader.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs e)
                {
                    if (downloadButton == null) return;
                    downloadButton.Content = "DESCARGAR Y EXTRAER";
                    downloadButton.IsEnabled = true;
                    if (e.Cancelled)
                        downloadStatus.Text = "Descarga cancelada; el archivo parcial se conservó en la carpeta elegida.";
                    else if (e.Error != null)
                    {
                        downloadStatus.Text = "La descarga no terminó; se conservó el archivo parcial.";
                        Message("No se pudo completar la descarga: " + e.Error.Message);
                    }
                    else
                    {
                        try
                        {
                            // File.Move throws if finalPath already exists, for example if a ZIP
                            // appeared there during the download. The catch reports it, and the
                            // partial file stays.
                            File.Move(partialPath, finalPath);
                            downloadProgress.Value = 100;
                            downloadProgressText.Text = "ZIP completo · iniciando extracción";
                            downloadStatus.Text = "Descarga completa. Preparando los archivos del juego…";
                            StartExtraction(finalPath);
                        }
                        catch (Exception ex)
                        {
                            Message("La descarga terminó, pero no pude preparar el archivo: " + ex.Message);
                        }
                    }
                    // Clearing the field is what lets the next click start a new download instead
                    // of cancelling.
                    downloader.Dispose();
                    downloader = null;
                };
                // The UI switches to the cancel state only after both handlers are attached.
                downloadButton.Content = "CANCELAR DESCARGA";
                downloadProgress.Value = 0;
                downloadProgressText.Text = "0%";
                downloadStatus.Text = "Conectando con la descarga segura…";
                // DownloadFileAsync returns at once. A failure to start is thrown here
                // synchronously and handled by the catch below.
                downloader.DownloadFileAsync(new Uri(downloadUrl), partialPath);
            }
            catch (Exception ex)
            {
                // Disposes a half-set-up client so the next click does not treat it as a running
                // download.
                if (downloader != null)
                {
                    downloader.Dispose();
                    downloader = null;
                }
                Message("No pude iniciar la descarga: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks the extract folder on the UI thread, then runs ExtractArchive on the pool. The
        /// destination must be missing or empty; a folder that already has content is refused. The
        /// Progress object is created here on the UI thread, so its callback runs there and may
        /// touch controls, while the worker thread only calls Report.
        /// </summary>
        private void StartExtraction(string archivePath)
        {
            string destination = extractFolderBox == null ? extractFolder : extractFolderBox.Text.Trim();
            extractFolder = destination;
            SaveConfig();
            if (String.IsNullOrWhiteSpace(destination))
            {
                Message("Elige la carpeta donde extraer el cliente.");
                return;
            }
            if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any())
            {
                Message("La carpeta de extracción ya contiene archivos. Elige una carpeta vacía para evitar sobrescribir tu información.");
                return;
            }
            try
            {
                Directory.CreateDirectory(destination);
            }
            catch (Exception ex)
            {
                Message("No pude crear la carpeta de extracción: " + ex.Message);
                return;
            }
            // From here until the continuation runs, the button is disabled and
            // StartOrCancelDownload returns at once.
            extracting = true;
            downloadButton.IsEnabled = false;
            downloadButton.Content = "EXTRAYENDO JUEGO…";
            downloadProgress.Value = 0;
            downloadProgressText.Text = "Preparando…";
            downloadStatus.Text = "Comprobando espacio y contenido del ZIP…";
            DateTime started = DateTime.UtcNow;
            Progress<Tuple<long, long>> progress = new Progress<Tuple<long, long>>(value =>
            {
                long read = value.Item1;
                long total = value.Item2;
                // A zero total, as with an archive of only folders, shows 100%. For example, 5 GiB
                // read of 20 GiB after 100 s gives 25% and 5120 MB at 51.2 MB/s. The 15360 MB left
                // then take 300 s, shown as faltan 5:00.
                double percent = total > 0 ? Math.Min(100, read * 100d / total) : 100;
                double seconds = Math.Max(1, (DateTime.UtcNow - started).TotalSeconds);
                double mb = read / 1024d / 1024d;
                double mbPerSecond = mb / seconds;
                double remaining = total > read && mbPerSecond > 0 ? (total - read) / (mbPerSecond * 1024d * 1024d) : 0;
                string eta = remaining > 0 ? " · faltan " + TimeSpan.FromSeconds(remaining).ToString(remaining >= 3600 ? @"h\:mm" : @"m\:ss") : "";
                downloadProgress.Value = percent;
                // 1073741824 is 1024 cubed, so sizes appear in binary gigabytes, the same unit the
                // download page uses.
                downloadProgressText.Text = percent.ToString("0") + "% · " + (read / 1073741824d).ToString("0.00") + " / " + (total / 1073741824d).ToString("0.00") + " GB · " + mbPerSecond.ToString("0.0") + " MB/s" + eta;
                downloadStatus.Text = "Extrayendo el cliente…";
            });
            // The continuation runs on the pool, so it posts back through the Dispatcher before
            // touching controls or the extracting flag. It runs whether the task faulted or not.
            Task.Run(() => ExtractArchive(archivePath, destination, progress)).ContinueWith(task =>
            {
                Dispatcher.BeginInvoke((Action)delegate
                {
                    extracting = false;
                    downloadButton.IsEnabled = true;
                    downloadButton.Content = "DESCARGAR Y EXTRAER";
                    if (task.IsFaulted)
                    {
                        // Task.Exception wraps errors in an AggregateException. GetBaseException
                        // yields the innermost one, such as the out-of-space IOException thrown by
                        // ExtractArchive.
                        Exception ex = task.Exception == null ? new Exception("Error desconocido") : task.Exception.GetBaseException();
                        downloadStatus.Text = "No se pudo extraer el ZIP. El archivo descargado se conserva.";
                        Message("Falló la extracción: " + ex.Message);
                    }
                    else
                    {
                        downloadProgress.Value = 100;
                        downloadProgressText.Text = "100% · extracción completa";
                        downloadStatus.Text = "Juego listo en: " + destination + " · El ZIP original se conservó.";
                    }
                });
            });
        }

        /// <summary>
        /// Runs on a pool thread and touches no controls; all feedback goes through progress. It
        /// sums the uncompressed size, checks free space on the destination drive, then copies each
        /// entry through one reused 4 MiB buffer, creating folders as needed. Any exception ends
        /// the extraction and leaves already written files in place.
        /// </summary>
        private void ExtractArchive(string archivePath, string destination, IProgress<Tuple<long, long>> progress)
        {
            // The root gets exactly one trailing separator so the prefix test below cannot match a
            // sibling folder. With root C:\Games\Client\, a target in C:\Games\ClientOther\ fails
            // the test.
            string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (FileStream fs = File.OpenRead(archivePath))
            using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                long total = 0;
                // Entries with an empty Name are folders and add nothing. checked makes an
                // overflowing sum throw instead of wrapping to a small value that would pass the
                // space test.
                foreach (ZipArchiveEntry entry in zip.Entries)
                    if (!String.IsNullOrEmpty(entry.Name)) total = checked(total + entry.Length);
                string driveRoot = Path.GetPathRoot(root);
                DriveInfo drive = new DriveInfo(driveRoot);
                // Evita llenar el disco a media extracción: requiere el tamaño
                // descomprimido más un margen de seguridad fijo.
                long reserve = 512L * 1024 * 1024;
                // For example, 22 GiB of entries plus the 512 MiB reserve require 22.5 GiB free,
                // and the message would say 22.5 GB.
                if (drive.AvailableFreeSpace < total + reserve)
                    throw new IOException("No hay suficiente espacio libre. Se necesitan aproximadamente " + ((total + reserve) / 1024d / 1024d / 1024d).ToString("0.0") + " GB disponibles para extraer el cliente.");
                long written = 0;
                long reported = 0;
                byte[] buffer = new byte[4 * 1024 * 1024];
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Both slash styles are converted before combining, and GetFullPath resolves
                    // any .. segments, so the resolved target can be compared against the root.
                    string relativePath = entry.FullName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                    string target = Path.GetFullPath(Path.Combine(destination, relativePath));
                    // Any entry that resolves outside the destination stops the whole extraction
                    // with InvalidDataException; no entry is skipped silently.
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("El ZIP contiene una ruta de archivo no válida.");
                    if (String.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    string parent = Path.GetDirectoryName(target);
                    if (!Directory.Exists(parent)) Directory.CreateDirectory(parent);
                    // FileMode.Create truncates an existing file. Since StartExtraction required
                    // an empty folder, only a repeated entry name inside the archive is
                    // overwritten. The stream's buffer size matches the copy buffer.
                    using (Stream input = entry.Open())
                    using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length, FileOptions.SequentialScan))
                    {
                        int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, count);
                            written += count;
                            // Reports at most once per 32 MiB written to limit UI posts, plus once
                            // after each file, so many small files still move the bar.
                            if (written - reported >= 32L * 1024 * 1024)
                            {
                                progress.Report(Tuple.Create(written, total));
                                reported = written;
                            }
                        }
                    }
                    progress.Report(Tuple.Create(written, total));
                }
                // A final report of total over total makes the bar reach 100% even if entry
                // lengths and bytes written differ.
                progress.Report(Tuple.Create(total, total));
            }
        }

        /// <summary>
        /// Styled text box. The placeholder appears only as a tooltip, so an empty box shows no
        /// hint text.
        /// </summary>
        private TextBox Input(string placeholder)
        {
            TextBox box = new TextBox
            {
                Height = 46,
                Padding = new Thickness(12, 8, 12, 8),
                Background = new SolidColorBrush(MediaColor.FromRgb(7, 19, 33)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(MediaColor.FromRgb(82, 129, 153)),
                BorderThickness = new Thickness(1),
                FontSize = 15,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            box.ToolTip = placeholder;
            return box;
        }

        /// <summary>
        /// Replaces the single child of the content area. The previous page is dropped, but fields
        /// that still point to its controls keep those instances until their page is rebuilt.
        /// </summary>
        private void SetPage(UIElement element) { contentHost.Child = element; }

        /// <summary>
        /// Accepts a folder only if it contains Wow.exe or WoW.exe. It then saves the folder and
        /// rebuilds the home page, so the folder line updates and a new status probe starts.
        /// </summary>
        private void ChooseClient()
        {
            using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
            {
                dialog.Description = "Selecciona la carpeta que contiene Wow.exe";
                dialog.ShowNewFolderButton = false;
                if (dialog.ShowDialog() != Forms.DialogResult.OK) return;
                if (!File.Exists(Path.Combine(dialog.SelectedPath, "Wow.exe")) && !File.Exists(Path.Combine(dialog.SelectedPath, "WoW.exe")))
                {
                    Message("No encontré Wow.exe en esa carpeta. Elige la carpeta correcta del cliente.");
                    return;
                }
                clientFolder = dialog.SelectedPath;
                SaveConfig();
                ShowHome();
            }
        }

        /// <summary>
        /// Requires an existing client folder, rewrites realmlist.wtf with the selected host, then
        /// starts the client with that folder as working directory. A failure while copying,
        /// writing or starting is reported in one message.
        /// </summary>
        private void PlayGame()
        {
            if (String.IsNullOrEmpty(clientFolder) || !Directory.Exists(clientFolder))
            {
                Message("Primero selecciona la carpeta del cliente.");
                return;
            }
            string target = Path.Combine(clientFolder, "Wow.exe");
            // Falls back to WoW.exe when Wow.exe is absent. If neither exists, Process.Start fails
            // and the catch reports it.
            if (!File.Exists(target)) target = Path.Combine(clientFolder, "WoW.exe");
            try
            {
                string realmFile = Path.Combine(clientFolder, "realmlist.wtf");
                string backup = realmFile + ".templar.bak";
                // The first run saves the original realmlist.wtf as a .templar.bak copy. Later
                // runs keep that first backup, because the copy happens only while no backup
                // exists.
                if (File.Exists(realmFile) && !File.Exists(backup)) File.Copy(realmFile, backup, false);
                // Written as UTF-8 without a byte-order mark, so the file begins directly with set
                // realmlist and the host, for example set realmlist NAME:PORT for a host with a
                // port.
                File.WriteAllText(realmFile, "set realmlist " + selectedHost + Environment.NewLine, new UTF8Encoding(false));
                SaveConfig();
                Process.Start(new ProcessStartInfo { FileName = target, WorkingDirectory = clientFolder, UseShellExecute = true });
            }
            catch (Exception ex) { Message("No pude iniciar el cliente: " + ex.Message); }
        }

        /// <summary>
        /// Probes the selected host with a TCP connect on a pool thread and shows REINO EN LÍNEA or
        /// REINO NO DISPONIBLE. Nothing happens before the home page has created statusText, or
        /// while another probe runs.
        /// </summary>
        private void CheckRealmStatus()
        {
            if (statusChecking || statusText == null) return;
            statusChecking = true;
            statusText.Text = "COMPROBANDO REINO...";
            // Captured so the callback can tell whether the selection changed during the probe.
            string host = selectedHost;
            // A host written as "name:port", which the add form accepts, is checked on that port;
            // any other host on 3724.
            string address = host;
            int port;
            int colon = host.LastIndexOf(':');
            // colon > 0 ignores a leading colon. A suffix that does not parse as an int leaves the
            // whole text as the address, probed on 3724. NAME:8085 is probed as NAME on port 8085.
            if (colon > 0 && int.TryParse(host.Substring(colon + 1), out port)) address = host.Substring(0, colon); else port = 3724;
            Task.Run(() =>
            {
                bool online = false;
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        // The connection attempt on the realm's port is given 1800 ms. The wait
                        // handle also signals when the connection fails, so Connected decides the
                        // result, not the signal alone.
                        IAsyncResult result = client.BeginConnect(address, port, null, null);
                        online = result.AsyncWaitHandle.WaitOne(1800) && client.Connected;
                        if (client.Connected) client.Close();
                    }
                }
                catch { online = false; }
                // The socket work runs on the pool, so the result is sent back to the UI thread.
                // The busy flag is cleared there too, which keeps it single-threaded. A realm
                // chosen while this check ran gets its own check instead of this result.
                Dispatcher.BeginInvoke((Action)delegate
                {
                    if (host != selectedHost) { statusChecking = false; CheckRealmStatus(); return; }
                    if (statusText != null) statusText.Text = online ? "REINO EN LÍNEA" : "REINO NO DISPONIBLE";
                    statusChecking = false;
                });
            });
        }

        /// <summary>
        /// Places 32 white flakes, 1 to 3 pixels wide and tall, at random spots in a 1200 by 760
        /// area, then moves them every 80 ms on the UI thread.
        /// </summary>
        private void BuildSnow()
        {
            Random random = new Random();
            for (int i = 0; i < 32; i++)
            {
                Ellipse flake = new Ellipse
                {
                    Width = 1 + random.NextDouble() * 2,
                    Height = 1 + random.NextDouble() * 2,
                    Fill = Brushes.White,
                    Opacity = .25 + random.NextDouble() * .55
                };
                flakes.Add(flake);
                snow.Children.Add(flake);
                Canvas.SetLeft(flake, random.Next(0, 1200));
                Canvas.SetTop(flake, random.Next(0, 760));
            }
            snowTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            snowTimer.Tick += delegate
            {
                // The window size is floored at 500 by 800, so flakes keep a usable area before
                // layout has sized the window.
                double height = Math.Max(500, ActualHeight);
                double width = Math.Max(800, ActualWidth);
                foreach (Ellipse flake in flakes)
                {
                    // Bigger flakes fall faster, because each tick adds 1.2 plus the flake's
                    // height. A 2-pixel flake at top 100 moves to 103.2, about 40 pixels per
                    // second. Past the bottom it restarts 5 pixels above the top.
                    double top = Canvas.GetTop(flake) + 1.2 + flake.Height;
                    Canvas.SetTop(flake, top > height ? -5 : top);
                    // Sideways drift follows a sine of the vertical position and is at most 0.4
                    // pixels a tick. Leaving either side wraps the flake to the opposite side.
                    double left = Canvas.GetLeft(flake) + Math.Sin(top / 52.0) * .4;
                    Canvas.SetLeft(flake, left < 0 ? width : left > width ? 0 : left);
                }
            };
            snowTimer.Start();
        }

        /// <summary>
        /// Creates the player once, on the first enable, from the generated WAV and reuses it for
        /// later toggles. Any exception leaves the label and soundOn as they were and shows a
        /// message.
        /// </summary>
        private void ToggleSound(Button button)
        {
            try
            {
                if (!soundOn)
                {
                    if (ambientPlayer == null)
                    {
                        ambientPlayer = new System.Media.SoundPlayer(new MemoryStream(CreateAmbientWave()));
                        ambientPlayer.Load();
                    }
                    ambientPlayer.PlayLooping();
                    soundOn = true;
                    button.Content = "♫  SONIDO: ACTIVADO";
                    // The gold border marks sound as on.
                    button.BorderBrush = gold;
                }
                else
                {
                    ambientPlayer.Stop();
                    soundOn = false;
                    button.Content = "♫  SONIDO: APAGADO";
                    button.BorderBrush = new SolidColorBrush(MediaColor.FromArgb(160, 75, 160, 190));
                }
            }
            catch { Message("No se pudo iniciar el sonido en este equipo."); }
        }

        /// <summary>
        /// Builds a complete in-memory 16-bit mono PCM WAV: a 44-byte RIFF header followed by 4
        /// seconds at 11025 Hz, which is 44100 samples and 88200 data bytes. The array is sized
        /// exactly, because a MemoryStream over a fixed array cannot grow and a write past its end
        /// throws.
        /// </summary>
        private byte[] CreateAmbientWave()
        {
            // Dos tonos graves suaves con entrada y salida en fundido, en ciclo continuo.
            int sampleRate = 11025;
            int seconds = 4;
            int frames = sampleRate * seconds;
            byte[] data = new byte[44 + frames * 2];
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                // The header fields run in this order: RIFF size (36 plus the data bytes), a
                // 16-byte fmt chunk, format 1 (PCM), 1 channel, the sample rate, the byte rate
                // (rate times 2), block align 2 and 16 bits, then the data chunk length.
                writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + frames * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16); writer.Write((short)1);
                writer.Write((short)1); writer.Write(sampleRate); writer.Write(sampleRate * 2); writer.Write((short)2); writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(frames * 2);
                for (int n = 0; n < frames; n++)
                {
                    double t = n / (double)sampleRate;
                    // A linear 0.35 s ramp at each end. At t = 0.1 the factor is about 0.29, and
                    // both ends are at or near zero, so the loop point falls on near silence.
                    double fade = Math.Min(1, Math.Min(t / 0.35, (seconds - t) / 0.35));
                    // Peak amplitude is (0.45 + 0.35) * 1700 = 1360, far inside the 16-bit range,
                    // so the cast never wraps.
                    short sample = (short)((Math.Sin(2 * Math.PI * 110 * t) * 0.45 + Math.Sin(2 * Math.PI * 164.81 * t) * 0.35) * 1700 * Math.Max(0, fade));
                    writer.Write(sample);
                }
            }
            return data;
        }

        /// <summary>
        /// Seeds the list with the default realm, then applies each recognized line. Unknown keys
        /// and lines with fewer than two fields are skipped, and a later line with the same key
        /// replaces an earlier one. An exception ends reading, keeping whatever was applied so far.
        /// </summary>
        private void LoadConfig()
        {
            realms.Add(new Realm("WoW Templar", DefaultRealm));
            try
            {
                if (!File.Exists(configPath)) return;
                foreach (string raw in File.ReadAllLines(configPath, Encoding.UTF8))
                {
                    string[] parts = raw.Split('|');
                    if (parts.Length < 2) continue;
                    // Decode returns an empty string for text that is not valid Base64, so a
                    // damaged value loads as empty rather than failing the whole file.
                    string value = Decode(parts[1]);
                    if (parts[0] == "CLIENT") clientFolder = value;
                    else if (parts[0] == "DOWNLOAD" && value.Length > 0) downloadUrl = value;
                    else if (parts[0] == "DOWNLOAD_FOLDER") downloadFolder = value;
                    else if (parts[0] == "EXTRACT_FOLDER") extractFolder = value;
                    else if (parts[0] == "SELECTED") selectedHost = value;
                    else if (parts[0] == "REALM" && parts.Length >= 3)
                    {
                        string host = Decode(parts[2]);
                        // The default realm, which SaveConfig also writes as a REALM line, is
                        // skipped here as a duplicate, as is any host already present ignoring
                        // case.
                        if (!realms.Any(x => String.Equals(x.Host, host, StringComparison.OrdinalIgnoreCase))) realms.Add(new Realm(value, host));
                    }
                }
                // A saved selection that matches no listed realm falls back to the default host.
                if (!realms.Any(x => String.Equals(x.Host, selectedHost, StringComparison.OrdinalIgnoreCase))) selectedHost = DefaultRealm;
            }
            catch { }
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes keeps pipes and line breaks in paths or names from breaking
        /// the line format. null is stored as empty.
        /// </summary>
        private string Encode(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? "")); }
        private string Decode(string value) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); } catch { return ""; } }

        /// <summary>
        /// Rewrites the whole file from the current fields, creating its folder first, as UTF-8
        /// without a byte-order mark. Errors are swallowed, and the in-memory settings stay as they
        /// are.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(configPath));
                List<string> rows = new List<string>();
                rows.Add("CLIENT|" + Encode(clientFolder));
                rows.Add("DOWNLOAD|" + Encode(downloadUrl));
                rows.Add("DOWNLOAD_FOLDER|" + Encode(downloadFolder));
                rows.Add("EXTRACT_FOLDER|" + Encode(extractFolder));
                rows.Add("SELECTED|" + Encode(selectedHost));
                foreach (Realm realm in realms) rows.Add("REALM|" + Encode(realm.Name) + "|" + Encode(realm.Host));
                File.WriteAllLines(configPath, rows.ToArray(), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// UseShellExecute hands the URL to the system's default handler for it.
        /// </summary>
        private void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch { Message("No se pudo abrir el navegador."); }
        }

        /// <summary>
        /// Modal box owned by this window, so it blocks the launcher until it is dismissed.
        /// </summary>
        private void Message(string text)
        {
            MessageBox.Show(this, text, "WoW Templar", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Stops the snow timer and any looping sound when the window closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (snowTimer != null) snowTimer.Stop();
            if (ambientPlayer != null) ambientPlayer.Stop();
            base.OnClosed(e);
        }
    }
}
