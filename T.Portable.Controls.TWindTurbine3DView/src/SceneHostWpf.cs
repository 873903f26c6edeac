/*
 * Shows a browser-rendered 3D scene in a WPF grid using WebView2, which loads host.html from a
 * local folder served under a virtual https host name. A preview image covers the grid until the
 * first navigation completes. When the control is unloaded, the page is suspended at once. A timer
 * releases the browser after an idle period, and reloading resumes or recreates it. Tag values
 * from Push are cached in _state and sent to the page as JSON. They are sent only after the page
 * posts a message starting with "ready|", and the whole cache is replayed on ready and on every
 * resume. Page messages are forwarded through Message until Shutdown is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using T.Toolkit.Wpf;

namespace T.Portable.Controls
{
    /// <summary>
    /// WPF (RichClient + SmartClient) 3D scene host backed by Microsoft Edge WebView2.
    /// The Demo3D wind-turbine scene is served from a virtual host mapped to the HTML5
    /// package folder and rendered inside WebView2.
    /// </summary>
    internal sealed class SceneHostWpf : Grid, ISceneHost
    {
        /// <summary>
        /// Host name that StartWebView maps onto WebFolder and uses in the navigation URL.
        /// </summary>
        private const string VirtualHost = "fx3d.local";

        /// <summary>
        /// How long an unloaded control keeps its suspended browser before the timer calls Release;
        /// reloading within this time stops the timer.
        /// </summary>
        private static readonly TimeSpan IdleRelease = TimeSpan.FromMinutes(10);

        // One environment per process; the user data folder keeps the Edge cache between runs.
        private static Task<CoreWebView2Environment> s_env;

        /// <summary>
        /// Scene name, passed escaped as the scene query parameter of host.html.
        /// </summary>
        private readonly string _scene;
        private readonly string _title;
        /// <summary>
        /// Absolute URI of the image shown while the browser starts; a bad URI leaves an empty
        /// Image.
        /// </summary>
        private readonly string _previewResource;
        /// <summary>
        /// Null before the first start and after Release; OnLoaded and Resume test it to choose
        /// between resuming a page and starting a new browser.
        /// </summary>
        private WebView2 _web;
        private Image _preview;
        private DispatcherTimer _releaseTimer;
        /// <summary>
        /// Set when the page posts "ready|…". Until then Push only caches values. Release clears
        /// it.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Ensures OnLoaded starts a browser only once per creation; Release clears it so a later
        /// load starts again.
        /// </summary>
        private bool _started;
        /// <summary>
        /// True across StartWebView's awaits, so overlapping calls from OnLoaded and Resume do not
        /// create two browsers.
        /// </summary>
        private bool _starting;
        private bool _closed;
        /// <summary>
        /// Latest non-null value per tag key, replayed in full on ready and in ResumePage, so
        /// values pushed before load or while away are not lost.
        /// </summary>
        private readonly Dictionary<string, object> _state = new Dictionary<string, object>();

        public SceneHostWpf(string scene, string title, string previewResource)
        {
            _scene = scene;
            _title = title;
            _previewResource = previewResource;
            Background = new SolidColorBrush(Color.FromRgb(11, 17, 24));
            ClipToBounds = true;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            if (!DesignMode)
            {
                // Starts creating the shared environment early so the first load waits less;
                // errors are ignored here because Environment replaces a faulted task on the next
                // call.
                try { Environment(); }
                catch { }
            }
        }

        /// <summary>Gets the view to add to the visual tree.</summary>
        public FrameworkElement View

        {
            get { return this; }
        }

        /// <summary>Raised for control-to-host messages.</summary>
        public event Action<string> Message;

        private static bool DesignMode
        {
            get
            {
                // Any failure reading the toolkit flag counts as design mode, which shows only the
                // preview.
                try { return WK.IsDesignMode; }
                catch { return true; }
            }
        }

        private static string WebFolder
        {
            get
            {
                // The scene folder sits next to the assembly that defines WK.
                return Path.Combine(
                    Path.GetDirectoryName(typeof(WK).Assembly.Location),
                    "HTML5", "Libraries", "Demo3D");
            }
        }

        private static Task<CoreWebView2Environment> Environment()
        {
            // Every instance reuses the pending or finished task; only a faulted or canceled one
            // is replaced, so a failed creation can be retried.
            if (s_env == null || s_env.IsFaulted || s_env.IsCanceled)
            {
                string userData = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "Sylator", "FrameworX", "Demo3D-WebView2");

                var options = new CoreWebView2EnvironmentOptions("--enable-gpu-rasterization");

                // A null browser folder selects the installed WebView2 Runtime.
                s_env = CoreWebView2Environment.CreateAsync(null, userData, options);
            }

            return s_env;
        }

        // ---------------- lifecycle: release WebView2 when not visible ----------------

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Reloading within the idle period cancels the pending release.
            if (_releaseTimer != null) _releaseTimer.Stop();

            if (DesignMode)
            {
                if (!_started)
                {
                    _started = true;
                    ShowPreview(true);
                }

                return;
            }

            // A browser kept from an earlier load is resumed and refreshed from _state instead of
            // being recreated.
            if (_web != null)
            {
                ResumePage();
                return;
            }

            if (!_started)
            {
                _started = true;
                ShowPreview(false);
                StartWebView();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (DesignMode || _web == null) return;

            // A quick navigation/alarm-page round trip should keep the browser engine warm.
            // Only suspend it immediately, then let the timer release it after the idle period.
            SuspendPage();

            // The timer is created once and reused; its handler stops it so it fires only once per
            // unload.
            if (_releaseTimer == null)
            {
                _releaseTimer = new DispatcherTimer { Interval = IdleRelease };
                _releaseTimer.Tick += delegate
                {
                    _releaseTimer.Stop();
                    // Releases only if the control is still out of the visual tree when the period
                    // ends.
                    if (!IsLoaded) Release();
                };
            }

            // Stop then Start restarts the full interval, so each unload is timed from its own
            // moment.
            _releaseTimer.Stop();
            _releaseTimer.Start();
        }

        /// <summary>Resumes the suspended browser; starts a new one only after idle release.</summary>
        public void Resume()
        {
            _closed = false;

            if (_releaseTimer != null) _releaseTimer.Stop();

            if (DesignMode) return;

            if (_web != null)
            {
                ResumePage();
                return;
            }

            // A start already in progress will show the page when navigation completes.
            if (_starting) return;

            _started = true;
            ShowPreview(false);
            StartWebView();
        }

        /// <summary>Marks the host closed so late browser messages are ignored.</summary>
        public void Shutdown()
        {
            _closed = true;
        }

        /// <summary>TrySuspendAsync freezes the page (JS/animation stop) but keeps it in memory.</summary>
        private void SuspendPage()
        {
            try
            {
                // Already suspended pages are skipped; the suspend result is not awaited and
                // errors are swallowed, so unloading never throws.
                if (_web != null && _web.CoreWebView2 != null && !_web.CoreWebView2.IsSuspended)
                    _web.CoreWebView2.TrySuspendAsync();
            }
            catch { }
        }

        /// <summary>Resumes the suspended page and refreshes its state from the tag cache.</summary>
        private void ResumePage()
        {
            try
            {
                if (_web != null && _web.CoreWebView2 != null && _web.CoreWebView2.IsSuspended)
                    _web.CoreWebView2.Resume();
            }
            catch { }

            // Before the page reports ready nothing is sent here, because the ready message
            // replays _state itself.
            if (_ready) Send(_state);
        }

        private void Release()
        {
            // Clearing _ready makes Push only cache until a new page reports ready; clearing
            // _started lets OnLoaded start a new browser.
            _ready = false;
            _started = false;

            if (_web != null)
            {
                try
                {
                    if (_web.CoreWebView2 != null)
                    {
                        // Handlers are removed before disposal so the old browser raises nothing
                        // into this host.
                        _web.CoreWebView2.WebMessageReceived -= OnWebMessage;
                        _web.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                    }
                    Children.Remove(_web);
                    _web.Dispose();
                }
                catch { }

                // Cleared even if disposal threw, so the next start creates a new browser.
                _web = null;
            }
        }

        private void ShowPreview(bool designer)
        {
            // Built once and reused; if the resource cannot be loaded, an empty Image takes its
            // place so startup continues.
            if (_preview == null)
            {
                try
                {
                    var b = new BitmapImage();
                    b.BeginInit();
                    b.UriSource = new Uri(_previewResource, UriKind.Absolute);
                    b.CacheOption = BitmapCacheOption.OnLoad;
                    b.EndInit();
                    _preview = new Image { Source = b, Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                }
                catch
                {
                    _preview = new Image();
                }
            }

            // Inserted at index 0 so the browser, added later, draws above it.
            if (!Children.Contains(_preview)) Children.Insert(0, _preview);

            if (designer)
            {
                // In design mode a caption states the scene is interactive only at runtime.
                Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(170, 12, 18, 26)),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 7, 12, 7),
                    Margin = new Thickness(12),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Child = new TextBlock { Text = _title + "  -  interactive 3D at runtime (RichClient, SmartClient, HTML5)", Foreground = Brushes.White, FontSize = 12 }
                });
            }
        }

        private void HidePreview()
        {
            if (_preview != null) Children.Remove(_preview);
        }

        private void ShowMessage(string text)
        {
            // Removes every child, including the preview and any browser, so the message is the
            // only content.
            Children.Clear();
            Children.Add(new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromRgb(201, 214, 226)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            });
        }

        private async void StartWebView()
        {
            if (_starting) return;
            _starting = true;

            try
            {
                string web = WebFolder;

                // Checked before any browser is created, so a missing install shows text instead
                // of a blank page.
                if (!File.Exists(Path.Combine(web, "host.html")))
                {
                    ShowMessage("3D scene files not found in " + web + ".\nInstall the Demo3D files in fx-10\\HTML5\\Libraries\\Demo3D.");
                    return;
                }

                CoreWebView2Environment env = await Environment();

                // Kept hidden until NavigationCompleted so the preview stays visible while
                // loading; its background matches the grid's.
                _web = new WebView2
                {
                    DefaultBackgroundColor = System.Drawing.Color.FromArgb(11, 17, 24),
                    Visibility = Visibility.Hidden
                };
                Children.Add(_web);

                await _web.EnsureCoreWebView2Async(env);

                CoreWebView2 c = _web.CoreWebView2;
                // Turns off browser context menus, status bar, zoom and accelerator keys.
                c.Settings.AreDefaultContextMenusEnabled = false;
                c.Settings.IsStatusBarEnabled = false;
                c.Settings.IsZoomControlEnabled = false;
                c.Settings.AreBrowserAcceleratorKeysEnabled = false;

                // Serve the local scene over a virtual https host -> no file:// restrictions in the page.
                c.SetVirtualHostNameToFolderMapping(VirtualHost, web, CoreWebView2HostResourceAccessKind.Allow);

                // Subscribed before Navigate so the page's ready message cannot arrive unhandled.
                c.WebMessageReceived += OnWebMessage;
                c.NavigationCompleted += OnNavigationCompleted;

                c.Navigate("https://" + VirtualHost + "/host.html?scene=" + Uri.EscapeDataString(_scene));
            }
            catch (Exception ex)
            {
                // A browser created before the failure is disposed, so a later load or resume
                // starts a new one.
                Release();
                // Runs after Release, so the text replaces everything in the grid.
                ShowMessage("The 3D view needs the Microsoft Edge WebView2 Runtime.\n" + ex.Message);
                try { WK.ExceptionLog(ex, null); }
                catch { }
            }
            finally
            {
                // Cleared on every exit, including the early return for missing files.
                _starting = false;
            }
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (_web != null) _web.Visibility = Visibility.Visible;
            HidePreview();

            // Tags may change while the user is away. Create the page, then freeze its scene loop
            // until the control is visible again; state replay happens in ResumePage.
            if (!IsLoaded) SuspendPage();
        }

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message;
            // TryGetWebMessageAsString throws for messages that are not strings; those messages
            // are dropped.
            try { message = e.TryGetWebMessageAsString(); } catch { return; }

            // A message starting with "ready|" means the page script is loaded; the whole cache is
            // sent so the scene starts with current values.
            if (message != null && message.StartsWith("ready|", StringComparison.Ordinal))
            {
                _ready = true;
                Send(_state);
            }

            // Every message, including the ready one, is forwarded unless Shutdown was called.
            if (!_closed && Message != null) Message(message);
        }

        /// <summary>Sends changed tag values to the scene (thread safe).</summary>
        public void Push(IDictionary<string, object> values)
        {
            if (values == null || values.Count == 0) return;

            // Calls from other threads copy the values and re-enter on the UI thread, which owns
            // _state and the browser; the copy keeps later changes by the caller out.
            if (!Dispatcher.CheckAccess())
            {
                var copy = new Dictionary<string, object>(values);
                Dispatcher.BeginInvoke(new Action(delegate { Push(copy); }));
                return;
            }

            foreach (var kv in values)
            {
                // Null values are neither cached nor sent, so a tag cannot be cleared this way.
                if (kv.Value != null) _state[kv.Key] = kv.Value;
            }

            // Only the values passed in are sent; before ready they wait in _state.
            if (_ready) Send(values);
        }

        private void Send(IDictionary<string, object> values)
        {
            // With no browser the values are dropped here but remain in _state.
            if (_web == null || _web.CoreWebView2 == null || values.Count == 0) return;

            // The script checks that fx3dSetAll exists, and its result is not awaited.
            string script = "window.fx3dSetAll && fx3dSetAll(" + ToJson(values) + ")";
            _web.CoreWebView2.ExecuteScriptAsync(script);
        }

        private static string ToJson(IDictionary<string, object> values)
        {
            // Builds an object such as {"Speed":12.5,"Mode":"Run"}, with null values skipped.
            var sb = new StringBuilder("{");

            foreach (var kv in values)
            {
                if (kv.Value == null) continue;
                // A length above 1 means an entry already follows the brace, so a comma is needed.
                if (sb.Length > 1) sb.Append(',');

                AppendString(sb, kv.Key);
                sb.Append(':');

                if (kv.Value is double)
                {
                    // Doubles are written unquoted in round-trip invariant form, e.g. 0.1 stays
                    // 0.1.
                    sb.Append(((double)kv.Value).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    // Every other type becomes a quoted invariant string: 5 gives "5" and true
                    // gives "True".
                    AppendString(sb, Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            return sb.Append('}').ToString();
        }

        private static void AppendString(StringBuilder sb, string s)
        {
            sb.Append('"');
            // A null string is written as "".
            string v = s ?? "";

            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 32) sb.Append("\\u" + ((int)c).ToString("x4"));
                else sb.Append(c);
            }

            sb.Append('"');
        }
    }
}
