/*
 * A WPF user control that shows one fixed 3D scene and exposes the scene's inputs and tag
 * writebacks as string properties. The constructor builds one SceneLink per property over its
 * backing field, hands the links and a scene host to a SceneBridge, and places the host's view as
 * content, pushing static values straight away. Each data-link setter pushes all static values
 * again, while writeback setters only store text, which is read when StartRuntime resolves
 * targets. Runtime, label, token, clipboard and save calls all delegate to the bridge, which reads
 * the same links array.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using T.Toolkit;
using T.Toolkit.Wpf;

namespace T.Portable.Controls
{
    /// <summary>
    /// Implements the portable-control, disposal, change-notification and HTML5 dependency
    /// interfaces, and most members forward to _bridge.
    /// </summary>
    public class TRefinery3DView : System.Windows.Controls.UserControl, IPortableControl, IDisposable, INotifyPropertyChanged, IHTML5ControlDependencies
    {
        /// <summary>
        /// These three constants are only passed to the scene host constructor.
        /// </summary>
        private const string SceneName = "refinery";
        private const string SceneTitle = "Refinery 3D";
        private const string PreviewUri = "pack://application:,,,/T.Portable.Controls.TRefinery3DView;component/Preview.jpg";

        /// <summary>
        /// Created once in the constructor and shared by every delegating member.
        /// </summary>
        private readonly SceneBridge _bridge;
        /// <summary>
        /// The single array the bridge reads through its delegate; it is built once, so changing
        /// which properties are linked means editing BuildLinks.
        /// </summary>
        private readonly SceneLink[] _links;
        /// <summary>
        /// Guards EndInit so the toolkit initialization runs once even if EndInit is called again.
        /// </summary>
        private bool endInitAlreadyRun = false;

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyDesignPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Raises PropertyChanged only in design mode, so at runtime the setters change fields
            // without notification.
            if (WK.IsDesignMode) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // data links
        private string _hourOfDayLink = "10";
        /// <summary>
        /// Data-link fields hold expressions or literal values, and each initializer equals its
        /// property's DefaultValue attribute. Numeric defaults count as static and are pushed by
        /// the constructor, while the empty View and Modes defaults are skipped by ApplyStatic.
        /// </summary>
        private string _autoRotateLink = "0";
        private string _viewLink = "";
        private string _modesLink = "";
        private string _feedRateLink = "420";
        private string _furnaceTempLink = "365";
        private string _columnTopTempLink = "118";
        private string _columnBottomTempLink = "345";
        private string _columnPressureLink = "1.4";
        private string _tank1LevelLink = "68";
        private string _tank2LevelLink = "41";
        private string _tank3LevelLink = "55";
        private string _valve1Link = "1";
        private string _valve2Link = "1";
        private string _valve3Link = "1";
        private string _valve4Link = "1";
        private string _pump1Link = "1";
        private string _pump2Link = "1";
        private string _flareLink = "0";

        // config
        private bool _showPanels = true;

        // tag writebacks
        private string _feedFlowTag = "";
        /// <summary>
        /// Writeback fields start empty, so ObjectRef resolves no target and scene outputs are not
        /// written until a tag is set.
        /// </summary>
        private string _naphthaFlowTag = "";
        private string _residueFlowTag = "";
        private string _selectedTag = "";

        public TRefinery3DView()
        {
            // Sets both minimums to 40 in one chained assignment.
            MinWidth = MinHeight = 40;

            // BuildLinks pairs each backing field with a scene key through Get and Set closures:
            // inputs carry Expression or ObjectOrString field types, and the four writebacks carry
            // Float. It runs before the bridge is created because the bridge's delegate returns
            // this array.
            _links = BuildLinks();

            // The host receives the scene name, title and preview image path, and its view becomes
            // this control's content below.
            var host = new SceneHostWpf(SceneName, SceneTitle, PreviewUri);
            _bridge = new SceneBridge(host, () => _links);

            Content = _bridge.View;
            // ShowPanels is not a SceneLink, so it is pushed here directly and is untouched by the
            // label, token and save hooks; the default true sends showPanels = 1.0.
            _bridge.SetValue("showPanels", _showPanels ? 1d : 0d);
            // Sends every static data link once, so the scene shows the initializer values before
            // any runtime start.
            _bridge.ApplyStatic();
        }

        public override void EndInit()
        {
            // base.EndInit runs on every call; only the toolkit step is guarded.
            base.EndInit();
            if (endInitAlreadyRun) return;
            endInitAlreadyRun = true;
            WK.EndInit(this);
        }

        /// <summary>
        /// Keeps the scene view, which the constructor assigns to Content, out of serialized
        /// content.
        /// </summary>
        public override bool ShouldSerializeContent() => false;

        // ---- field-type probes ----------------------------------------------------------
        public EditInfo ExpressionField { get => EditInfo.FactoryExpression; }
        /// <summary>
        /// Read-only probes that return fixed EditInfo factory values and hold no state.
        /// </summary>
        public EditInfo ObjectField { get => EditInfo.FactoryObject; }
        public EditInfo ObjectOrStringField { get => EditInfo.FactoryObjectOrString; }

        // ---- Data links ------------------------------------------------------------------
        [DefaultValue("10")] public string HourOfDayLink
        { get { return _hourOfDayLink; } set { if (_hourOfDayLink == value) return; _hourOfDayLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        /// <summary>
        /// Each data-link setter returns early on an equal value, stores null as empty, notifies in
        /// design mode, and then pushes every static link again, not just this one. For example,
        /// setting FurnaceTempLink to "380" sends furnaceTemp = 380.0 along with the others.
        /// Setting it to "Tag.Furnace" makes it non-static, so it is skipped and the scene keeps
        /// its previous value until a runtime subscription delivers one.
        /// </summary>
        [DefaultValue("0")] public string AutoRotateLink
        { get { return _autoRotateLink; } set { if (_autoRotateLink == value) return; _autoRotateLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        /// <summary>
        /// View and Modes take object-or-string values; the empty default sends nothing for these
        /// keys.
        /// </summary>
        [DefaultValue("")] public string ViewLink
        { get { return _viewLink; } set { if (_viewLink == value) return; _viewLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        [DefaultValue("")] public string ModesLink
        { get { return _modesLink; } set { if (_modesLink == value) return; _modesLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        [DefaultValue("420")] public string FeedRateLink
        { get { return _feedRateLink; } set { if (_feedRateLink == value) return; _feedRateLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        [DefaultValue("365")] public string FurnaceTempLink
        { get { return _furnaceTempLink; } set { if (_furnaceTempLink == value) return; _furnaceTempLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        [DefaultValue("118")] public string ColumnTopTempLink
        { get { return _columnTopTempLink; } set { if (_columnTopTempLink == value) return; _columnTopTempLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        [DefaultValue("345")] public string ColumnBottomTempLink
        { get { return _columnBottomTempLink; } set { if (_columnBottomTempLink == value) return; _columnBottomTempLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        /// <summary>
        /// Parsed with invariant culture, so "1.4" is sent as 1.4 on any locale.
        /// </summary>
        [DefaultValue("1.4")] public string ColumnPressureLink
        { get { return _columnPressureLink; } set { if (_columnPressureLink == value) return; _columnPressureLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        [DefaultValue("68")] public string Tank1LevelLink
        { get { return _tank1LevelLink; } set { if (_tank1LevelLink == value) return; _tank1LevelLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        [DefaultValue("41")] public string Tank2LevelLink
        { get { return _tank2LevelLink; } set { if (_tank2LevelLink == value) return; _tank2LevelLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        [DefaultValue("55")] public string Tank3LevelLink
        { get { return _tank3LevelLink; } set { if (_tank3LevelLink == value) return; _tank3LevelLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        /// <summary>
        /// Valve, pump and flare links default to "1" or "0", which Normalize sends as 1.0 or 0.0.
        /// </summary>
        [DefaultValue("1")] public string Valve1Link
        { get { return _valve1Link; } set { if (_valve1Link == value) return; _valve1Link = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        [DefaultValue("1")] public string Valve2Link
        { get { return _valve2Link; } set { if (_valve2Link == value) return; _valve2Link = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        [DefaultValue("1")] public string Valve3Link
        { get { return _valve3Link; } set { if (_valve3Link == value) return; _valve3Link = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        [DefaultValue("1")] public string Valve4Link
        { get { return _valve4Link; } set { if (_valve4Link == value) return; _valve4Link = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        [DefaultValue("1")] public string Pump1Link
        { get { return _pump1Link; } set { if (_pump1Link == value) return; _pump1Link = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        [DefaultValue("1")] public string Pump2Link
        { get { return _pump2Link; } set { if (_pump2Link == value) return; _pump2Link = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }
        [DefaultValue("0")] public string FlareLink
        { get { return _flareLink; } set { if (_flareLink == value) return; _flareLink = value ?? ""; NotifyDesignPropertyChanged(); _bridge?.ApplyStatic(); } }

        // ---- Config ----------------------------------------------------------------------
        [DefaultValue(true)] public bool ShowPanels
        { get { return _showPanels; } set { if (_showPanels == value) return; _showPanels = value; NotifyDesignPropertyChanged(); _bridge?.SetValue("showPanels", value ? 1d : 0d); } }

        // ---- Writebacks ------------------------------------------------------------------
        [DefaultValue("")] public string FeedFlowTag
        { get { return _feedFlowTag; } set { _feedFlowTag = value ?? ""; NotifyDesignPropertyChanged(); } }
        /// <summary>
        /// Writeback setters have no equality check and push nothing. The text is read only when
        /// StartRuntime resolves the target, so a change made after the start takes effect at the
        /// next start, and a value with no sigil yields no target.
        /// </summary>
        [DefaultValue("")] public string NaphthaFlowTag
        { get { return _naphthaFlowTag; } set { _naphthaFlowTag = value ?? ""; NotifyDesignPropertyChanged(); } }
        [DefaultValue("")] public string ResidueFlowTag
        { get { return _residueFlowTag; } set { _residueFlowTag = value ?? ""; NotifyDesignPropertyChanged(); } }
        /// <summary>
        /// SelectedTag is the output keyed "selected", so it receives both out pairs with that key
        /// and select messages.
        /// </summary>
        [DefaultValue("")] public string SelectedTag
        { get { return _selectedTag; } set { _selectedTag = value ?? ""; NotifyDesignPropertyChanged(); } }

        // ---- links built for the bridge ---------------------------------------------------
        private SceneLink[] BuildLinks()
            => new[]
            {
                new SceneLink { Name = "HourOfDay",       Key = "hour",        Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _hourOfDayLink,       Set = v => _hourOfDayLink = v ?? "" },
                new SceneLink { Name = "AutoRotate",      Key = "autoRotate",  Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _autoRotateLink,      Set = v => _autoRotateLink = v ?? "" },
                new SceneLink { Name = "View",            Key = "view",        Kind = LinkKind.Input,  Type = eFieldTypeTk.ObjectOrString, Get = () => _viewLink,          Set = v => _viewLink = v ?? "" },
                new SceneLink { Name = "Modes",           Key = "modes",       Kind = LinkKind.Input,  Type = eFieldTypeTk.ObjectOrString, Get = () => _modesLink,         Set = v => _modesLink = v ?? "" },
                new SceneLink { Name = "FeedRate",        Key = "feedRate",       Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _feedRateLink,       Set = v => _feedRateLink = v ?? "" },
                new SceneLink { Name = "FurnaceTemp",     Key = "furnaceTemp",    Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _furnaceTempLink,    Set = v => _furnaceTempLink = v ?? "" },
                new SceneLink { Name = "ColumnTopTemp",   Key = "columnTopTemp",  Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _columnTopTempLink,  Set = v => _columnTopTempLink = v ?? "" },
                new SceneLink { Name = "ColumnBottomTemp",Key = "columnBottomTemp",Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _columnBottomTempLink, Set = v => _columnBottomTempLink = v ?? "" },
                new SceneLink { Name = "ColumnPressure",  Key = "columnPressure", Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _columnPressureLink,  Set = v => _columnPressureLink = v ?? "" },
                new SceneLink { Name = "Tank1Level",      Key = "tank1Level",     Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _tank1LevelLink,     Set = v => _tank1LevelLink = v ?? "" },
                new SceneLink { Name = "Tank2Level",      Key = "tank2Level",     Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _tank2LevelLink,     Set = v => _tank2LevelLink = v ?? "" },
                new SceneLink { Name = "Tank3Level",      Key = "tank3Level",     Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _tank3LevelLink,     Set = v => _tank3LevelLink = v ?? "" },
                new SceneLink { Name = "Valve1",          Key = "valve1",         Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _valve1Link,         Set = v => _valve1Link = v ?? "" },
                new SceneLink { Name = "Valve2",          Key = "valve2",         Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _valve2Link,         Set = v => _valve2Link = v ?? "" },
                new SceneLink { Name = "Valve3",          Key = "valve3",         Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _valve3Link,         Set = v => _valve3Link = v ?? "" },
                new SceneLink { Name = "Valve4",          Key = "valve4",         Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _valve4Link,         Set = v => _valve4Link = v ?? "" },
                new SceneLink { Name = "Pump1",           Key = "pump1",          Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _pump1Link,          Set = v => _pump1Link = v ?? "" },
                new SceneLink { Name = "Pump2",           Key = "pump2",          Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _pump2Link,          Set = v => _pump2Link = v ?? "" },
                new SceneLink { Name = "Flare",           Key = "flare",          Kind = LinkKind.Input,  Type = eFieldTypeTk.Expression,   Get = () => _flareLink,          Set = v => _flareLink = v ?? "" },
                new SceneLink { Name = "FeedFlowTag",     Key = "feedFlow",       Kind = LinkKind.Output, Type = eFieldTypeTk.Float,        Get = () => _feedFlowTag,        Set = v => _feedFlowTag = v ?? "" },
                new SceneLink { Name = "NaphthaFlowTag",  Key = "naphthaFlow",    Kind = LinkKind.Output, Type = eFieldTypeTk.Float,        Get = () => _naphthaFlowTag,     Set = v => _naphthaFlowTag = v ?? "" },
                new SceneLink { Name = "ResidueFlowTag",  Key = "residueFlow",    Kind = LinkKind.Output, Type = eFieldTypeTk.Float,        Get = () => _residueFlowTag,     Set = v => _residueFlowTag = v ?? "" },
                new SceneLink { Name = "SelectedTag",     Key = "selected",       Kind = LinkKind.Output, Type = eFieldTypeTk.Float,        Get = () => _selectedTag,        Set = v => _selectedTag = v ?? "" },
            };

        // ---- runtime ---------------------------------------------------------------------
        public void StartRuntime()
        {
            // Passes HandleTagEvent as the handler the bridge registers on each data-link
            // subscription.
            _bridge.StartRuntime(HandleTagEvent);
        }
        /// <summary>
        /// The bridge pushes only changed, non-null values, and the returned task completes
        /// normally even after a failure, because the exception is logged.
        /// </summary>
        public Task HandleTagEvent() => _bridge.HandleTagEvent();
        public void Dispose()
        {
            // Releases link subscriptions and targets, clears change detection, and shuts the host
            // down.
            _bridge.Dispose();
        }

        /// <summary>
        /// Script files reported through the HTML5 dependency interface; the control reports no
        /// stylesheets.
        /// </summary>
        public string[] ControlDataJS => new[] { "Libraries/Demo3D/three.min.js", "Libraries/Demo3D/fx3d-core.js", "Libraries/Demo3D/scene-refinery.js" };
        public string[] ControlDataCSS => new string[0];

        /// <summary>
        /// Static, so the icon is available without creating a control.
        /// </summary>
        public static byte[] GetIconImage() => WK.GetImageFromUri("pack://application:,,,/T.Portable.Controls.TRefinery3DView;component/TRefinery3DView.png");
        /// <summary>
        /// Creates a new config control on each call.
        /// </summary>
        public IControlConfig GetConfigControl() => new TRefinery3DViewConfig();

        /// <summary>
        /// The control has no strings beyond its links, so both string hooks do nothing.
        /// </summary>
        public void GetStrings(object replaceControl) { /* no extra user strings */ }
        public void ApplyStrings(object replaceControl) { /* no extra user strings */ }

        /// <summary>
        /// Label and token hooks run over every link, inputs and writebacks alike, and ApplyTokens
        /// also re-pushes static values.
        /// </summary>
        public void GetLabels(object symbol) => _bridge.GetLabels(symbol);
        public void ResolveLabels(object symbol) => _bridge.ResolveLabels(symbol);
        public void GetTokens(object symbol) => _bridge.GetTokens(symbol);
        public void ApplyTokens(object symbol) => _bridge.ApplyTokens(symbol);
        /// <summary>
        /// Clipboard hooks rewrite each stored link string through the link Set closures, so no
        /// design-mode PropertyChanged is raised.
        /// </summary>
        public void OnStartClipboardCopy() => _bridge.OnStartClipboardCopy();
        public void OnFinishClipboardCopy() => _bridge.OnFinishClipboardCopy();
        public void OnFinishClipboardPaste() => _bridge.OnFinishClipboardPaste();
        /// <summary>
        /// Saving first runs the copy start and finish steps over the links, then saves each one
        /// under its link Name, such as "FeedFlowTag".
        /// </summary>
        public void OnSave(int displayId, object el) => _bridge.OnSave(displayId, el);
    }
}
