/*
 * Hosts a JavaScript 3D scene inside a transparent Canvas through OpenSilver interop. One JS
 * holder object, made in the constructor, keeps the scene state, the live viewer, a disposed flag
 * and a run counter that every script call shares. Loading the control runs Create, which polls
 * for the scene scripts and then builds the viewer. Push writes values into the holder's state and
 * forwards them to the viewer when one exists, and Shutdown disposes the viewer so that Resume can
 * build it again. Strings the scene sends back come in through OnJs and are raised as Message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace T.Portable.Controls
{
    /// <summary>Web (OpenSilver): HTML/JS scene hosted in a transparent canvas via JavaScript interop.</summary>
    internal sealed class SceneHostWeb : Canvas, ISceneHost
    {
        private readonly string _scene;
        private readonly object _holder;
        private bool _created;
        private bool _disposed;

        public SceneHostWeb(string scene, string title, string previewResource)
        {
            _scene = scene;
            Background = new SolidColorBrush(Colors.Transparent);
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            // The holder outlives Shutdown, so values pushed earlier stay in state and are handed
            // to FX3D.create again when the scene is rebuilt.
            _holder = OpenSilver.Interop.ExecuteJavaScript("({ state: {}, v: null, disposed: false, run: 0 })");
            Loaded += OnLoaded;
            SizeChanged += OnSizeChanged;
        }

        public FrameworkElement View
        {
            get { return this; }
        }

        public event Action<string> Message;

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Create();
        }

        public void Resume()
        {
            // Resume does nothing until Shutdown has run; the first build comes from Loaded
            // instead.
            if (_disposed)
                Create();
        }

        private void Create()
        {
            if (_created)
                return;
            // Set before the div lookup so that a second Loaded cannot start another build.
            _created = true;
            _disposed = false;
            object div = OpenSilver.Interop.GetDiv(this);
            if (div == null)
            {
                // With no div yet, the flag is reset so that a later Loaded or Resume can try
                // again.
                _created = false;
                return;
            }
            // Clears the flag left by Shutdown; otherwise the new polling loop would stop on its
            // first pass.
            OpenSilver.Interop.ExecuteJavaScript("$0.disposed = false", _holder);
            object cb = OpenSilver.Interop.CreateJavascriptCallback(new Action<object>(OnJs));
            // Polls every 50 ms, up to 400 tries (about 20 seconds), for the scene scripts; the
            // loop stops early once Shutdown sets the disposed flag or a later Create starts
            // another loop.
            OpenSilver.Interop.ExecuteJavaScript(
                "(function (h, div, cb, scene) {" +
                "                    div.style.overflow = 'hidden';" +
                "                    div.style.pointerEvents = 'auto';" +
                "                    var tries = 0, run = ++h.run;" +
                "                    (function go() {" +
                "                        if (h.disposed || h.run !== run) return;" +
                "                        if (window.THREE && window.FX3D && window.FX3D.scenes && window.FX3D.scenes[scene]) {" +
                "                            h.v = window.FX3D.create(div, scene, h.state, function (s) { cb(s); });" +
                "                            cb('ready||');" +
                "                        } else if (tries++ < 400) setTimeout(go, 50);" +
                "                        else console.error('Demo3D: scene ' + scene + ' not loaded from Libraries/Demo3D/');" +
                "                    })();" +
                "                })($0, $1, $2, $3)", _holder, div, cb, _scene);
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Before the scene is ready the viewer is null, so a resize then is a no-op.
            OpenSilver.Interop.ExecuteJavaScript("if ($0.v) $0.v.resize()", _holder);
        }

        private void OnJs(object arg)
        {
            // String() turns any JS value into text, for example the 'ready||' sent once the
            // viewer exists.
            string s = Convert.ToString(OpenSilver.Interop.ExecuteJavaScript("String($0)", arg), CultureInfo.InvariantCulture);
            if (Message != null)
                Message(s);
        }

        public void Push(IDictionary<string, object> values)
        {
            if (values == null)
                return;
            foreach (KeyValuePair<string, object> kv in values)
            {
                // Null values are skipped, so pushing null never clears a key and the old state
                // entry stays.
                if (kv.Value == null)
                    continue;
                // Only doubles reach JS as numbers; any other type goes as invariant text, so a
                // float 1.5f arrives as the string "1.5".
                if (kv.Value is double)
                {
                    double d = (double)kv.Value;
                    OpenSilver.Interop.ExecuteJavaScript("(function (h, k, v) { h.state[k] = v; if (h.v) h.v.set(k, v); })($0, $1, $2)",
                        _holder, kv.Key, d);
                }
                else
                {
                    OpenSilver.Interop.ExecuteJavaScript("(function (h, k, v) { h.state[k] = v; if (h.v) h.v.set(k, v); })($0, $1, $2)",
                        _holder, kv.Key, Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
                }
            }
        }

        public void Shutdown()
        {
            // Raising the flag also stops any polling loop still waiting for the scripts.
            OpenSilver.Interop.ExecuteJavaScript(
                "$0.disposed = true; if ($0.v) { $0.v.dispose(); $0.v = null; }", _holder);
            _disposed = true;
            // Resetting _created lets Create run again through Resume or the next Loaded.
            _created = false;
        }
    }
}
