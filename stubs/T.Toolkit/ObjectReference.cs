// Plain stand-in for the host's toolkit: the host's tags, held in memory by name.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using T.Toolkit.Wpf;

namespace T.Toolkit
{
    /// <summary>A reference to one tag. References to the same name share its value and handlers.</summary>
    public sealed class ObjectReference : IDisposable
    {
        private sealed class Tag
        {
            public object Value;
            public readonly List<ObjectReference> Refs = new List<ObjectReference>();
        }

        private static readonly object s_lock = new object();
        private static readonly Dictionary<string, Tag> s_tags = new Dictionary<string, Tag>();

        private readonly Tag _tag;
        private readonly List<TKAsyncAction> _handlers = new List<TKAsyncAction>();

        private ObjectReference(Tag tag)
        {
            _tag = tag;
        }

        /// <summary>A reference for a name that starts with "Tag.", "Server." or "Client.", else null.</summary>
        public static ObjectReference ParseObject(string name)
        {
            if (name == null) return null;
            name = name.Trim();
            if (!name.StartsWith("Tag.") && !name.StartsWith("Server.") && !name.StartsWith("Client.")) return null;
            lock (s_lock)
            {
                Tag tag;
                if (!s_tags.TryGetValue(name, out tag)) s_tags[name] = tag = new Tag();
                return new ObjectReference(tag);
            }
        }

        /// <summary>One object name, optionally written "@Name" or "{Name}", else null.</summary>
        public static ObjectReference ParseExpression(string text, object context)
        {
            return text == null ? null : ParseObject(WK.UntokenizeObjectName(text.Trim()));
        }

        /// <summary>Runs the handler once, now.</summary>
        public static void AddEventToExecute(TKAsyncAction handler)
        {
            handler();
        }

        public Task<object> GetValueAsync()
        {
            lock (s_lock) return Task.FromResult(_tag.Value);
        }

        /// <summary>Stores the value, then awaits every handler registered on a reference to this tag.</summary>
        public async Task SetValueAsync(object value)
        {
            List<TKAsyncAction> handlers = new List<TKAsyncAction>();
            lock (s_lock)
            {
                _tag.Value = value;
                foreach (ObjectReference r in _tag.Refs) handlers.AddRange(r._handlers);
            }
            foreach (TKAsyncAction h in handlers) await h();
        }

        public void RegisterEvent(TKAsyncAction handler)
        {
            lock (s_lock)
            {
                if (!_tag.Refs.Contains(this)) _tag.Refs.Add(this);
                _handlers.Add(handler);
            }
        }

        public void Dispose()
        {
            lock (s_lock)
            {
                _tag.Refs.Remove(this);
                _handlers.Clear();
            }
        }
    }
}
