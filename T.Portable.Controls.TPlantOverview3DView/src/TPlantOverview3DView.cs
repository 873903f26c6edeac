/*
 * A WPF control that shows a 3D plant scene through an ISceneHost and connects its string-valued
 * link properties to keys in that scene. Each property field is wrapped by a SceneLink whose Get
 * and Set closures read and write the field, and SceneBridge walks these links every time it needs
 * them. Input links holding literal text are normalized and pushed to the host at construction and
 * after each input-link change. At runtime, input expressions become ObjectReferences whose change
 * events push fresh values, while output links resolve to targets that the host's "out", "select"
 * and "write" messages write to. Design-time passes for labels, tokens, clipboard and save run
 * over all the links through the bridge.
 */
namespace T.Portable.Controls
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Windows;
  using System.Windows.Controls;
  using T.Toolkit;
  using T.Toolkit.Wpf;

  /// <summary>
  /// The control holds link strings and hands every lifecycle, label, token, clipboard and save
  /// call to its SceneBridge.
  /// </summary>
  public class TPlantOverview3DView : UserControl, IPortableControl, IDisposable, System.ComponentModel.INotifyPropertyChanged, IHTML5ControlDependencies
  {
    const string SceneName = "plant";
    const string SceneTitle = "Energy Hub 3D";
    const string PreviewUri = "pack://application:,,,/T.Portable.Controls.TPlantOverview3DView;component/Preview.jpg";

    /// <summary>
    /// Owns the host and its view; every interface method below that reaches the scene goes through
    /// it.
    /// </summary>
    readonly SceneBridge _bridge;
    /// <summary>
    /// Built once in the constructor. The closures act on the fields below, so the bridge always
    /// reads current property values without copying them.
    /// </summary>
    readonly SceneLink[] _links;
    /// <summary>
    /// Ensures WK.EndInit runs only on the first EndInit call, even if EndInit is called again.
    /// </summary>
    bool endInitAlreadyRun = false;

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// PropertyChanged is raised only in design mode; at runtime the property setters raise no
    /// event.
    /// </summary>
    public void NotifyDesignPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
      if (WK.IsDesignMode)
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Each link value is either a literal, such as "10", which is pushed at once, or an
    /// expression, which is resolved only in StartRuntime. The initial values match the
    /// DefaultValue attributes.
    /// </summary>
    string _hourOfDayLink = "10";
    string _autoRotateLink = "0";
    string _viewLink = "";
    string _modesLink = "";
    string _windSpeedLink = "9";
    string _wellRateLink = "100";
    string _shipLoadingLink = "1";
    string _flareOnLink = "1";
    string _turbinesRunningLink = "1";
    string _trucksRunningLink = "1";
    string _showOffshoreLink = "1";
    string _lightsModeLink = "0";
    string _alarmZoneLink = "";
    bool _showPanels = true;
    string _windPowerTag = "";
    string _solarPowerTag = "";
    string _oilRateTag = "";
    string _shipLoadTag = "";
    string _tank1Tag = "";
    string _tank2Tag = "";
    string _tank3Tag = "";
    string _tank4Tag = "";
    string _selectedTag = "";

    /// <summary>
    /// _links must be assigned before the bridge is built, because the ApplyStatic call at the end
    /// enumerates _links() and would fail on a null array.
    /// </summary>
    public TPlantOverview3DView()
    {
      MinWidth = MinHeight = 40;

      _links = BuildLinks();
      ISceneHost host = new SceneHostWpf(SceneName, SceneTitle, PreviewUri);
      _bridge = new SceneBridge(host, () => _links);
      Content = _bridge.View;

      // showPanels is not one of the SceneLinks, so ApplyStatic never sends it and it is pushed
      // here on its own as 1.0 or 0.0.
      _bridge.SetValue("showPanels", _showPanels ? 1.0 : 0.0);
      _bridge.ApplyStatic();
    }

    /// <summary>
    /// base.EndInit runs on every call, and only the WK.EndInit step is guarded.
    /// </summary>
    public override void EndInit()
    {
      base.EndInit();
      if (endInitAlreadyRun)
        return;
      endInitAlreadyRun = true;
      WK.EndInit(this);
    }

    /// <summary>
    /// Content is the host view built in the constructor, so it is kept out of serialization.
    /// </summary>
    public override bool ShouldSerializeContent() => false;

    public EditInfo ExpressionField => EditInfo.FactoryExpression;
    public EditInfo ObjectField => EditInfo.FactoryObject;
    public EditInfo ObjectOrStringField => EditInfo.FactoryObjectOrString;

    /// <summary>
    /// Every input-link setter follows the same pattern: an unchanged value returns early, null is
    /// stored as "", and ApplyStatic re-sends all static inputs, not only this one. For example,
    /// setting "Tag.Hour" is not static, so nothing is sent for hour and the scene keeps the last
    /// hour it received until runtime reads the expression.
    /// </summary>
    [System.ComponentModel.DefaultValue("10")]
    public string HourOfDayLink
    {
      get => _hourOfDayLink;
      set
      {
        if (_hourOfDayLink == value)
          return;
        _hourOfDayLink = value ?? "";
        NotifyDesignPropertyChanged(nameof(HourOfDayLink));
        _bridge?.ApplyStatic();
      }
    }

    [System.ComponentModel.DefaultValue("0")]
    public string AutoRotateLink
    {
      get => _autoRotateLink;
      set
      {
        if (_autoRotateLink == value)
          return;
        _autoRotateLink = value ?? "";
        NotifyDesignPropertyChanged(nameof(AutoRotateLink));
        _bridge?.ApplyStatic();
      }
    }

    [System.ComponentModel.DefaultValue("")]
    public string ViewLink
    {
      get => _viewLink;
      set
      {
        if (_viewLink == value)
          return;
        _viewLink = value ?? "";
        NotifyDesignPropertyChanged(nameof(ViewLink));
        _bridge?.ApplyStatic();
      }
    }

    [System.ComponentModel.DefaultValue("")]
    public string ModesLink
    {
      get => _modesLink;
      set
      {
        if (_modesLink == value)
          return;
        _modesLink = value ?? "";
        NotifyDesignPropertyChanged(nameof(ModesLink));
        _bridge?.ApplyStatic();
      }
    }

    [System.ComponentModel.DefaultValue("9")]
    public string WindSpeedLink
    {
      get => _windSpeedLink;
      set
      {
        if (_windSpeedLink == value)
          return;
        _windSpeedLink = value ?? "";
        NotifyDesignPropertyChanged(nameof(WindSpeedLink));
        _bridge?.ApplyStatic();
      }
    }

    [System.ComponentModel.DefaultValue("100")]
    public string WellRateLink
    {
      get => _wellRateLink;
      set
      {
        if (_wellRateLink == value)
          return;
        _wellRateLink = value ?? "";
        NotifyDesignPropertyChanged(nameof(WellRateLink));
        _bridge?.ApplyStatic();
      }
    }

    [System.ComponentModel.DefaultValue("1")]
    public string ShipLoadingLink
    {
      get => _shipLoadingLink;
      set
      {
        if (_shipLoadingLink == value)
          return;
        _shipLoadingLink = value ?? "";
        NotifyDesignPropertyChanged(nameof(ShipLoadingLink));
        _bridge?.ApplyStatic();
      }
    }

    [System.ComponentModel.DefaultValue("1")]
    public string FlareOnLink
    {
      get => _flareOnLink;
      set
      {
        if (_flareOnLink == value)
          return;
        _flareOnLink = value ?? "";
        NotifyDesignPropertyChanged(nameof(FlareOnLink));
        _bridge?.ApplyStatic();
      }
    }

    [System.ComponentModel.DefaultValue("1")]
    public string TurbinesRunningLink
    {
      get => _turbinesRunningLink;
      set
      {
        if (_turbinesRunningLink == value)
          return;
        _turbinesRunningLink = value ?? "";
        NotifyDesignPropertyChanged(nameof(TurbinesRunningLink));
        _bridge?.ApplyStatic();
      }
    }

    [System.ComponentModel.DefaultValue("1")]
    public string TrucksRunningLink
    {
      get => _trucksRunningLink;
      set
      {
        if (_trucksRunningLink == value)
          return;
        _trucksRunningLink = value ?? "";
        NotifyDesignPropertyChanged(nameof(TrucksRunningLink));
        _bridge?.ApplyStatic();
      }
    }

    [System.ComponentModel.DefaultValue("1")]
    public string ShowOffshoreLink
    {
      get => _showOffshoreLink;
      set
      {
        if (_showOffshoreLink == value)
          return;
        _showOffshoreLink = value ?? "";
        NotifyDesignPropertyChanged(nameof(ShowOffshoreLink));
        _bridge?.ApplyStatic();
      }
    }

    [System.ComponentModel.DefaultValue("0")]
    public string LightsModeLink
    {
      get => _lightsModeLink;
      set
      {
        if (_lightsModeLink == value)
          return;
        _lightsModeLink = value ?? "";
        NotifyDesignPropertyChanged(nameof(LightsModeLink));
        _bridge?.ApplyStatic();
      }
    }

    [System.ComponentModel.DefaultValue("")]
    public string AlarmZoneLink
    {
      get => _alarmZoneLink;
      set
      {
        if (_alarmZoneLink == value)
          return;
        _alarmZoneLink = value ?? "";
        NotifyDesignPropertyChanged(nameof(AlarmZoneLink));
        _bridge?.ApplyStatic();
      }
    }

    /// <summary>
    /// Pushed straight through SetValue because showPanels has no SceneLink.
    /// </summary>
    [System.ComponentModel.DefaultValue(true)]
    public bool ShowPanels
    {
      get => _showPanels;
      set
      {
        if (_showPanels == value)
          return;
        _showPanels = value;
        NotifyDesignPropertyChanged(nameof(ShowPanels));
        _bridge?.SetValue("showPanels", value ? 1.0 : 0.0);
      }
    }

    /// <summary>
    /// Output-link setters do no equality check and send nothing to the scene. The bridge reads
    /// these strings only in StartRuntime, to resolve the targets that scene messages write to.
    /// </summary>
    [System.ComponentModel.DefaultValue("")]
    public string WindPowerTag
    {
      get => _windPowerTag;
      set
      {
        _windPowerTag = value ?? "";
        NotifyDesignPropertyChanged(nameof(WindPowerTag));
      }
    }

    [System.ComponentModel.DefaultValue("")]
    public string SolarPowerTag
    {
      get => _solarPowerTag;
      set
      {
        _solarPowerTag = value ?? "";
        NotifyDesignPropertyChanged(nameof(SolarPowerTag));
      }
    }

    [System.ComponentModel.DefaultValue("")]
    public string OilRateTag
    {
      get => _oilRateTag;
      set
      {
        _oilRateTag = value ?? "";
        NotifyDesignPropertyChanged(nameof(OilRateTag));
      }
    }

    [System.ComponentModel.DefaultValue("")]
    public string ShipLoadTag
    {
      get => _shipLoadTag;
      set
      {
        _shipLoadTag = value ?? "";
        NotifyDesignPropertyChanged(nameof(ShipLoadTag));
      }
    }

    [System.ComponentModel.DefaultValue("")]
    public string Tank1Tag
    {
      get => _tank1Tag;
      set
      {
        _tank1Tag = value ?? "";
        NotifyDesignPropertyChanged(nameof(Tank1Tag));
      }
    }

    [System.ComponentModel.DefaultValue("")]
    public string Tank2Tag
    {
      get => _tank2Tag;
      set
      {
        _tank2Tag = value ?? "";
        NotifyDesignPropertyChanged(nameof(Tank2Tag));
      }
    }

    [System.ComponentModel.DefaultValue("")]
    public string Tank3Tag
    {
      get => _tank3Tag;
      set
      {
        _tank3Tag = value ?? "";
        NotifyDesignPropertyChanged(nameof(Tank3Tag));
      }
    }

    [System.ComponentModel.DefaultValue("")]
    public string Tank4Tag
    {
      get => _tank4Tag;
      set
      {
        _tank4Tag = value ?? "";
        NotifyDesignPropertyChanged(nameof(Tank4Tag));
      }
    }

    [System.ComponentModel.DefaultValue("")]
    public string SelectedTag
    {
      get => _selectedTag;
      set
      {
        _selectedTag = value ?? "";
        NotifyDesignPropertyChanged(nameof(SelectedTag));
      }
    }

    /// <summary>
    /// There are 13 Input links and 9 Output links. Key is the name used in scene messages and may
    /// differ from Name: FlareOn uses "flare" and AlarmZone uses "alarmZones". Name is the key
    /// under which OnSave stores the link. Set changes only the field, with no notification and no
    /// push, so the label, token and clipboard passes can rewrite values quietly.
    /// </summary>
    SceneLink[] BuildLinks()
    {
      return new SceneLink[]
      {
        new SceneLink { Name = "HourOfDay", Key = "hour", Kind = LinkKind.Input, Type = eFieldTypeTk.Number,
          Get = () => _hourOfDayLink, Set = v => _hourOfDayLink = v ?? "" },
        new SceneLink { Name = "AutoRotate", Key = "autoRotate", Kind = LinkKind.Input, Type = eFieldTypeTk.Number,
          Get = () => _autoRotateLink, Set = v => _autoRotateLink = v ?? "" },
        new SceneLink { Name = "View", Key = "view", Kind = LinkKind.Input, Type = eFieldTypeTk.String,
          Get = () => _viewLink, Set = v => _viewLink = v ?? "" },
        new SceneLink { Name = "Modes", Key = "modes", Kind = LinkKind.Input, Type = eFieldTypeTk.String,
          Get = () => _modesLink, Set = v => _modesLink = v ?? "" },
        new SceneLink { Name = "WindSpeed", Key = "windSpeed", Kind = LinkKind.Input, Type = eFieldTypeTk.Number,
          Get = () => _windSpeedLink, Set = v => _windSpeedLink = v ?? "" },
        new SceneLink { Name = "WellRate", Key = "wellRate", Kind = LinkKind.Input, Type = eFieldTypeTk.Number,
          Get = () => _wellRateLink, Set = v => _wellRateLink = v ?? "" },
        new SceneLink { Name = "ShipLoading", Key = "shipLoading", Kind = LinkKind.Input, Type = eFieldTypeTk.Number,
          Get = () => _shipLoadingLink, Set = v => _shipLoadingLink = v ?? "" },
        new SceneLink { Name = "FlareOn", Key = "flare", Kind = LinkKind.Input, Type = eFieldTypeTk.Number,
          Get = () => _flareOnLink, Set = v => _flareOnLink = v ?? "" },
        new SceneLink { Name = "TurbinesRunning", Key = "turbinesRunning", Kind = LinkKind.Input, Type = eFieldTypeTk.Number,
          Get = () => _turbinesRunningLink, Set = v => _turbinesRunningLink = v ?? "" },
        new SceneLink { Name = "TrucksRunning", Key = "trucksRunning", Kind = LinkKind.Input, Type = eFieldTypeTk.Number,
          Get = () => _trucksRunningLink, Set = v => _trucksRunningLink = v ?? "" },
        new SceneLink { Name = "ShowOffshore", Key = "showOffshore", Kind = LinkKind.Input, Type = eFieldTypeTk.Number,
          Get = () => _showOffshoreLink, Set = v => _showOffshoreLink = v ?? "" },
        new SceneLink { Name = "LightsMode", Key = "lightsMode", Kind = LinkKind.Input, Type = eFieldTypeTk.Number,
          Get = () => _lightsModeLink, Set = v => _lightsModeLink = v ?? "" },
        new SceneLink { Name = "AlarmZone", Key = "alarmZones", Kind = LinkKind.Input, Type = eFieldTypeTk.String,
          Get = () => _alarmZoneLink, Set = v => _alarmZoneLink = v ?? "" },

        new SceneLink { Name = "WindPowerTag", Key = "windPower", Kind = LinkKind.Output, Type = eFieldTypeTk.Object,
          Get = () => _windPowerTag, Set = v => _windPowerTag = v ?? "" },
        new SceneLink { Name = "SolarPowerTag", Key = "solarPower", Kind = LinkKind.Output, Type = eFieldTypeTk.Object,
          Get = () => _solarPowerTag, Set = v => _solarPowerTag = v ?? "" },
        new SceneLink { Name = "OilRateTag", Key = "oilRate", Kind = LinkKind.Output, Type = eFieldTypeTk.Object,
          Get = () => _oilRateTag, Set = v => _oilRateTag = v ?? "" },
        new SceneLink { Name = "ShipLoadTag", Key = "shipLoad", Kind = LinkKind.Output, Type = eFieldTypeTk.Object,
          Get = () => _shipLoadTag, Set = v => _shipLoadTag = v ?? "" },
        new SceneLink { Name = "Tank1Tag", Key = "tank1", Kind = LinkKind.Output, Type = eFieldTypeTk.Object,
          Get = () => _tank1Tag, Set = v => _tank1Tag = v ?? "" },
        new SceneLink { Name = "Tank2Tag", Key = "tank2", Kind = LinkKind.Output, Type = eFieldTypeTk.Object,
          Get = () => _tank2Tag, Set = v => _tank2Tag = v ?? "" },
        new SceneLink { Name = "Tank3Tag", Key = "tank3", Kind = LinkKind.Output, Type = eFieldTypeTk.Object,
          Get = () => _tank3Tag, Set = v => _tank3Tag = v ?? "" },
        new SceneLink { Name = "Tank4Tag", Key = "tank4", Kind = LinkKind.Output, Type = eFieldTypeTk.Object,
          Get = () => _tank4Tag, Set = v => _tank4Tag = v ?? "" },
        new SceneLink { Name = "SelectedTag", Key = "selected", Kind = LinkKind.Output, Type = eFieldTypeTk.Object,
          Get = () => _selectedTag, Set = v => _selectedTag = v ?? "" }
      };
    }

    /// <summary>
    /// HandleTagEvent is registered both on each input expression and with
    /// ObjectReference.AddEventToExecute.
    /// </summary>
    public void StartRuntime()
    {
      _bridge.StartRuntime(new TKAsyncAction(HandleTagEvent));
    }

    public System.Threading.Tasks.Task HandleTagEvent()
    {
      return _bridge.HandleTagEvent();
    }

    /// <summary>
    /// Releases every resolved reference and shuts down the host through the bridge.
    /// </summary>
    public void Dispose()
    {
      _bridge.Dispose();
    }

    /// <summary>
    /// Script paths for the HTML5 rendering of the same scene.
    /// </summary>
    public string[] ControlDataJS => new[]
    {
      "Libraries/Demo3D/three.min.js",
      "Libraries/Demo3D/fx3d-core.js",
      "Libraries/Demo3D/scene-plant.js"
    };

    public string[] ControlDataCSS => new string[0];

    public static byte[] GetIconImage()
    {
      return WK.GetImageFromUri("pack://application:,,,/T.Portable.Controls.TPlantOverview3DView;component/TPlantOverview3DView.png");
    }

    public IControlConfig GetConfigControl()
    {
      return new TPlantOverview3DViewConfig();
    }

    public void GetStrings(object replaceControl)
    {
    }

    public void ApplyStrings(object replaceControl)
    {
    }

    /// <summary>
    /// These link-wide passes are carried out by the bridge, which calls the WK helper for each
    /// link with that link's field type.
    /// </summary>
    public void GetLabels(object symbol)
    {
      _bridge.GetLabels(symbol);
    }

    public void ResolveLabels(object symbol)
    {
      _bridge.ResolveLabels(symbol);
    }

    public void GetTokens(object symbol)
    {
      _bridge.GetTokens(symbol);
    }

    public void ApplyTokens(object symbol)
    {
      _bridge.ApplyTokens(symbol);
    }

    public void OnStartClipboardCopy()
    {
      _bridge.OnStartClipboardCopy();
    }

    public void OnFinishClipboardCopy()
    {
      _bridge.OnFinishClipboardCopy();
    }

    public void OnFinishClipboardPaste()
    {
      _bridge.OnFinishClipboardPaste();
    }

    public void OnSave(int displayId, object el)
    {
      _bridge.OnSave(displayId, el);
    }
  }

  /// <summary>
  /// Input carries a value from a link into the scene; Output carries a value from the scene out to
  /// a link's target.
  /// </summary>
  internal enum LinkKind
  {
    Input,
    Output
  }

  /// <summary>
  /// One link between a control field and a scene key. Get and Set act on the owning control's
  /// field.
  /// </summary>
  internal sealed class SceneLink
  {
    public string Name;
    public string Key;
    public LinkKind Kind;
    public eFieldTypeTk Type;
    public System.Func<string> Get;
    public System.Action<string> Set;

    /// <summary>
    /// Run is the parsed expression of an input link. Target is the write target of an output link,
    /// and it is also filled lazily for an input link on a "write" message. LastOut holds the last
    /// raw string written from an "out" message, and LastIn holds the last normalized value pushed
    /// for an input.
    /// </summary>
    internal ObjectReference Run;
    internal ObjectReference Target;
    internal string LastOut;
    internal object LastIn;
  }

  /// <summary>
  /// Moves values between the links and the scene host, in both directions, and drives the
  /// design-time passes over the links.
  /// </summary>
  internal sealed class SceneBridge
  {
    readonly ISceneHost _host;
    readonly System.Func<SceneLink[]> _links;
    bool _runtime;

    /// <summary>
    /// The links delegate is called again at each use, not cached. OnMessage receives everything
    /// the host sends back.
    /// </summary>
    public SceneBridge(ISceneHost host, System.Func<SceneLink[]> links)
    {
      _host = host;
      _links = links;
      _host.Message += OnMessage;
    }

    public FrameworkElement View => _host.View;

    public static bool IsStaticValue(string value)
    {
      if (string.IsNullOrEmpty(value)) return false;
      if (value.Contains("@")) return false;
      if (value.Contains("{") && value.Contains("}")) return false;
      if (value.Contains("Tag.") || value.Contains("Server.") || value.Contains("Client.")) return false;
      return true;
    }

    /// <summary>
    /// Turns any value into a double, a string or null. Bool becomes 1.0 or 0.0, and numeric types
    /// become a double, with NaN and infinity becoming null. Other values are trimmed, one pair of
    /// surrounding quotes is removed, and the result is parsed with the invariant culture. For
    /// example, "\"12.5\"" gives 12.5, " TRUE " gives 1.0, and "1,5" stays the string "1,5" because
    /// NumberStyles.Float does not allow thousands separators.
    /// </summary>
    public static object Normalize(object o)
    {
      if (o == null) return null;
      if (o is bool b) return b ? 1.0 : 0.0;
      if (o is double || o is float || o is int || o is long || o is short
          || o is decimal || o is byte || o is uint || o is ulong || o is ushort || o is sbyte)
      {
        double d = System.Convert.ToDouble(o, CultureInfo.InvariantCulture);
        return double.IsNaN(d) || double.IsInfinity(d) ? null : (object)d;
      }
      string s = (System.Convert.ToString(o, CultureInfo.InvariantCulture) ?? "").Trim();
      if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
        s = s.Substring(1, s.Length - 2);
      double dv;
      if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out dv))
        return dv;
      if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return 1.0;
      if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return 0.0;
      return s;
    }

    /// <summary>
    /// Sends all static input values in one push, keyed by scene key. Empty and expression links
    /// are skipped, so an empty ViewLink never clears the scene's view. If nothing qualifies, no
    /// push is made.
    /// </summary>
    public void ApplyStatic()
    {
      var values = new Dictionary<string, object>();
      foreach (SceneLink l in _links())
      {
        if (l.Kind != LinkKind.Input) continue;
        string raw = l.Get();
        if (!IsStaticValue(raw)) continue;
        object v = Normalize(raw);
        if (v != null) values[l.Key] = v;
      }
      if (values.Count > 0) _host.Push(values);
    }

    /// <summary>
    /// Pushes a single key with a normalized value, outside the link table.
    /// </summary>
    public void SetValue(string key, object value)
    {
      _host.Push(new Dictionary<string, object> { { key, Normalize(value) } });
    }

    /// <summary>
    /// If untokenizing throws, the trimmed raw text is used instead, and null becomes "".
    /// </summary>
    static string Untoken(string link)
    {
      try { return WK.UntokenizeObjectName(link).Trim(); }
      catch { return (link ?? "").Trim(); }
    }

    /// <summary>
    /// Returns null for blank or static text, so literal links never get a write target. Otherwise
    /// the text is tried as an object reference first and then as an expression.
    /// </summary>
    static ObjectReference ObjectRef(string link)
    {
      if (string.IsNullOrWhiteSpace(link) || IsStaticValue(link)) return null;
      string n = Untoken(link);
      return ObjectReference.ParseObject(n) ?? ObjectReference.ParseExpression(n, null);
    }

    /// <summary>
    /// The host is resumed and static values are sent before any expression is resolved. Expression
    /// inputs register the handler unless WK.IsUpdatingReport is set, and output links get their
    /// targets, which may be null. _runtime is set only after every link is resolved, so OnMessage
    /// ignores "out", "select" and "write" until then.
    /// </summary>
    public void StartRuntime(TKAsyncAction handler)
    {
      _host.Resume();
      ApplyStatic();
      foreach (SceneLink l in _links())
      {
        string raw = l.Get();
        if (l.Kind == LinkKind.Input)
        {
          if (string.IsNullOrWhiteSpace(raw) || IsStaticValue(raw)) continue;
          l.Run = ObjectReference.ParseExpression(raw.Trim(), null);
          if (!WK.IsUpdatingReport && l.Run != null) l.Run.RegisterEvent(handler);
        }
        else
        {
          l.Target = ObjectRef(raw);
        }
      }
      _runtime = true;
      ObjectReference.AddEventToExecute(handler);
    }

    /// <summary>
    /// Reads each input expression in turn and sends all changed values in one push. A value equal
    /// to LastIn is skipped, and object.Equals compares boxed doubles by value. For example, a
    /// first read of 10 pushes {hour: 10.0}, and a later read of 10 sends nothing. Values that
    /// normalize to null are never sent.
    /// </summary>
    public async System.Threading.Tasks.Task HandleTagEvent()
    {
      try
      {
        var values = new Dictionary<string, object>();
        var sent = new Dictionary<SceneLink, object>();
        foreach (SceneLink l in _links())
        {
          if (l.Kind != LinkKind.Input || l.Run == null) continue;
          object v = Normalize(await l.Run.GetValueAsync());
          if (v == null) continue;
          if (object.Equals(v, l.LastIn)) continue;
          sent[l] = v;
          values[l.Key] = v;
        }
        if (values.Count > 0) _host.Push(values);
        // LastIn changes only once the values are pushed.
        foreach (var s in sent) s.Key.LastIn = s.Value;
      }
      catch (Exception ex)
      {
        // An exception in any read is logged, and nothing from that call is pushed or kept as
        // LastIn, so the next call sends it.
        WK.ExceptionLog(ex, null);
      }
    }

    /// <summary>
    /// Messages have the form "type|a|b". The split stops at three parts, so b can itself contain
    /// '|'. For example, "write|hour|12" gives type "write", a "hour" and b "12". Unknown types are
    /// ignored.
    /// </summary>
    void OnMessage(string msg)
    {
      if (string.IsNullOrEmpty(msg)) return;
      string[] p = msg.Split(new char[] { '|' }, 3);
      string type = p[0];
      string a = p.Length > 1 ? p[1] : "";
      string b = p.Length > 2 ? p[2] : "";

      try
      {
        switch (type)
        {
          case "out":
            {
              if (!_runtime) return;
              // a holds "key=value" pairs separated by ';', for example "windPower=3.2;tank1=40".
              string[] pairs = a.Split(';');
              foreach (string pair in pairs)
              {
                int q = pair.IndexOf('=');
                // Skips pairs with no '=' and pairs with an empty key.
                if (q <= 0) continue;
                string key = pair.Substring(0, q);
                string val = pair.Substring(q + 1);
                foreach (SceneLink l in _links())
                {
                  if (l.Kind != LinkKind.Output || l.Key != key || l.Target == null) continue;
                  // Duplicates are detected on the raw string, before Normalize, so "3.2" followed
                  // by "3.20" is written twice.
                  if (l.LastOut == val) continue;
                  l.LastOut = val;
                  // The write is not awaited, and WriteAsync logs its own errors, so one failing
                  // target does not stop the rest of the message.
                  WriteAsync(l.Target, Normalize(val));
                }
              }
              break;
            }
          // The selection text is written unnormalized to each output link keyed "selected".
          case "select":
            {
              if (!_runtime) return;
              foreach (SceneLink l in _links())
                if (l.Kind == LinkKind.Output && l.Key == "selected" && l.Target != null)
                  WriteAsync(l.Target, a);
              break;
            }
          // Writes b, normalized, back to the source of the input link keyed a. The target is
          // resolved on first use and cached. A static link resolves to null, so nothing is
          // written; for example, "write|hour|12" with HourOfDayLink "Tag.Hour" writes 12.0 to
          // that tag.
          case "write":
            {
              if (!_runtime) return;
              foreach (SceneLink l in _links())
              {
                if (l.Kind != LinkKind.Input || l.Key != a) continue;
                if (l.Target == null) l.Target = ObjectRef(l.Get());
                if (l.Target != null) WriteAsync(l.Target, Normalize(b));
              }
              break;
            }
          // The scene's error text is logged with a prefix; nothing else changes.
          case "error":
            WK.ExceptionLog(new Exception("Demo3D scene: " + a), null);
            break;
        }
      }
      catch (Exception ex)
      {
        WK.ExceptionLog(ex, null);
      }
    }

    /// <summary>
    /// Catches and logs failures, because callers start these writes without awaiting them.
    /// </summary>
    static async System.Threading.Tasks.Task WriteAsync(ObjectReference r, object value)
    {
      try
      {
        await r.SetValueAsync(value);
      }
      catch (Exception ex)
      {
        WK.ExceptionLog(ex, null);
      }
    }

    /// <summary>
    /// _runtime is cleared first so that messages arriving during teardown are ignored. References
    /// are released, and both dedupe values are reset before the host is shut down.
    /// </summary>
    public void Dispose()
    {
      _runtime = false;
      foreach (SceneLink l in _links())
      {
        if (l.Run != null)
        {
          WK.Dispose(ref l.Run);
          l.Run = null;
        }
        if (l.Target != null)
        {
          WK.Dispose(ref l.Target);
          l.Target = null;
        }
        l.LastOut = null;
        l.LastIn = null;
      }
      _host.Shutdown();
    }

    /// <summary>
    /// Each link's text is handed to WK.GetLabel together with its field type.
    /// </summary>
    public void GetLabels(object symbol)
    {
      foreach (SceneLink l in _links())
        WK.GetLabel(symbol, l.Get(), l.Type);
    }

    /// <summary>
    /// Writes each resolved label back through Set, which skips the property setters, so nothing is
    /// pushed to the scene here.
    /// </summary>
    public void ResolveLabels(object symbol)
    {
      foreach (SceneLink l in _links())
      {
        string s = l.Get();
        WK.ResolveLabel(symbol, ref s, l.Type);
        l.Set(s);
      }
    }

    public void GetTokens(object symbol)
    {
      foreach (SceneLink l in _links())
        WK.GetTokens(symbol, l.Get(), l.Type);
    }

    /// <summary>
    /// After tokens are replaced through Set, the static inputs are pushed again, because Set
    /// itself pushes nothing.
    /// </summary>
    public void ApplyTokens(object symbol)
    {
      foreach (SceneLink l in _links())
        l.Set(WK.ApplyTokens(symbol, l.Get(), l.Type));
      ApplyStatic();
    }

    /// <summary>
    /// Each link's text is passed through the clipboard helper and stored back through Set; the two
    /// methods below do the same for the other clipboard steps.
    /// </summary>
    public void OnStartClipboardCopy()
    {
      foreach (SceneLink l in _links())
        l.Set(WK.OnStartClipboardCopy(l.Get()));
    }

    public void OnFinishClipboardCopy()
    {
      foreach (SceneLink l in _links())
        l.Set(WK.OnFinishClipboardCopy(l.Get()));
    }

    public void OnFinishClipboardPaste()
    {
      foreach (SceneLink l in _links())
        l.Set(WK.OnFinishClipboardPaste(l.Get()));
    }

    /// <summary>
    /// Runs the start and finish copy passes over every link before saving. Each link is then saved
    /// under its Name, such as "HourOfDay", and not under its scene Key.
    /// </summary>
    public void OnSave(int displayId, object el)
    {
      OnStartClipboardCopy();
      OnFinishClipboardCopy();
      WK.SaveHelper.SaveStart(displayId, el);
      foreach (SceneLink l in _links())
        WK.SaveHelper.SaveLink(l.Get(), l.Name);
    }
  }
}
