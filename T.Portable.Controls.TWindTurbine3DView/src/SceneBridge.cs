/*
 * Connects a hosted 3D scene to the toolkit's data layer through a shared array of SceneLink
 * entries, each pairing a scene protocol key with a link string read and written through Get and
 * Set delegates. Input links holding plain values are normalized and pushed to the host in one
 * dictionary. Input links holding expressions are parsed at StartRuntime, and each later
 * HandleTagEvent pass reads them and pushes only the values that changed. Messages from the scene
 * arrive on the host's Message event and are written to output targets only after StartRuntime has
 * set the runtime flag. Dispose clears that flag, releases the references and resets the change
 * caches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;

using T.Toolkit;
using T.Toolkit.Wpf;

namespace T.Portable.Controls
{
    /// <summary>
    /// One binding between a control property and a scene key; the bridge keeps no copy of the link
    /// text and reads it through Get on every call, so a property change is seen on the next pass.
    /// </summary>
    internal sealed class SceneLink
    {
        public string Name;   // nombre legible (se guarda con el link)
        public string Key;    // clave en el protocolo JS
        /// <summary>
        /// Input links are pushed to the scene; Output links receive values from the scene's out
        /// and select messages.
        /// </summary>
        public LinkKind Kind;
        public eFieldTypeTk Type;
        public Func<string> Get;
        public Action<string> Set; // OnFinishClipboardCopy / Paste tocan este string

        /// <summary>
        /// Set only by StartRuntime, for input links whose text is not static; HandleTagEvent skips
        /// any link where it is null.
        /// </summary>
        internal ObjectReference Run;    // input: symbol expression reactivo
        /// <summary>
        /// Built at StartRuntime for output links, and on first use by a write message for input
        /// links.
        /// </summary>
        internal ObjectReference Target; // output: symbol object de escritura
        /// <summary>
        /// Raw text last written by an out message, compared by string equality, so "1" followed by
        /// "1.0" is still written twice.
        /// </summary>
        internal string LastOut;         // corte de redundantes
        /// <summary>
        /// Normalized value last pushed by HandleTagEvent, compared with Equals, so two boxed
        /// doubles of 9 count as the same and the second is skipped.
        /// </summary>
        internal object LastIn;
    }

    // Puente interno entre la escena y ObjectReference.
    internal sealed class SceneBridge
    {
        private readonly ISceneHost _host;
        private readonly Func<SceneLink[]> _links;
        /// <summary>
        /// Gates the out, select and write messages; error messages are logged whether or not it is
        /// set.
        /// </summary>
        private bool _runtime;

        /// <summary>
        /// The subscription starts at construction, so messages sent before StartRuntime reach
        /// OnMessage but the gated cases drop them.
        /// </summary>
        public SceneBridge(ISceneHost host, Func<SceneLink[]> links)
        {
            _host = host;
            _links = links;
            _host.Message += OnMessage;
        }

        public FrameworkElement View { get { return _host.View; } }

        // envío estático: número o string (no expresión ni TAG)
        public static bool IsStaticValue(string value)
        {
            // Null or empty text is not static, so ApplyStatic sends nothing for an unset link.
            if (string.IsNullOrEmpty(value)) return false;
            // Text is static when it has no "@", no "Tag.", "Server." or "Client.", and does not
            // hold both braces: "225" and "0-3500" are static, "{Tag.mode}" is not, and text with
            // a single "{" still counts as static.
            return !value.Contains("@") && (!value.Contains("{") || !value.Contains("}"))
                && !value.Contains("Tag.") && !value.Contains("Server.")
                && !value.Contains("Client.");
        }

        /// <summary>
        /// Maps any value to a double, null or a trimmed string: bools give 1 or 0, numeric types
        /// give a double with NaN and infinity turned to null, and anything else is read as
        /// invariant text. For example "\"9.5\"" gives 9.5, " TRUE " gives 1.0 and "0-3500" stays a
        /// string.
        /// </summary>
        public static object Normalize(object o)
        {
            if (o == null) return null;
            if (o is bool) return ((bool)o) ? 1d : 0d;               // bool nativo
            if (o is double || o is float || o is int || o is long || o is short
                || o is decimal || o is byte || o is uint || o is ulong
                || o is ushort || o is sbyte)
            {
                double d = Convert.ToDouble(o, CultureInfo.InvariantCulture);
                return (double.IsNaN(d) || double.IsInfinity(d)) ? null : (object)d; // NaN evitado
            }

            // Strings and other non-numeric objects reach this point; the ?? turns a null ToString
            // result into an empty string.
            string s = (Convert.ToString(o, CultureInfo.InvariantCulture) ?? "").Trim();

            // comillas de string
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
                s = s.Substring(1, s.Length - 2);

            double num;
            // Invariant culture makes "2.1" parse with a dot as the decimal separator whatever the
            // UI culture.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out num)) return num;
            if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return 1.0;
            if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return 0.0;
            return s; // "{Tag.mode}", "0-3500"
        }

        /// <summary>
        /// Builds one dictionary from every input link whose current text is static, keyed by
        /// protocol key, and pushes it once; a value that normalizes to null is left out, and
        /// nothing is pushed when no link qualifies.
        /// </summary>
        public void ApplyStatic()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            foreach (SceneLink l in _links())
            {
                if (l.Kind != LinkKind.Input) continue;
                string raw = l.Get();
                if (!IsStaticValue(raw)) continue;
                object v = Normalize(raw);
                // Assigning by indexer means a repeated key keeps the last link's value instead of
                // throwing.
                if (v != null) d[l.Key] = v;
            }
            if (d.Count > 0) _host.Push(d);
        }

        public void SetValue(string key, object value)
        {
            // Unlike ApplyStatic, this pushes the key even when Normalize returns null.
            _host.Push(new Dictionary<string, object> { { key, Normalize(value) } });
        }

        // Misma limpieza del portable (strip de cualquier prefijo de aplicacion)
        private static string Untoken(string link)
        {
            // If untokenizing throws, the raw text is used, trimmed, with null turned into an
            // empty string.
            try { return WK.UntokenizeObjectName(link).Trim(); }
            catch { return (link ?? "").Trim(); } // nunca romper
        }

        /// <summary>
        /// Returns null for blank or static text; otherwise tries the untokenized text as an object
        /// reference first and falls back to an expression.
        /// </summary>
        private static ObjectReference ObjectRef(string link)
        {
            if (string.IsNullOrWhiteSpace(link) || IsStaticValue(link)) return null;
            string req = Untoken(link);
            return ObjectReference.ParseObject(req) ?? ObjectReference.ParseExpression(req, null);
        }

        public void StartRuntime(TKAsyncAction handler)
        {
            // Order: resume the host, push static values, parse each link, then set the runtime
            // flag, so gated messages are ignored until the targets have been built.
            _host.Resume();
            ApplyStatic();
            foreach (SceneLink l in _links())
            {
                string raw = l.Get();
                if (l.Kind == LinkKind.Input)
                {
                    if (!string.IsNullOrWhiteSpace(raw) && !IsStaticValue(raw))
                    {
                        // Input expressions are parsed from the raw trimmed text, without the
                        // Untoken step ObjectRef applies.
                        l.Run = ObjectReference.ParseExpression(raw.Trim(), null);
                        // While a report update is running the handler is not registered, but Run
                        // is still kept, so HandleTagEvent still reads it.
                        if (!WK.IsUpdatingReport && l.Run != null) l.Run.RegisterEvent(handler);
                    }
                }
                else
                {
                    // Output links with blank or static text get a null Target, and out messages
                    // for their key are then dropped.
                    l.Target = ObjectRef(raw);
                }
            }
            _runtime = true;
            ObjectReference.AddEventToExecute(handler);
        }

        public async Task HandleTagEvent()
        {
            // Any exception aborts the whole pass. Values gathered so far are not pushed, nor kept
            // as LastIn, so the next pass sends them; the error is only logged.
            try
            {
                // Links are awaited one at a time in array order; null results and values equal to
                // LastIn are skipped, so if windSpeed reads 9 on two passes only the first pass
                // sends it.
                Dictionary<string, object> d = new Dictionary<string, object>();
                Dictionary<SceneLink, object> sent = new Dictionary<SceneLink, object>();
                foreach (SceneLink l in _links())
                {
                    if (l.Kind != LinkKind.Input || l.Run == null) continue;
                    object r = Normalize(await l.Run.GetValueAsync());
                    if (r == null) continue;
                    if (Equals(r, l.LastIn)) continue; // evita redundantes
                    sent[l] = r;
                    d[l.Key] = r;
                }
                if (d.Count > 0) _host.Push(d);
                foreach (KeyValuePair<SceneLink, object> s in sent) s.Key.LastIn = s.Value;
            }
            catch (Exception ex) { WK.ExceptionLog(ex, null); }
        }

        // "out|k=v;k=v", "select|v", "write|k|v", "error|msg"
        private void OnMessage(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return;
            // A limit of three parts lets the write value contain '|': "write|k|a|b" gives key "k"
            // and value "a|b".
            string[] p = msg.Split(new char[] { '|' }, 3);
            string op = p[0]; string a = p.Length > 1 ? p[1] : ""; string b = p.Length > 2 ? p[2] : "";

            try
            {
                switch (op)
                {
                    case "out":
                        if (!_runtime) break;
                        // Each ';' segment splits at its first '=' and segments with no '=' or an
                        // empty key are skipped: "power=1200;rotorRpm=14" writes 1200 to the power
                        // target and 14 to the rotorRpm target.
                        foreach (string seg in a.Split(';'))
                        {
                            int i = seg.IndexOf('=');
                            if (i <= 0) continue;
                            string k = seg.Substring(0, i);
                            string val = seg.Substring(i + 1);
                            foreach (SceneLink l in _links())
                            {
                                if (l.Kind != LinkKind.Output || l.Key != k || l.Target == null) continue;
                                if (l.LastOut == val) continue; // redundantes
                                l.LastOut = val;
                                // The write is not awaited, and WriteAsync logs its own failures.
                                WriteAsync(l.Target, Normalize(val));
                            }
                        }
                        break;

                    case "select":
                        if (!_runtime) break;
                        // The selection text is written as received, without Normalize, to each
                        // output link keyed "selected".
                        foreach (SceneLink l in _links())
                            if (l.Kind == LinkKind.Output && l.Key == "selected" && l.Target != null)
                                WriteAsync(l.Target, a);
                        break;

                    case "write":
                        if (!_runtime) break;
                        foreach (SceneLink l in _links())
                        {
                            if (l.Kind != LinkKind.Input || l.Key != a) continue;
                            // A write targets input links by key; the reference is built on first
                            // use, and static input text yields none, so nothing is written.
                            if (l.Target == null) l.Target = ObjectRef(l.Get()); // lazy
                            if (l.Target != null) WriteAsync(l.Target, Normalize(b));
                        }
                        break;

                    case "error":
                        WK.ExceptionLog(new Exception("Demo3D scene: " + a), null);
                        break;
                }
            }
            catch (Exception ex) { WK.ExceptionLog(ex, null); }
        }

        /// <summary>
        /// Catches and logs any failure of the write, so callers that do not await it never see an
        /// exception.
        /// </summary>
        private static async Task WriteAsync(ObjectReference r, object value)
        {
            try { await r.SetValueAsync(value); }
            catch (Exception ex) { WK.ExceptionLog(ex, null); }
        }

        public void Dispose()
        {
            _runtime = false;
            // Clearing LastOut and LastIn means a later StartRuntime resends every value instead
            // of treating it as unchanged.
            foreach (SceneLink l in _links()) { WK.Dispose(ref l.Run); l.Run = null; WK.Dispose(ref l.Target); l.Target = null; l.LastOut = null; l.LastIn = null; }
            _host.Shutdown();
        }

        // ---- labels / tokens ------------------------------------------------------
        public void GetLabels(object symbol)
        {
            // Each link's text is passed with its field type to the toolkit's label collection.
            foreach (SceneLink l in _links())
                WK.GetLabel(symbol, l.Get(), l.Type); 
        }

        public void ResolveLabels(object symbol)
        {
            foreach (SceneLink l in _links())
            {
                string s = l.Get();
                // ResolveLabel may rewrite s through ref, and Set stores the result back into the
                // control's field.
                WK.ResolveLabel(symbol, ref s, l.Type); // mutación del Json => Set
                l.Set(s);
            }
        }

        public void GetTokens(object symbol)
        {
            foreach (SceneLink l in _links())
                WK.GetTokens(symbol, l.Get(), l.Type);
        }

        public void ApplyTokens(object symbol)
        {
            // Each link's text is replaced by its token-applied form before the static values are
            // pushed again.
            foreach (SceneLink l in _links())
                l.Set(WK.ApplyTokens(symbol, l.Get(), l.Type));
            ApplyStatic(); // los estaticos pueden haber cambiado
        }

        public void OnStartClipboardCopy()
        {
            // Each clipboard step passes every link's text through the matching toolkit call and
            // writes the result back.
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
        /// Runs the start and finish copy passes over every link before saving, then saves each
        /// link's text under its Name.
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
