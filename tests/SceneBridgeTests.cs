/*
 * Drives SceneBridge through a RecordingHost that records what the bridge pushes, how often it
 * resumes and shuts down, and that can send scene messages back to it. Links wrap a local field,
 * so each test can read through Get what the bridge rewrote. The bridge sees links only through a
 * delegate over the _links field. Tag values are set through ObjectReference to trigger the
 * bridge's handler and read back to check what scene messages wrote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using T.Toolkit;
using T.Toolkit.Wpf;
using Xunit;

namespace T.Portable.Controls
{
    /// <summary>
    /// Runs the part's own SceneBridge, compiled into this assembly, with a recording host and the
    /// T.Toolkit stand-in's tags. Each test uses fresh tag names: the tags live for the whole run.
    /// </summary>
    public class SceneBridgeTests
    {
        private readonly RecordingHost _host = new RecordingHost();
        private SceneLink[] _links;
        private SceneBridge _bridge;

        // Built like the controls' BuildLinks: Get and Set reach a field of the owner.
        private static SceneLink Link(string name, string key, LinkKind kind, string text)
        {
            // Both lambdas capture this one local, so Set changes what Get returns; a null from
            // Set is stored as "".
            string field = text;
            return new SceneLink { Name = name, Key = key, Kind = kind, Type = eFieldTypeTk.Double, Get = () => field, Set = v => field = v ?? "" };
        }

        private SceneBridge Bridge(params SceneLink[] links)
        {
            _links = links;
            // The delegate reads _links on every call, so replacing the array changes what the
            // next call sees without building a new bridge.
            return _bridge = new SceneBridge(_host, () => _links);
        }

        private static string NewTag()
        {
            // The "N" format gives 32 hex digits without hyphens, so the name holds only letters,
            // digits and the one dot.
            return "Tag.T" + Guid.NewGuid().ToString("N");
        }

        private static object ValueOf(string tag)
        {
            // Blocks on the task's result; a tag nobody has written reads as null, as the dispose
            // test relies on.
            return ObjectReference.ParseObject(tag).GetValueAsync().Result;
        }

        // A tag value that cannot be read, as when the host fails to read a tag.
        private sealed class Unreadable
        {
            /// <summary>
            /// Throwing from ToString makes any conversion of this value to text fail, which lets a
            /// test make one pass over the links fail.
            /// </summary>
            public override string ToString() { throw new InvalidOperationException("unreadable"); }
        }

        private void Start()
        {
            // The callback handed to the runtime is the bridge's own HandleTagEvent, so tag
            // changes come back to the same bridge.
            _bridge.StartRuntime(new TKAsyncAction(_bridge.HandleTagEvent));
        }

        [Fact]
        public void ApplyStatic_PushesLiteralInputsNormalized_InOnePush()
        {
            Bridge(
                Link("HourOfDay", "hour", LinkKind.Input, "9"),
                Link("Running", "running", LinkKind.Input, "true"),
                Link("Pitch", "pitch", LinkKind.Input, "\"12.5\""),
                Link("Vibration", "vibration", LinkKind.Input, "2,1"),
                Link("WindSpeed", "windSpeed", LinkKind.Input, "Tag.X"),
                Link("Modes", "modes", LinkKind.Input, "{Tag.mode}"),
                Link("View", "view", LinkKind.Input, "@x"),
                Link("AutoRotate", "autoRotate", LinkKind.Input, ""),
                Link("PowerTag", "power", LinkKind.Output, "5"));

            _bridge.ApplyStatic();

            Assert.Single(_host.Pushes);
            // "9" becomes 9.0, "true" becomes 1.0 and the quoted "12.5" loses its quotes to become
            // 12.5, while "2,1" stays a string. Tag names, a {…} token, an @ name, an empty text
            // and the output link are all left out of the single push.
            Assert.Equal(new Dictionary<string, object> { { "hour", 9.0 }, { "running", 1.0 }, { "pitch", 12.5 }, { "vibration", "2,1" } }, _host.Pushes[0]);

            _links = new[] { Link("WindSpeed", "windSpeed", LinkKind.Input, "Tag.X"), Link("View", "view", LinkKind.Input, ""), Link("PowerTag", "power", LinkKind.Output, "5") };
            _bridge.ApplyStatic();
            // No link is a literal input now, so nothing is pushed and the count stays at one.
            Assert.Single(_host.Pushes);
        }

        [Fact]
        public async Task StartRuntime_PushesLiterals_ThenChangedTagValues()
        {
            string speed = NewTag(), pitch = NewTag();
            Bridge(Link("HourOfDay", "hour", LinkKind.Input, "10"), Link("WindSpeed", "windSpeed", LinkKind.Input, speed), Link("Pitch", "pitch", LinkKind.Input, pitch));

            Start();
            Assert.Equal(1, _host.Resumes);
            // Only the literal goes out at start; the two tags have no value yet, so they add
            // nothing.
            Assert.Equal(new Dictionary<string, object> { { "hour", 10.0 } }, Assert.Single(_host.Pushes));

            await ObjectReference.ParseObject(speed).SetValueAsync(7);
            // The integer 7 arrives normalized to 7.0.
            Assert.Equal(new Dictionary<string, object> { { "windSpeed", 7.0 } }, _host.Pushes[1]);

            // The same value again, and a NaN, push nothing.
            await ObjectReference.ParseObject(speed).SetValueAsync(7.0);
            await ObjectReference.ParseObject(speed).SetValueAsync(double.NaN);
            await ObjectReference.ParseObject(speed).SetValueAsync("7");
            // 7.0 equals the last pushed value, NaN is skipped, and the string "7" normalizes to
            // the same 7.0, so no push is added.
            Assert.Equal(2, _host.Pushes.Count);

            // A pass that fails on a later link pushes nothing; the next pass still sends the
            // earlier link's new value.
            await ObjectReference.ParseObject(pitch).SetValueAsync(new Unreadable());
            await ObjectReference.ParseObject(speed).SetValueAsync(8);
            await ObjectReference.ParseObject(pitch).SetValueAsync(3);
            // Setting speed to 8 while pitch is still unreadable pushes nothing either, so the
            // third push, sent once pitch becomes 3, carries both values.
            Assert.Equal(new Dictionary<string, object> { { "windSpeed", 8.0 }, { "pitch", 3.0 } }, _host.Pushes[2]);
        }

        [Fact]
        public async Task StartRuntime_WhileUpdatingReport_RegistersNoChangeEvent()
        {
            string speed = NewTag();
            Bridge(Link("WindSpeed", "windSpeed", LinkKind.Input, speed));
            // The flag is static and shared by all tests, so it is cleared in finally even if
            // Start throws.
            WK.IsUpdatingReport = true;
            try { Start(); }
            finally { WK.IsUpdatingReport = false; }

            await ObjectReference.ParseObject(speed).SetValueAsync(7);

            Assert.Empty(_host.Pushes);
        }

        [Fact]
        public async Task SceneMessages_WriteOutputsSelectionAndInputs()
        {
            string power = NewTag(), selected = NewTag(), hour = NewTag();
            Bridge(
                Link("HourOfDay", "hour", LinkKind.Input, hour),
                Link("WindSpeed", "windSpeed", LinkKind.Input, "9"),
                Link("PowerTag", "power", LinkKind.Output, power),
                Link("SelectedTag", "selected", LinkKind.Output, selected));
            Start();

            // Only "power=5" has a name and an "=": "bad" and "=5" are skipped, and the text is
            // written to the tag as the number 5.0.
            _host.Send("out|power=5;bad;=5");
            Assert.Equal(5.0, ValueOf(power));

            // The same raw text again is not written.
            await ObjectReference.ParseObject(power).SetValueAsync(1.0);
            // The tag was changed to 1.0 in between, yet nothing is written: the comparison is
            // with the last message text, not the tag's current value.
            _host.Send("out|power=5");
            Assert.Equal(1.0, ValueOf(power));

            _host.Send("select|Tank3");
            Assert.Equal("Tank3", ValueOf(selected));

            _host.Send("write|hour|14");
            // windSpeed is linked to the literal "9" rather than a tag, so this write has no tag
            // to reach, while hour gets 14.0.
            _host.Send("write|windSpeed|3");
            Assert.Equal(14.0, ValueOf(hour));
        }

        [Fact]
        public void SceneMessages_BeforeStartAndAfterDispose_WriteNothing_ErrorsAreLogged()
        {
            string power = NewTag(), selected = NewTag(), hour = NewTag();
            Bridge(
                Link("HourOfDay", "hour", LinkKind.Input, hour),
                Link("PowerTag", "power", LinkKind.Output, power),
                Link("SelectedTag", "selected", LinkKind.Output, selected));
            Action sendAll = () => { _host.Send("out|power=5"); _host.Send("select|Tank3"); _host.Send("write|hour|14"); };

            StringBuilder log = new StringBuilder();
            TextWriterTraceListener listener = new TextWriterTraceListener(new System.IO.StringWriter(log));
            Trace.Listeners.Add(listener);
            try
            {
                // An error message is logged even before Start, with the prefix the assertion
                // below looks for.
                _host.Send("error|boom");
                sendAll();
                Start();
                _bridge.Dispose();
                sendAll();
            }
            finally { Trace.Listeners.Remove(listener); }

            Assert.Contains("Demo3D scene: boom", log.ToString());
            Assert.Equal(1, _host.Shutdowns);
            // All three tags are still unset, so messages sent before Start and after Dispose
            // wrote nothing.
            Assert.Null(ValueOf(power));
            Assert.Null(ValueOf(selected));
            Assert.Null(ValueOf(hour));
        }

        [Fact]
        public void ApplyTokens_RewritesLinks_AndPushesResultingLiterals()
        {
            Bridge(Link("HourOfDay", "hour", LinkKind.Input, "{Hour}"), Link("PowerTag", "power", LinkKind.Output, "Tag.{Unit}Power"));

            _bridge.ApplyTokens(new Dictionary<string, string> { { "Hour", "12" }, { "Unit", "T1" } });

            Assert.Equal("12", _links[0].Get());
            Assert.Equal("Tag.T1Power", _links[1].Get());
            // The token in the input becomes "12" and is pushed as 12.0; the output's rewritten
            // tag name is stored but never pushed.
            Assert.Equal(new Dictionary<string, object> { { "hour", 12.0 } }, Assert.Single(_host.Pushes));
        }

        [Fact]
        public void ResolveLabels_RewritesLabels()
        {
            Bridge(Link("WindSpeed", "windSpeed", LinkKind.Input, "Tag.#Area.Speed"));

            _bridge.ResolveLabels(new Dictionary<string, string> { { "Area", "North" } });

            // "#Area" is replaced by its value, leaving the rest of the text as it was.
            Assert.Equal("Tag.North.Speed", _links[0].Get());
        }

        [Fact]
        public void OnSave_SavesEveryLinkUnderItsName()
        {
            Bridge(Link("HourOfDay", "hour", LinkKind.Input, "10"), Link("PowerTag", "power", LinkKind.Output, "Tag.Power"));
            XElement el = new XElement("Control");

            _bridge.OnSave(1, el);

            Assert.Equal("10", (string)el.Attribute("HourOfDay"));
            // Attributes are named after each link's Name, not its Key.
            Assert.Equal("Tag.Power", (string)el.Attribute("PowerTag"));
        }
    }
}
