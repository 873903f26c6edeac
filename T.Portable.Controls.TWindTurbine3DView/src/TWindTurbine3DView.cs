/*
 * A WPF user control that shows a wind turbine 3D scene and drives it from seventeen SceneLink
 * entries: twelve input links whose text is either a plain value or a tag expression, and five
 * output tag links, plus a ShowPanels flag sent on its own key. The constructor builds the link
 * array over closures on the backing fields, wraps a WPF scene host in a SceneBridge and pushes
 * the static values at once. Input setters push the static values again, StartRuntime hands
 * HandleTagEvent to the bridge as the callback for tag changes, and label, token, clipboard and
 * save calls are forwarded to the bridge.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

using T.Toolkit;
using T.Toolkit.Wpf;


namespace T.Portable.Controls
{
    /// <summary>
    /// Holds the link fields and designer surface; all scene communication goes through _bridge.
    /// </summary>
    public class TWindTurbine3DView : UserControl, IPortableControl, IDisposable, INotifyPropertyChanged, IHTML5ControlDependencies
    {
        // --- @Design ------------------------------------------------
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Mecanismo de design para notificar propiedades
        /// </summary>
        public void NotifyDesignPropertyChanged([CallerMemberName]string propertyName = "")
        {
            // Notifications are raised only in design mode; at runtime setters still store values
            // and push to the scene.
            if (WK.IsDesignMode)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Defaults match the DefaultValue attributes; numeric ones are static, so the
        /// constructor's ApplyStatic sends hour 10, autoRotate 0, windSpeed 9 and so on, while the
        /// empty defaults are skipped.
        /// </summary>
        private string _hourOfDayLink = "10";
        private string _autoRotateLink = "0";
        private string _viewLink = "";
        private string _modesLink = "";
        private string _windSpeedLink = "9";
        private string _windDirectionLink = "225";
        private string _runningLink = "1";
        private string _pitchLink = "";
        private string _gearboxTempLink = "62";
        private string _generatorTempLink = "70";
        private string _bearingTempLink = "48";
        private string _vibrationLink = "2.1";
        /// <summary>
        /// Not part of the link array; it reaches the scene only through SetValue under the key
        /// "showPanels".
        /// </summary>
        private bool _showPanels = true;
        private string _powerTag = "";
        private string _rotorRpmTag = "";
        private string _pitchAngleTag = "";
        private string _nacelleYawTag = "";
        private string _selectedTag = "";

        private const string SceneName = "turbine";
        private const string SceneTitle = "Wind Turbine 3D";
        private const string PreviewUri = "pack://application:,,,/T.Portable.Controls.TWindTurbine3DView;component/Preview.jpg";

        public TWindTurbine3DView()
        {
            // _links must be set before ApplyStatic runs, because the bridge reads the array
            // through the lambda on every call.
            this.MinWidth = this.MinHeight = 40;
            _links = BuildLinks();

            SceneHostWpf host = new SceneHostWpf(SceneName, SceneTitle, PreviewUri);
            // The lambda returns the same array each time, and the bridge writes its Run, Target
            // and cache fields into those entries.
            _bridge = new SceneBridge(host, () => _links);

            // The host's view becomes this control's content.
            this.Content = _bridge.View;

            // Estaticos desde ya
            _bridge.SetValue("showPanels", _showPanels ? 1.0 : 0.0);
            _bridge.ApplyStatic();
        }

        private bool endInitAlreadyRun;
        public override void EndInit()
        {
            base.EndInit();
            // The guard makes WK.EndInit run only once, while base.EndInit still runs on every
            // call.
            if (endInitAlreadyRun) return;
            endInitAlreadyRun = true;
            WK.EndInit(this);
        }

        public override bool ShouldSerializeContent()
        {
            // Content is the bridge's view created by the constructor, so it is excluded from
            // serialization.
            return false;
        }
        // --- Campos del Json, settings --------------------------------------------
        public EditInfo ExpressionField
        {
            // These three properties return the toolkit's factory edit descriptors.
            get { return EditInfo.FactoryExpression; }
        }

        public EditInfo ObjectField
        {
            get { return EditInfo.FactoryObject; }
        }

        public EditInfo ObjectOrStringField
        {
            get { return EditInfo.FactoryObjectOrString; }
        }

        /// <summary>
        /// Each input setter returns early on an unchanged value, stores null as an empty string,
        /// notifies the designer and pushes every static input again.
        /// </summary>
        [DefaultValue("10")]
        public string HourOfDayLink
        {
            get { return _hourOfDayLink; }
            set
            {
                if (_hourOfDayLink == value) return;
                _hourOfDayLink = value ?? "";
                NotifyDesignPropertyChanged(nameof(HourOfDayLink));
                // Pushing again does not bind new expression text; expressions are parsed only in
                // StartRuntime, so a tag set later is not read until the runtime starts again.
                _bridge?.ApplyStatic();
            }
        }

        [DefaultValue("0")]
        public string AutoRotateLink
        {
            get { return _autoRotateLink; }
            set
            {
                if (_autoRotateLink == value) return;
                _autoRotateLink = value ?? "";
                NotifyDesignPropertyChanged(nameof(AutoRotateLink));
                _bridge?.ApplyStatic();
            }
        }

        /// <summary>
        /// View text that does not parse as a number or true/false is sent to the scene as a
        /// string.
        /// </summary>
        [DefaultValue("")]
        public string ViewLink
        {
            get { return _viewLink; }
            set
            {
                if (_viewLink == value) return;
                _viewLink = value ?? "";
                NotifyDesignPropertyChanged(nameof(ViewLink));
                _bridge?.ApplyStatic();
            }
        }

        /// <summary>
        /// Braces count as an expression only when both are present, so a value with one brace is
        /// still pushed as a static string.
        /// </summary>
        [DefaultValue("")]
        public string ModesLink
        {
            get { return _modesLink; }
            set
            {
                if (_modesLink == value) return;
                _modesLink = value ?? "";
                NotifyDesignPropertyChanged(nameof(ModesLink));
                _bridge?.ApplyStatic();
            }
        }

        /// <summary>
        /// A numeric string such as "9" reaches the scene as the double 9.
        /// </summary>
        [DefaultValue("9")]
        public string WindSpeedLink
        {
            get { return _windSpeedLink; }
            set
            {
                if (_windSpeedLink == value) return;
                _windSpeedLink = value ?? "";
                NotifyDesignPropertyChanged(nameof(WindSpeedLink));
                _bridge?.ApplyStatic();
            }
        }

        [DefaultValue("225")]
        public string WindDirectionLink
        {
            get { return _windDirectionLink; }
            set
            {
                if (_windDirectionLink == value) return;
                _windDirectionLink = value ?? "";
                NotifyDesignPropertyChanged(nameof(WindDirectionLink));
                _bridge?.ApplyStatic();
            }
        }

        /// <summary>
        /// "true" or "false" in any case is sent as 1 or 0.
        /// </summary>
        [DefaultValue("1")]
        public string RunningLink
        {
            get { return _runningLink; }
            set
            {
                if (_runningLink == value) return;
                _runningLink = value ?? "";
                NotifyDesignPropertyChanged(nameof(RunningLink));
                _bridge?.ApplyStatic();
            }
        }

        /// <summary>
        /// Empty by default, so nothing is pushed for pitch until a value or expression is set.
        /// </summary>
        [DefaultValue("")]
        public string PitchLink
        {
            get { return _pitchLink; }
            set
            {
                if (_pitchLink == value) return;
                _pitchLink = value ?? "";
                NotifyDesignPropertyChanged(nameof(PitchLink));
                _bridge?.ApplyStatic();
            }
        }

        [DefaultValue("62")]
        public string GearboxTempLink
        {
            get { return _gearboxTempLink; }
            set
            {
                if (_gearboxTempLink == value) return;
                _gearboxTempLink = value ?? "";
                NotifyDesignPropertyChanged(nameof(GearboxTempLink));
                _bridge?.ApplyStatic();
            }
        }

        [DefaultValue("70")]
        public string GeneratorTempLink
        {
            get { return _generatorTempLink; }
            set
            {
                if (_generatorTempLink == value) return;
                _generatorTempLink = value ?? "";
                NotifyDesignPropertyChanged(nameof(GeneratorTempLink));
                _bridge?.ApplyStatic();
            }
        }

        [DefaultValue("48")]
        public string BearingTempLink
        {
            get { return _bearingTempLink; }
            set
            {
                if (_bearingTempLink == value) return;
                _bearingTempLink = value ?? "";
                NotifyDesignPropertyChanged(nameof(BearingTempLink));
                _bridge?.ApplyStatic();
            }
        }

        /// <summary>
        /// "2.1" parses with invariant culture, so the scene gets 2.1 whatever the machine's
        /// decimal separator.
        /// </summary>
        [DefaultValue("2.1")]
        public string VibrationLink
        {
            get { return _vibrationLink; }
            set
            {
                if (_vibrationLink == value) return;
                _vibrationLink = value ?? "";
                NotifyDesignPropertyChanged(nameof(VibrationLink));
                _bridge?.ApplyStatic();
            }
        }

        [DefaultValue(true)]
        public bool ShowPanels
        {
            get { return _showPanels; }
            set
            {
                // This setter pushes only the showPanels key, as 1 or 0, instead of calling
                // ApplyStatic.
                if (_showPanels == value) return;
                _showPanels = value;
                NotifyDesignPropertyChanged(nameof(ShowPanels));
                _bridge?.SetValue("showPanels", value ? 1.0 : 0.0);
            }
        }

        /// <summary>
        /// Output tag setters neither compare nor push; targets are parsed only at StartRuntime, so
        /// a change made afterwards applies on a later start.
        /// </summary>
        [DefaultValue("")]
        public string PowerTag
        {
            get { return _powerTag; }
            set { _powerTag = value ?? ""; NotifyDesignPropertyChanged(nameof(PowerTag)); }
        }

        [DefaultValue("")]
        public string RotorRpmTag
        {
            get { return _rotorRpmTag; }
            set { _rotorRpmTag = value ?? ""; NotifyDesignPropertyChanged(nameof(RotorRpmTag)); }
        }

        [DefaultValue("")]
        public string PitchAngleTag
        {
            get { return _pitchAngleTag; }
            set { _pitchAngleTag = value ?? ""; NotifyDesignPropertyChanged(nameof(PitchAngleTag)); }
        }

        [DefaultValue("")]
        public string NacelleYawTag
        {
            get { return _nacelleYawTag; }
            set { _nacelleYawTag = value ?? ""; NotifyDesignPropertyChanged(nameof(NacelleYawTag)); }
        }

        /// <summary>
        /// This tag receives the raw text from the scene's select messages.
        /// </summary>
        [DefaultValue("")]
        public string SelectedTag
        {
            get { return _selectedTag; }
            set { _selectedTag = value ?? ""; NotifyDesignPropertyChanged(nameof(SelectedTag)); }
        }

        // --- Runtime ----------------------------------------------------------
        private readonly SceneBridge _bridge;
        private readonly SceneLink[] _links;

        /// <summary>
        /// Every Get and Set closes over this control's backing fields, so label, token and
        /// clipboard rewrites write the fields directly without going through the property setters.
        /// The key "selected" must stay equal to the literal the bridge's select case looks for.
        /// </summary>
        private SceneLink[] BuildLinks()
        {
            // The field type sent with each link to the toolkit's label and token helpers.
            const eFieldTypeTk Num = eFieldTypeTk.Double;
            const eFieldTypeTk Str = eFieldTypeTk.String;
            const eFieldTypeTk Obj = eFieldTypeTk.Object;
            return new SceneLink[]
            {
                new SceneLink { Name = "HourOfDay", Key = "hour", Kind = LinkKind.Input, Type = Num, Get = () => _hourOfDayLink, Set = v => _hourOfDayLink = v ?? "" },
                new SceneLink { Name = "AutoRotate", Key = "autoRotate", Kind = LinkKind.Input, Type = Num, Get = () => _autoRotateLink, Set = v => _autoRotateLink = v ?? "" },
                new SceneLink { Name = "View", Key = "view", Kind = LinkKind.Input, Type = Str, Get = () => _viewLink, Set = v => _viewLink = v ?? "" },
                new SceneLink { Name = "Modes", Key = "modes", Kind = LinkKind.Input, Type = Str, Get = () => _modesLink, Set = v => _modesLink = v ?? "" },
                new SceneLink { Name = "WindSpeed", Key = "windSpeed", Kind = LinkKind.Input, Type = Num, Get = () => _windSpeedLink, Set = v => _windSpeedLink = v ?? "" },
                new SceneLink { Name = "WindDirection", Key = "windDirection", Kind = LinkKind.Input, Type = Num, Get = () => _windDirectionLink, Set = v => _windDirectionLink = v ?? "" },
                new SceneLink { Name = "Running", Key = "running", Kind = LinkKind.Input, Type = Num, Get = () => _runningLink, Set = v => _runningLink = v ?? "" },
                new SceneLink { Name = "Pitch", Key = "pitch", Kind = LinkKind.Input, Type = Num, Get = () => _pitchLink, Set = v => _pitchLink = v ?? "" },
                new SceneLink { Name = "GearboxTemp", Key = "gearboxTemp", Kind = LinkKind.Input, Type = Num, Get = () => _gearboxTempLink, Set = v => _gearboxTempLink = v ?? "" },
                new SceneLink { Name = "GeneratorTemp", Key = "generatorTemp", Kind = LinkKind.Input, Type = Num, Get = () => _generatorTempLink, Set = v => _generatorTempLink = v ?? "" },
                new SceneLink { Name = "BearingTemp", Key = "bearingTemp", Kind = LinkKind.Input, Type = Num, Get = () => _bearingTempLink, Set = v => _bearingTempLink = v ?? "" },
                new SceneLink { Name = "Vibration", Key = "vibration", Kind = LinkKind.Input, Type = Num, Get = () => _vibrationLink, Set = v => _vibrationLink = v ?? "" },
                new SceneLink { Name = "PowerTag", Key = "power", Kind = LinkKind.Output, Type = Obj, Get = () => _powerTag, Set = v => _powerTag = v ?? "" },
                new SceneLink { Name = "RotorRpmTag", Key = "rotorRpm", Kind = LinkKind.Output, Type = Obj, Get = () => _rotorRpmTag, Set = v => _rotorRpmTag = v ?? "" },
                new SceneLink { Name = "PitchAngleTag", Key = "pitchAngle", Kind = LinkKind.Output, Type = Obj, Get = () => _pitchAngleTag, Set = v => _pitchAngleTag = v ?? "" },
                new SceneLink { Name = "NacelleYawTag", Key = "nacelleYaw", Kind = LinkKind.Output, Type = Obj, Get = () => _nacelleYawTag, Set = v => _nacelleYawTag = v ?? "" },
                new SceneLink { Name = "SelectedTag", Key = "selected", Kind = LinkKind.Output, Type = Obj, Get = () => _selectedTag, Set = v => _selectedTag = v ?? "" },
            };
        }

        public void StartRuntime()
        {
            // The same delegate is registered on each input expression and with
            // ObjectReference.AddEventToExecute.
            _bridge.StartRuntime(new TKAsyncAction(HandleTagEvent));
        }

        public Task HandleTagEvent()
        {
            // The bridge logs any failure inside the pass, so this task does not fault from value
            // reads or the push.
            return _bridge.HandleTagEvent();
        }

        public void Dispose()
        {
            // Stops message handling, releases every link reference and shuts the host down.
            _bridge.Dispose();
        }

        public string[] ControlDataJS
        {
            get
            {
                // A new array of script paths is returned on each read.
                return new string[]
                {
                    "Libraries/Demo3D/three.min.js",
                    "Libraries/Demo3D/fx3d-core.js",
                    "Libraries/Demo3D/scene-turbine.js"
                };
            }
        }

        public string[] ControlDataCSS
        {
            // The control declares no style sheets.
            get { return new string[0]; }
        }

        public static byte[] GetIconImage()
        {
            // Loads the toolbox icon from an embedded pack resource.
            return WK.GetImageFromUri("pack://application:,,,/T.Portable.Controls.TWindTurbine3DView;component/TWindTurbine3DView.png");
        }

        public IControlConfig GetConfigControl()
        {
            // A new config control is created on each call.
            return new TWindTurbine3DViewConfig();
        }

        // --- IPortableControl: labels/tokens --------------------------------------------
        public void GetStrings(object replaceControl) { }
        /// <summary>
        /// Both string hooks do nothing; link text is handled only through labels and tokens.
        /// </summary>
        public void ApplyStrings(object replaceControl) { }

        /// <summary>
        /// Label collection and resolution act on every link's text, outputs included.
        /// </summary>
        public void GetLabels(object symbol) { _bridge.GetLabels(symbol); }
        public void ResolveLabels(object symbol) { _bridge.ResolveLabels(symbol); }

        public void GetTokens(object symbol) { _bridge.GetTokens(symbol); }
        /// <summary>
        /// Applying tokens also pushes static inputs again, since token text can turn into plain
        /// values.
        /// </summary>
        public void ApplyTokens(object symbol) { _bridge.ApplyTokens(symbol); }

        /// <summary>
        /// Clipboard hooks rewrite each link's text through the toolkit's copy and paste helpers.
        /// </summary>
        public void OnStartClipboardCopy() { _bridge.OnStartClipboardCopy(); }
        public void OnFinishClipboardCopy() { _bridge.OnFinishClipboardCopy(); }
        public void OnFinishClipboardPaste() { _bridge.OnFinishClipboardPaste(); }

        /// <summary>
        /// Saving first runs both copy passes over the link text, then writes each link under its
        /// name.
        /// </summary>
        public void OnSave(int displayId, object el) { _bridge.OnSave(displayId, el); }
    }
}
