/*
 * Connects a list of SceneLink records to a scene host in both directions. Stored link strings
 * with no sigil are normalized and sent together as one dictionary by ApplyStatic. At
 * StartRuntime, the remaining input strings become expression subscriptions, whose changed values
 * HandleTagEvent pushes, and output strings are resolved into objects to write to. OnMessage
 * parses messages raised by the host and, once StartRuntime has set the runtime flag, writes
 * values back through WriteAsync. The links array is read through a delegate on every pass, and
 * each SceneLink keeps its own runtime state until Dispose clears it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using T.Toolkit;
using T.Toolkit.Wpf;

namespace T.Portable.Controls
{
    /// <summary>One wired property: either a data link (value made into scene input) or a
    /// writeback link (a point the scene drives back into runtime).</summary>
    internal sealed class SceneLink
    {
        /// <summary>
        /// Reported to the save helper under this name in OnSave.
        /// </summary>
        public string Name;
        /// <summary>
        /// Used as the dictionary key in every push and matched against keys in out and write
        /// messages; the output keyed "selected" also receives select messages.
        /// </summary>
        public string Key;          // scene key
        /// <summary>
        /// Input links are pushed to the scene and Output links are written back from it; every
        /// loop in the bridge filters on this value.
        /// </summary>
        public LinkKind Kind;
        /// <summary>
        /// Passed unchanged to the label and token helpers.
        /// </summary>
        public eFieldTypeTk Type;
        /// <summary>
        /// Get and Set are closures over the owner's backing fields, so reads see the latest stored
        /// string and writes bypass the owner's property setters.
        /// </summary>
        public Func<string> Get;    // current stored value
        public Action<string> Set;  // store value (after label resolution)

        // runtime (never design-time-persisted)
        internal ObjectReference Run;     // data link: expression subscription
        /// <summary>
        /// For outputs it is resolved in StartRuntime; for inputs it is resolved lazily by a write
        /// message. While it is null, writes for the link are skipped.
        /// </summary>
        internal ObjectReference Target;  // writeback: object to write to
        /// <summary>
        /// Compared as raw message text, so "12.50" arriving after "12.5" still counts as a change.
        /// </summary>
        internal string LastOut;          // writeback change-detection
        /// <summary>
        /// Holds the normalized value last pushed and is compared with object Equals, so boxed
        /// doubles compare by value.
        /// </summary>
        internal object LastIn;           // data change-detection
    }

    /// <summary>
    /// Wires a set of <see cref="SceneLink"/>s to an <see cref="ISceneHost"/>.
    ///
    /// Data links: a value containing any sigil (<c>@ {} Tag. Server. Client.</c>) is an
    ///   expression resolved at runtime; anything else is pushed to the scene statically.
    /// Writeback: a non-empty link names an object; values from the scene are written to it.
    /// Host messages (<c>|</c>-delimited): <c>out|...</c> / <c>select|...</c> /
    /// <c>write|...</c> / <c>error|...</c>.
    /// </summary>
    internal sealed class SceneBridge
    {
        private readonly ISceneHost _host;
        private readonly Func<SceneLink[]> _links;
        private bool _runtime;

        /// <summary>
        /// Subscribes to host messages at once, so OnMessage can run before StartRuntime; the
        /// _runtime checks there drop writes until then.
        /// </summary>
        public SceneBridge(ISceneHost host, Func<SceneLink[]> links)
        {
            _host = host;
            _links = links;
            _host.Message += OnMessage;
        }

        public FrameworkElement View => _host.View;

        // ------------------------------------------------------------------
        // Static values
        // ------------------------------------------------------------------

        public static bool IsStaticValue(string value)
        {
            // Null or empty counts as not static, so empty links are neither pushed nor
            // subscribed. Examples: "365" is static; "Tag.Feed" and "{x}" are not; "a{b" has only
            // one brace and is static.
            if (string.IsNullOrEmpty(value)) return false;
            return !(value.Contains("@") || (value.Contains("{") && value.Contains("}"))
                     || value.Contains("Tag.") || value.Contains("Server.")
                     || value.Contains("Client."));
        }

        /// <summary>Normalize a runtime value for the scene: numbers stay numbers,
        /// true/false become 1/0, otherwise a trimmed string.</summary>
        public static object Normalize(object o)
        {
            // Traced examples: true gives 1.0 and int 7 gives 7.0. A double NaN or infinity gives
            // null, which callers treat as nothing to send. The text "\"42\"" loses its quotes and
            // parses to 42.0, " TRUE " gives 1.0, and "abc" stays "abc".
            if (o == null) return null;
            if (o is bool b) return b ? 1d : 0d;
            if (o is double || o is float || o is int || o is long || o is short || o is decimal
                || o is byte || o is uint || o is ulong || o is ushort || o is sbyte)
            {
                double d0 = Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture);
                return double.IsNaN(d0) || double.IsInfinity(d0) ? null : (object)d0;
            }
            string s = (Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim();
            // Strips exactly one pair of surrounding double quotes before parsing.
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
            // Invariant culture with Float style, so "1.4" is 1.4 on any locale, while "1,4" fails
            // to parse and stays text.
            if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double d))
                return d;
            if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return 1d;
            if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return 0d;
            return s;
        }

        /// <summary>Push every static (non-sigil) data link to the scene once.</summary>
        public void ApplyStatic()
        {
            // Collects every static input into one dictionary so the host receives a single push;
            // if none qualify, nothing is sent.
            var d = new Dictionary<string, object>();
            foreach (var l in _links())
                if (l.Kind == LinkKind.Input)
                {
                    string v = l.Get();
                    if (IsStaticValue(v))
                    {
                        object n = Normalize(v);
                        // A later link with the same key overwrites an earlier one in the
                        // dictionary.
                        if (n != null) d[l.Key] = n;
                    }
                }
            if (d.Count > 0) _host.Push(d);
        }

        public void SetValue(string key, object value)
        {
            // Pushes one key without the static check; a null result from Normalize is still sent
            // as null.
            _host.Push(new Dictionary<string, object> { [key] = Normalize(value) });
        }

        // ------------------------------------------------------------------
        // Links
        // ------------------------------------------------------------------

        private static string Untoken(string link)
        {
            // If the untokenizer throws, the raw link is used after trimming, and a null link
            // becomes empty.
            try { return WK.UntokenizeObjectName(link).Trim(); }
            catch { return (link ?? "").Trim(); }
        }

        private static ObjectReference ObjectRef(string link)
        {
            // Blank or sigil-free strings resolve to null, so a plain name with no sigil gets no
            // target.
            if (string.IsNullOrWhiteSpace(link) || IsStaticValue(link)) return null;
            string s = Untoken(link);
            // Tries an object reference first and falls back to parsing the same text as an
            // expression.
            return ObjectReference.ParseObject(s) ?? ObjectReference.ParseExpression(s, null);
        }

        /// <summary>Runtime startup: resume the scene, push static inputs, subscribe the data
        /// links to <paramref name="handler"/> and resolve the writeback targets.</summary>
        public void StartRuntime(TKAsyncAction handler)
        {
            // The host is resumed and static values are sent before any subscription, so the scene
            // has its starting values before the first tag event.
            _host.Resume();
            ApplyStatic();
            foreach (var l in _links())
            {
                string stored = l.Get();
                if (l.Kind == LinkKind.Input)
                {
                    if (!string.IsNullOrWhiteSpace(stored) && !IsStaticValue(stored))
                    {
                        l.Run = ObjectReference.ParseExpression(stored.Trim(), null);
                        // Registration is skipped while WK.IsUpdatingReport is set, but Run is
                        // still parsed, and HandleTagEvent still reads it.
                        if (!WK.IsUpdatingReport && l.Run != null) l.Run.RegisterEvent(handler);
                    }
                }
                else
                {
                    l.Target = ObjectRef(stored);
                }
            }
            // Set only after every link has been processed, so OnMessage writes see resolved
            // targets.
            _runtime = true;
            ObjectReference.AddEventToExecute(handler);
        }

        /// <summary>
        /// Reads each subscribed input in turn and awaits one before starting the next. Only values
        /// that are non-null and differ from LastIn go into the single push; for example, if
        /// furnaceTemp reads 365 twice, the second pass sends nothing for it. Any exception,
        /// including a failed read, ends the pass and is logged.
        /// </summary>
        public async Task HandleTagEvent()
        {
            try
            {
                var d = new Dictionary<string, object>();
                var sent = new Dictionary<SceneLink, object>();
                foreach (var l in _links())
                    if (l.Kind == LinkKind.Input && l.Run != null)
                    {
                        // Expressions resolve asynchronously; use the awaited GetValueAsync.
                        object v = Normalize(await l.Run.GetValueAsync());
                        if (v != null && !Equals(v, l.LastIn)) { sent[l] = v; d[l.Key] = v; }
                    }
                if (d.Count > 0) _host.Push(d);
                // LastIn changes only after the push, so a pass that throws is sent again in full.
                foreach (var s in sent) s.Key.LastIn = s.Value;
            }
            catch (Exception e) { WK.ExceptionLog(e); }
        }

        // ------------------------------------------------------------------
        // Scene -> runtime
        // ------------------------------------------------------------------

        // Writes to runtime object references only happen during an actual run (_runtime);
        // the whole switch is guarded so a failing message is only logged.
        private void OnMessage(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return;
            // Splits into at most three parts, so the last part keeps any further bars; for
            // example, "write|feedRate|a|b" gives type write, a "feedRate" and b "a|b".
            var p = msg.Split(new[] { '|' }, 3);
            var type = p[0];
            var a = p.Length > 1 ? p[1] : "";
            var b = p.Length > 2 ? p[2] : "";
            try
            {
                switch (type)
                {
                    case "out":
                        if (!_runtime) return;
                        // The payload is a semicolon-separated list of key=value pairs, such as
                        // "feedFlow=12.5;naphthaFlow=3".
                        foreach (var pair in a.Split(';'))
                        {
                            int i = pair.IndexOf('=');
                            // Skips pairs with no '=' or an empty key; splitting at the first '='
                            // lets the value itself contain '='.
                            if (i <= 0) continue;
                            var key = pair.Substring(0, i);
                            var val = pair.Substring(i + 1);
                            foreach (var l in _links())
                                if (l.Kind == LinkKind.Output && l.Key == key && l.Target != null && l.LastOut != val)
                                {
                                    // LastOut is updated before the write starts, so a repeated
                                    // identical value is not written again even if the earlier
                                    // write failed.
                                    l.LastOut = val;
                                    // Not awaited; WriteAsync logs its own failures, so the loop
                                    // carries on.
                                    _ = WriteAsync(l.Target, Normalize(val));
                                }
                        }
                        break;
                    case "select":
                        if (!_runtime) return;
                        // Writes the raw selection text, without Normalize, to every output keyed
                        // "selected".
                        foreach (var l in _links())
                            if (l.Kind == LinkKind.Output && l.Key == "selected" && l.Target != null)
                                _ = WriteAsync(l.Target, a);
                        break;
                    case "write":
                        if (!_runtime) return;
                        // Targets input links whose key equals the second part and writes the
                        // third part to the object named by the stored input string; the target is
                        // resolved once and then cached.
                        foreach (var l in _links())
                            if (l.Kind == LinkKind.Input && l.Key == a)
                            {
                                if (l.Target == null) l.Target = ObjectRef(l.Get());
                                if (l.Target != null) _ = WriteAsync(l.Target, Normalize(b));
                            }
                        break;
                    case "error":
                        // Logged whether or not the runtime has started.
                        WK.ExceptionLog(new Exception("Demo3D scene: " + a));
                        break;
                }
            }
            catch (Exception e) { WK.ExceptionLog(e); }
        }

        /// <summary>
        /// Callers discard the task, so failures are caught and logged here.
        /// </summary>
        private static async Task WriteAsync(ObjectReference r, object value)
        {
            try { await r.SetValueAsync(value); }
            catch (Exception e) { WK.ExceptionLog(e); }
        }

        // ------------------------------------------------------------------
        // Lifecycle + labels + clipboard/save
        // ------------------------------------------------------------------

        public void Dispose()
        {
            // Clears the flag first so messages arriving during teardown write nothing, then
            // releases each link's references and clears change detection so the next StartRuntime
            // begins with full pushes.
            _runtime = false;
            foreach (var l in _links())
            {
                WK.Dispose(ref l.Run);
                l.Run = null;
                WK.Dispose(ref l.Target);
                l.Target = null;
                l.LastOut = null;
                l.LastIn = null;
            }
            // The host is shut down last, after the links no longer hold runtime references.
            _host.Shutdown();
        }

        /// <summary>
        /// This and the following helpers run over all links, inputs and outputs alike.
        /// </summary>
        public void GetLabels(object symbol)
        {
            foreach (var l in _links()) WK.GetLabel(symbol, l.Get(), l.Type);
        }
        public void ResolveLabels(object symbol)
        {
            foreach (var l in _links())
            {
                string v = l.Get();
                // Each stored string is passed by reference, and the result is written back
                // through Set, bypassing the owner's setters.
                WK.ResolveLabel(symbol, ref v, l.Type);
                l.Set(v);
            }
        }
        public void GetTokens(object symbol)
        {
            foreach (var l in _links()) WK.GetTokens(symbol, l.Get(), l.Type);
        }
        public void ApplyTokens(object symbol)
        {
            foreach (var l in _links()) l.Set(WK.ApplyTokens(symbol, l.Get(), l.Type));
            // Runs after the rewrite because token replacement can change static values, and those
            // changes must reach the scene.
            ApplyStatic();
        }
        public void OnStartClipboardCopy()
        {
            foreach (var l in _links()) l.Set(WK.OnStartClipboardCopy(l.Get()));
        }
        public void OnFinishClipboardCopy()
        {
            foreach (var l in _links()) l.Set(WK.OnFinishClipboardCopy(l.Get()));
        }
        public void OnFinishClipboardPaste()
        {
            foreach (var l in _links()) l.Set(WK.OnFinishClipboardPaste(l.Get()));
        }
        public void OnSave(int displayId, object el)
        {
            // Runs the copy start and finish steps over every link before saving, then saves each
            // stored string under its link Name.
            OnStartClipboardCopy();
            OnFinishClipboardCopy();
            WK.SaveHelper.SaveStart(displayId, el);
            foreach (var l in _links()) WK.SaveHelper.SaveLink(l.Get(), l.Name);
        }
    }
}
