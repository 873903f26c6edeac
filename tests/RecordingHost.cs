using System;
using System.Collections.Generic;
using System.Windows;

namespace T.Portable.Controls
{
    /// <summary>An ISceneHost that records what the bridge sends and lets a test send scene messages.</summary>
    internal sealed class RecordingHost : ISceneHost
    {
        public readonly List<Dictionary<string, object>> Pushes = new List<Dictionary<string, object>>();
        public int Resumes;
        public int Shutdowns;

        public FrameworkElement View { get { return null; } }

        public event Action<string> Message;

        public void Push(IDictionary<string, object> values) { Pushes.Add(new Dictionary<string, object>(values)); }

        public void Send(string message) { Message(message); }

        public void Shutdown() { Shutdowns++; }

        public void Resume() { Resumes++; }
    }
}
