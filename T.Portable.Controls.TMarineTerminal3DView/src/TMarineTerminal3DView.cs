/*
 * Hosts an interactive 3D scene in a WPF user control and connects it to the toolkit's object
 * references through string "link" properties. Each property stores either a literal value or a
 * reference. BuildLinks wraps every backing field in a SceneLink with Get/Set closures, and
 * SceneBridge reads those through a delegate. Literal inputs are pushed to the scene at
 * construction and on every edit. StartRuntime resolves the references; after that, HandleTagEvent
 * pushes changed live input values, and OnMessage turns messages from the scene into writes to the
 * linked targets. Dispose releases the references and clears the change-tracking values, so a
 * later runtime start sends everything again.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using T.Toolkit;
using T.Toolkit.Wpf;

namespace T.Portable.Controls {

    /// <summary>
    /// TMarine terminal (berth) control - Tag-linkable. Numeric and on/off
    /// inputs (HourOfDayLink, AutoRotateLink, LoadingLink, ArmsConnectedLink,
    /// ShipLoadLink, LoadingRateLink, Truck1PosLink, Truck2PosLink,
    /// Truck3PosLink, TugsActiveLink, WaveHeightLink) are double fields;
    /// ViewLink and ModesLink are string fields. Outputs:
    /// Truck1XTag/Truck1ZTag/Truck2XTag/Truck2ZTag/Truck3XTag/Truck3ZTag/
    /// ShipDraftTag, SelectedTag. ShowPanels is a plain
    /// presentation toggle, not a link.
    /// </summary>
    public class TMarineTerminal3DView : System.Windows.Controls.UserControl, IPortableControl, System.IDisposable, INotifyPropertyChanged, IHTML5ControlDependencies {
        /// <summary>
        /// Raised only through NotifyDesignPropertyChanged, so listeners hear about property edits
        /// only while WK.IsDesignMode is true.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters below pass no
        /// argument.
        /// </summary>
        public void NotifyDesignPropertyChanged([CallerMemberName] string propertyName = "") {
            if (WK.IsDesignMode) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private const string SceneName = "terminal";
        private const string SceneTitle = "Marine Terminal 3D";
        private const string PreviewUri = "pack://application:,,,/T.Portable.Controls.TMarineTerminal3DView;component/Preview.jpg";

        /// <summary>
        /// Created once in the constructor and used for every scene call. The setters reach it with
        /// ?. so they make no scene call while it is still null.
        /// </summary>
        private readonly SceneBridge _bridge;
        /// <summary>
        /// Built once; the bridge reads this same array through a delegate, so every bridge loop
        /// sees the values the Get closures return at that moment.
        /// </summary>
        private readonly SceneLink[] _links;

        // ---- links ----
        private string _hourOfDayLink = "10";
        /// <summary>
        /// Each input setter returns early when the value is unchanged, stores null as "", and then
        /// calls ApplyStatic, which re-pushes every input that currently holds a literal. For
        /// example, setting null while the field is "" passes the equality check, so it still
        /// stores "" and pushes again.
        /// </summary>
        [DefaultValue("10")] public string HourOfDayLink { get => _hourOfDayLink; set { if (_hourOfDayLink == value) return; _hourOfDayLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        private string _autoRotateLink = "0";
        [DefaultValue("0")] public string AutoRotateLink { get => _autoRotateLink; set { if (_autoRotateLink == value) return; _autoRotateLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        private string _viewLink = "";
        [DefaultValue("")] public string ViewLink { get => _viewLink; set { if (_viewLink == value) return; _viewLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        private string _modesLink = "";
        [DefaultValue("")] public string ModesLink { get => _modesLink; set { if (_modesLink == value) return; _modesLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        private string _loadingLink = "1";
        [DefaultValue("1")] public string LoadingLink { get => _loadingLink; set { if (_loadingLink == value) return; _loadingLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        private string _armsConnectedLink = "1";
        [DefaultValue("1")] public string ArmsConnectedLink { get => _armsConnectedLink; set { if (_armsConnectedLink == value) return; _armsConnectedLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        private string _shipLoadLink = "";
        [DefaultValue("")] public string ShipLoadLink { get => _shipLoadLink; set { if (_shipLoadLink == value) return; _shipLoadLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        private string _loadingRateLink = "3200";
        [DefaultValue("3200")] public string LoadingRateLink { get => _loadingRateLink; set { if (_loadingRateLink == value) return; _loadingRateLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        private string _truck1PosLink = "";
        [DefaultValue("")] public string Truck1PosLink { get => _truck1PosLink; set { if (_truck1PosLink == value) return; _truck1PosLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        private string _truck2PosLink = "";
        [DefaultValue("")] public string Truck2PosLink { get => _truck2PosLink; set { if (_truck2PosLink == value) return; _truck2PosLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        private string _truck3PosLink = "";
        [DefaultValue("")] public string Truck3PosLink { get => _truck3PosLink; set { if (_truck3PosLink == value) return; _truck3PosLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        private string _tugsActiveLink = "1";
        [DefaultValue("1")] public string TugsActiveLink { get => _tugsActiveLink; set { if (_tugsActiveLink == value) return; _tugsActiveLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        private string _waveHeightLink = "0.3";
        [DefaultValue("0.3")] public string WaveHeightLink { get => _waveHeightLink; set { if (_waveHeightLink == value) return; _waveHeightLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        private bool _showPanels = true;
        /// <summary>
        /// Not part of BuildLinks, so the label, token, clipboard and save loops never touch it.
        /// Its value reaches the scene directly as 1.0 or 0.0 under the key "showPanels".
        /// </summary>
        [DefaultValue(true)] public bool ShowPanels { get => _showPanels; set { if (_showPanels == value) return; _showPanels = value; NotifyDesignPropertyChanged(); _bridge?.SetValue("showPanels", value ? 1.0 : 0.0); } }

        private string _truck1XTag = "";
        /// <summary>
        /// Output setters skip the equality check and push nothing to the scene. The string is only
        /// resolved into a write target when StartRuntime runs.
        /// </summary>
        [DefaultValue("")] public string Truck1XTag { get => _truck1XTag; set { _truck1XTag = value ?? ""; NotifyDesignPropertyChanged(); } }
        private string _truck1ZTag = "";
        [DefaultValue("")] public string Truck1ZTag { get => _truck1ZTag; set { _truck1ZTag = value ?? ""; NotifyDesignPropertyChanged(); } }
        private string _truck2XTag = "";
        [DefaultValue("")] public string Truck2XTag { get => _truck2XTag; set { _truck2XTag = value ?? ""; NotifyDesignPropertyChanged(); } }
        private string _truck2ZTag = "";
        [DefaultValue("")] public string Truck2ZTag { get => _truck2ZTag; set { _truck2ZTag = value ?? ""; NotifyDesignPropertyChanged(); } }
        private string _truck3XTag = "";
        [DefaultValue("")] public string Truck3XTag { get => _truck3XTag; set { _truck3XTag = value ?? ""; NotifyDesignPropertyChanged(); } }
        private string _truck3ZTag = "";
        [DefaultValue("")] public string Truck3ZTag { get => _truck3ZTag; set { _truck3ZTag = value ?? ""; NotifyDesignPropertyChanged(); } }
        private string _shipDraftTag = "";
        [DefaultValue("")] public string ShipDraftTag { get => _shipDraftTag; set { _shipDraftTag = value ?? ""; NotifyDesignPropertyChanged(); } }
        private string _selectedTag = "";
        [DefaultValue("")] public string SelectedTag { get => _selectedTag; set { _selectedTag = value ?? ""; NotifyDesignPropertyChanged(); } }

        /// <summary>
        /// Name is the key OnSave passes to WK.SaveHelper.SaveLink, and Key is the scene key used
        /// both in pushed dictionaries and in "out"/"write" messages. The Get/Set closures touch
        /// the backing fields directly, so bridge writes skip the property setters, with no
        /// notification and no automatic ApplyStatic.
        /// </summary>
        private SceneLink[] BuildLinks() {
            return new[] {
                new SceneLink { Name = "HourOfDay", Key = "hour", Kind = LinkKind.Input, Type = eFieldTypeTk.Double, Get = () => _hourOfDayLink, Set = v => _hourOfDayLink = v ?? "" },
                new SceneLink { Name = "AutoRotate", Key = "autoRotate", Kind = LinkKind.Input, Type = eFieldTypeTk.Double, Get = () => _autoRotateLink, Set = v => _autoRotateLink = v ?? "" },
                new SceneLink { Name = "View", Key = "view", Kind = LinkKind.Input, Type = eFieldTypeTk.String, Get = () => _viewLink, Set = v => _viewLink = v ?? "" },
                new SceneLink { Name = "Modes", Key = "modes", Kind = LinkKind.Input, Type = eFieldTypeTk.String, Get = () => _modesLink, Set = v => _modesLink = v ?? "" },
                new SceneLink { Name = "Loading", Key = "loading", Kind = LinkKind.Input, Type = eFieldTypeTk.Double, Get = () => _loadingLink, Set = v => _loadingLink = v ?? "" },
                new SceneLink { Name = "ArmsConnected", Key = "armsConnected", Kind = LinkKind.Input, Type = eFieldTypeTk.Double, Get = () => _armsConnectedLink, Set = v => _armsConnectedLink = v ?? "" },
                new SceneLink { Name = "ShipLoad", Key = "shipLoad", Kind = LinkKind.Input, Type = eFieldTypeTk.Double, Get = () => _shipLoadLink, Set = v => _shipLoadLink = v ?? "" },
                new SceneLink { Name = "LoadingRate", Key = "loadingRate", Kind = LinkKind.Input, Type = eFieldTypeTk.Double, Get = () => _loadingRateLink, Set = v => _loadingRateLink = v ?? "" },
                new SceneLink { Name = "Truck1Pos", Key = "truck1Pos", Kind = LinkKind.Input, Type = eFieldTypeTk.Double, Get = () => _truck1PosLink, Set = v => _truck1PosLink = v ?? "" },
                new SceneLink { Name = "Truck2Pos", Key = "truck2Pos", Kind = LinkKind.Input, Type = eFieldTypeTk.Double, Get = () => _truck2PosLink, Set = v => _truck2PosLink = v ?? "" },
                new SceneLink { Name = "Truck3Pos", Key = "truck3Pos", Kind = LinkKind.Input, Type = eFieldTypeTk.Double, Get = () => _truck3PosLink, Set = v => _truck3PosLink = v ?? "" },
                new SceneLink { Name = "TugsActive", Key = "tugsActive", Kind = LinkKind.Input, Type = eFieldTypeTk.Double, Get = () => _tugsActiveLink, Set = v => _tugsActiveLink = v ?? "" },
                new SceneLink { Name = "WaveHeight", Key = "waveHeight", Kind = LinkKind.Input, Type = eFieldTypeTk.Double, Get = () => _waveHeightLink, Set = v => _waveHeightLink = v ?? "" },
                new SceneLink { Name = "Truck1XTag", Key = "truck1X", Kind = LinkKind.Output, Type = eFieldTypeTk.Object, Get = () => _truck1XTag, Set = v => _truck1XTag = v ?? "" },
                new SceneLink { Name = "Truck1ZTag", Key = "truck1Z", Kind = LinkKind.Output, Type = eFieldTypeTk.Object, Get = () => _truck1ZTag, Set = v => _truck1ZTag = v ?? "" },
                new SceneLink { Name = "Truck2XTag", Key = "truck2X", Kind = LinkKind.Output, Type = eFieldTypeTk.Object, Get = () => _truck2XTag, Set = v => _truck2XTag = v ?? "" },
                new SceneLink { Name = "Truck2ZTag", Key = "truck2Z", Kind = LinkKind.Output, Type = eFieldTypeTk.Object, Get = () => _truck2ZTag, Set = v => _truck2ZTag = v ?? "" },
                new SceneLink { Name = "Truck3XTag", Key = "truck3X", Kind = LinkKind.Output, Type = eFieldTypeTk.Object, Get = () => _truck3XTag, Set = v => _truck3XTag = v ?? "" },
                new SceneLink { Name = "Truck3ZTag", Key = "truck3Z", Kind = LinkKind.Output, Type = eFieldTypeTk.Object, Get = () => _truck3ZTag, Set = v => _truck3ZTag = v ?? "" },
                new SceneLink { Name = "ShipDraftTag", Key = "shipDraft", Kind = LinkKind.Output, Type = eFieldTypeTk.Object, Get = () => _shipDraftTag, Set = v => _shipDraftTag = v ?? "" },
                new SceneLink { Name = "SelectedTag", Key = "selected", Kind = LinkKind.Output, Type = eFieldTypeTk.Object, Get = () => _selectedTag, Set = v => _selectedTag = v ?? "" },
            };
        }

        /// <summary>
        /// Order matters here: _links must exist before ApplyStatic runs. With the defaults, the
        /// push sends hour=10, autoRotate=0, loading=1, armsConnected=1, loadingRate=3200,
        /// tugsActive=1 and waveHeight=0.3, while empty links such as view and shipLoad are
        /// skipped.
        /// </summary>
        public TMarineTerminal3DView() {
            MinWidth = MinHeight = 40;
            _links = BuildLinks();
            _bridge = new SceneBridge(new SceneHostWpf(SceneName, SceneTitle, PreviewUri), () => _links);
            Content = _bridge.View;
            _bridge.SetValue("showPanels", _showPanels ? 1.0 : 0.0);
            _bridge.ApplyStatic();
        }

        private bool endInitAlreadyRun = false;
        /// <summary>
        /// base.EndInit runs on every call, but the flag lets WK.EndInit run only on the first one.
        /// </summary>
        public override void EndInit() {
            base.EndInit();
            if (endInitAlreadyRun) return;
            endInitAlreadyRun = true;
            WK.EndInit(this);
        }

        /// <summary>
        /// Content is the scene view created in the constructor, so it is left out of serialization
        /// and rebuilt on each construction.
        /// </summary>
        public override bool ShouldSerializeContent() => false;

        #region IPortableControl

        public EditInfo ExpressionField => EditInfo.FactoryExpression;
        public EditInfo ObjectField => EditInfo.FactoryObject;
        public EditInfo ObjectOrStringField => EditInfo.FactoryObjectOrString;

        /// <summary>Drive the scene's runtime from its links.</summary>
        public void StartRuntime() => _bridge.StartRuntime(new TKAsyncAction(HandleTagEvent));

        /// <summary>
        /// Passed to StartRuntime as the handler that registered references call. Each call reads
        /// all live inputs and pushes the ones that changed.
        /// </summary>
        public Task HandleTagEvent() => _bridge.HandleTagEvent();

        public void Dispose() => _bridge.Dispose();

        #region IHTML5ControlDependencies

        /// <summary>
        /// Relative script paths returned as the control's HTML5 JavaScript dependencies.
        /// </summary>
        public string[] ControlDataJS => new[] {
            "Libraries/Demo3D/three.min.js",
            "Libraries/Demo3D/fx3d-core.js",
            "Libraries/Demo3D/scene-terminal.js",
        };

        public string[] ControlDataCSS => new string[0];

        #endregion

        public static byte[] GetIconImage() => WK.GetImageFromUri("pack://application:,,,/T.Portable.Controls.TMarineTerminal3DView;component/TMarineTerminal3DView.png");

        public IControlConfig GetConfigControl() => new TMarineTerminal3DViewConfig();

        public void GetStrings(object replaceControl) { }
        public void ApplyStrings(object replaceControl) { }

        /// <summary>
        /// These members forward to the bridge, which applies the matching WK call to every link
        /// string in turn.
        /// </summary>
        public void GetLabels(object symbol) => _bridge.GetLabels(symbol);
        public void ResolveLabels(object symbol) => _bridge.ResolveLabels(symbol);
        public void GetTokens(object symbol) => _bridge.GetTokens(symbol);
        public void ApplyTokens(object symbol) => _bridge.ApplyTokens(symbol);
        public void OnStartClipboardCopy() => _bridge.OnStartClipboardCopy();
        public void OnFinishClipboardCopy() => _bridge.OnFinishClipboardCopy();
        public void OnFinishClipboardPaste() => _bridge.OnFinishClipboardPaste();
        public void OnSave(int displayId, object el) => _bridge.OnSave(displayId, el);

        #endregion
    }

    // ---------------- shared link plumbing ----------------

    internal sealed class SceneLink {
        public string Name;
        public string Key;                 // scene config key
        public LinkKind Kind;
        public eFieldTypeTk Type;          // toolkit field type (for labels and tokens)
        public System.Func<string> Get;
        public System.Action<string> Set;
        /// <summary>
        /// Set only for inputs that hold a reference, and only by StartRuntime; it is read in
        /// HandleTagEvent.
        /// </summary>
        internal ObjectReference Run;      // input: live link
        /// <summary>
        /// For outputs this is set at runtime start. For inputs it is resolved lazily the first
        /// time the scene sends a "write" for that key.
        /// </summary>
        internal ObjectReference Target;   // write target
        /// <summary>
        /// The raw string last written for this output. A repeated identical value in an "out"
        /// message is not written again.
        /// </summary>
        internal string LastOut;
        /// <summary>
        /// The normalized input value last pushed. Equals against it suppresses repeat pushes, and
        /// it is cleared by Dispose.
        /// </summary>
        internal object LastIn;
    }

    /// <summary>
    /// Connects the scene host to the control's links: pushes static and live
    /// input values to the scene and, while the runtime is started, writes the
    /// values the scene reports back to the linked targets.
    /// </summary>
    internal sealed class SceneBridge {
        private readonly ISceneHost _host;
        private readonly System.Func<SceneLink[]> _links;
        /// <summary>
        /// True between StartRuntime and Dispose. The "out", "select" and "write" messages are
        /// ignored while it is false.
        /// </summary>
        private bool _runtime;

        /// <summary>
        /// The links are taken as a delegate and read on each use rather than copied. Subscribing
        /// here means "error" messages are logged even before the runtime starts.
        /// </summary>
        public SceneBridge(ISceneHost host, System.Func<SceneLink[]> links) {
            _host = host; _links = links;
            _host.Message += OnMessage;
        }
        public System.Windows.FrameworkElement View => _host.View;

        // ---- value helpers ----

        public static bool IsStaticValue(string value) {
            // A value is literal only if it is non-empty and has none of the reference markers.
            // For example, "3200" and "{" are literal, while "", "Tag.Level", "{x}" and "a@b" are
            // not.
            if (string.IsNullOrEmpty(value)) return false;
            return !(value.Contains("@") || (value.Contains("{") && value.Contains("}"))
                || value.Contains("Tag.") || value.Contains("Server.") || value.Contains("Client."));
        }

        /// <summary>
        /// Converts a value into what the scene receives: a double, a trimmed string, or null.
        /// Callers drop null instead of sending it.
        /// </summary>
        public static object Normalize(object o) {
            if (o == null) return null;
            // Booleans become 1.0 or 0.0, so on/off links can be driven by bool tags.
            if (o is bool b) return b ? 1.0 : 0.0;
            if (o is double || o is float || o is int || o is long || o is short || o is decimal
                || o is byte || o is uint || o is ulong || o is ushort || o is sbyte) {
                var n = System.Convert.ToDouble(o, CultureInfo.InvariantCulture);
                // Numeric types go through double. NaN and infinity map to null and are therefore
                // never pushed.
                return double.IsNaN(n) || double.IsInfinity(n) ? (object)null : n;
            }
            var s = (System.Convert.ToString(o, CultureInfo.InvariantCulture) ?? "").Trim();
            // One pair of surrounding double quotes is stripped, so " \"2.5\" " trims and unquotes
            // to 2.5 on the next line.
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
            // NumberStyles.Float allows no thousands separator, so "1,5" fails to parse and is
            // returned as the string "1,5".
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            if (string.Equals(s, "true", System.StringComparison.OrdinalIgnoreCase)) return 1.0;
            if (string.Equals(s, "false", System.StringComparison.OrdinalIgnoreCase)) return 0.0;
            // Any other text, such as a view name, passes through as a trimmed string; "TRUE" and
            // "false" become 1.0 and 0.0 just above.
            return s;
        }

        /// <summary>
        /// There is no change tracking here, so every literal input is sent on each call. Output
        /// links and reference-valued inputs are skipped, and an empty dictionary is not pushed.
        /// </summary>
        public void ApplyStatic() {
            var dict = new Dictionary<string, object>();
            foreach (var L in _links()) {
                if (L.Kind != LinkKind.Input) continue;
                var v = L.Get();
                if (!IsStaticValue(v)) continue;
                var n = Normalize(v);
                if (n != null) dict[L.Key] = n;
            }
            if (dict.Count > 0) _host.Push(dict);
        }

        /// <summary>
        /// Sends a single key and skips the literal check, so any value can be pushed this way.
        /// </summary>
        public void SetValue(string key, object value) => _host.Push(new Dictionary<string, object> { { key, Normalize(value) } });

        /// <summary>
        /// If WK.UntokenizeObjectName throws, the raw link is used, trimmed, with null turned into
        /// "".
        /// </summary>
        private static string Untoken(string link) { try { return WK.UntokenizeObjectName(link).Trim(); } catch { return (link ?? "").Trim(); } }

        /// <summary>Resolves a link to a reference that can be written: an object reference, else an expression.</summary>
        private static ObjectReference ObjectRef(string link) {
            // Blank and literal links yield no target. Otherwise an object reference is tried
            // first, with a parsed expression as the fallback.
            if (string.IsNullOrWhiteSpace(link) || IsStaticValue(link)) return null;
            var t = Untoken(link);
            return ObjectReference.ParseObject(t) ?? ObjectReference.ParseExpression(t, null);
        }

        /// <summary>
        /// The host is resumed and the literals are pushed before any live value is read. Inputs
        /// are parsed as trimmed expressions without untokenizing, while outputs go through
        /// ObjectRef.
        /// </summary>
        public void StartRuntime(TKAsyncAction handler) {
            _host.Resume();
            ApplyStatic();
            foreach (var L in _links()) {
                var raw = L.Get();
                if (L.Kind == LinkKind.Input) {
                    if (string.IsNullOrWhiteSpace(raw) || IsStaticValue(raw)) continue;
                    L.Run = ObjectReference.ParseExpression(raw.Trim(), null);
                    // Registration is skipped while WK.IsUpdatingReport is true. The handler is
                    // still queued below, so values are still read once.
                    if (!WK.IsUpdatingReport && L.Run != null) L.Run.RegisterEvent(handler);
                } else {
                    L.Target = ObjectRef(raw);
                }
            }
            // Set only after every link is resolved, so scene messages that arrive during
            // resolution are ignored rather than written to half-built targets.
            _runtime = true;
            ObjectReference.AddEventToExecute(handler);
        }

        /// <summary>
        /// Inputs are awaited one at a time in link order, and the whole pass ends up as at most
        /// one push.
        /// </summary>
        public async Task HandleTagEvent() {
            try {
                // All values are collected and pushed once at the end, so an exception while
                // reading one link means nothing from this pass reaches the scene. LastIn is only
                // set after the push, so the next pass sends those values.
                var dict = new Dictionary<string, object>();
                var sent = new Dictionary<SceneLink, object>();
                foreach (var L in _links()) {
                    if (L.Kind != LinkKind.Input || L.Run == null) continue;
                    var n = Normalize(await L.Run.GetValueAsync());
                    // For example, if LastIn holds a boxed 10.0 and the tag still reads 10, Equals
                    // is true and nothing is sent. A null result neither sends nor clears LastIn.
                    if (n != null && !Equals(n, L.LastIn)) { sent[L] = n; dict[L.Key] = n; }
                }
                if (dict.Count > 0) _host.Push(dict);
                foreach (var s in sent) s.Key.LastIn = s.Value;
            } catch (System.Exception x) { WK.ExceptionLog(x); }
        }

        /// <summary>
        /// The expected format is type|a|b. At most three parts are split off, so b may itself
        /// contain '|'.
        /// </summary>
        private void OnMessage(string msg) {
            if (string.IsNullOrEmpty(msg)) return;
            var parts = msg.Split(new[] { '|' }, 3);
            var type = parts[0];
            var a = parts.Length > 1 ? parts[1] : "";
            var b = parts.Length > 2 ? parts[2] : "";
            try {
                switch (type) {
                    // For example, "out|truck1X=12.5;shipDraft=8" writes 12.5 and 8.0 to the
                    // matching output targets. Only outputs whose key matches are written.
                    case "out":
                        if (!_runtime) break;
                        foreach (var kv in a.Split(';')) {
                            var eq = kv.IndexOf('=');
                            // Pairs with no '=', or with an empty key (such as "=5"), are skipped.
                            if (eq <= 0) continue;
                            var key = kv.Substring(0, eq); var val = kv.Substring(eq + 1);
                            foreach (var L in _links()) {
                                if (L.Kind != LinkKind.Output || L.Key != key || L.Target == null) continue;
                                // Values are compared as raw strings before Normalize, so "8" and
                                // "8.0" count as different and both are written.
                                if (L.LastOut == val) continue;
                                L.LastOut = val; _ = WriteAsync(L.Target, Normalize(val));
                            }
                        }
                        break;
                    case "select":
                        if (!_runtime) break;
                        foreach (var L in _links()) {
                            // The selection text a is written as-is, without Normalize, to every
                            // output keyed "selected".
                            if (L.Kind == LinkKind.Output && L.Key == "selected" && L.Target != null) _ = WriteAsync(L.Target, a);
                        }
                        break;
                    // Lets the scene write back through an input link: "write|hour|14" sends 14.0
                    // to whatever the hour link references. Literal input links resolve to no
                    // target, so nothing is written.
                    case "write":
                        if (!_runtime) break;
                        foreach (var L in _links()) {
                            if (L.Kind != LinkKind.Input || L.Key != a) continue;
                            if (L.Target == null) L.Target = ObjectRef(L.Get());
                            if (L.Target != null) _ = WriteAsync(L.Target, Normalize(b));
                        }
                        break;
                    // This case is handled even while the runtime is stopped.
                    case "error": WK.ExceptionLog(new System.Exception("Demo3D scene: " + a)); break;
                }
            } catch (System.Exception x) { WK.ExceptionLog(x); }
        }

        /// <summary>
        /// Writes are started without awaiting. Exceptions are logged here, so none are left
        /// unobserved.
        /// </summary>
        private static async Task WriteAsync(ObjectReference r, object value) {
            try { await r.SetValueAsync(value); } catch (System.Exception e) { WK.ExceptionLog(e); }
        }

        public void Dispose() {
            // Cleared first, so scene messages arriving during teardown are dropped.
            _runtime = false;
            foreach (var L in _links()) {
                WK.Dispose(ref L.Run); L.Run = null;
                WK.Dispose(ref L.Target); L.Target = null;
                // Clearing the change-tracking values makes a later StartRuntime push and write
                // every value again.
                L.LastOut = null; L.LastIn = null;
            }
            // The host is shut down only after every link's references are released.
            _host.Shutdown();
        }

        #region Labels, tokens, clipboard and save

        public void GetLabels(object symbol) {
            foreach (var L in _links()) WK.GetLabel(symbol, L.Get(), L.Type);
        }
        public void ResolveLabels(object symbol) {
            // v is passed by ref, and whatever WK.ResolveLabel leaves in it is stored back through
            // Set, without notification or a push.
            foreach (var L in _links()) { var v = L.Get(); WK.ResolveLabel(symbol, ref v, L.Type); L.Set(v); }
        }
        public void GetTokens(object symbol) {
            foreach (var L in _links()) WK.GetTokens(symbol, L.Get(), L.Type);
        }
        /// <summary>
        /// Set skips the property setters, so ApplyStatic is called here to send any literals that
        /// the token replacement produced.
        /// </summary>
        public void ApplyTokens(object symbol) {
            foreach (var L in _links()) L.Set(WK.ApplyTokens(symbol, L.Get(), L.Type));
            ApplyStatic();
        }
        /// <summary>
        /// Each link string, outputs included, is replaced by what the matching WK clipboard call
        /// returns for it.
        /// </summary>
        public void OnStartClipboardCopy() {
            foreach (var L in _links()) L.Set(WK.OnStartClipboardCopy(L.Get()));
        }
        public void OnFinishClipboardCopy() {
            foreach (var L in _links()) L.Set(WK.OnFinishClipboardCopy(L.Get()));
        }
        public void OnFinishClipboardPaste() {
            foreach (var L in _links()) L.Set(WK.OnFinishClipboardPaste(L.Get()));
        }
        /// <summary>
        /// Both clipboard-copy steps are applied to the links before the save starts, so the
        /// strings saved below are the ones those calls produced.
        /// </summary>
        public void OnSave(int displayId, object el) {
            OnStartClipboardCopy(); OnFinishClipboardCopy();
            WK.SaveHelper.SaveStart(displayId, el);
            // Each link is saved under its Name (for example "HourOfDay" or "Truck1XTag"), not
            // under its scene key.
            foreach (var L in _links()) WK.SaveHelper.SaveLink(L.Get(), L.Name);
        }

        #endregion
    }
}
