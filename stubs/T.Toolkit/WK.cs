// Plain stand-in for the host's toolkit: the helpers that the parts call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Resources;
using System.Xml.Linq;

namespace T.Toolkit.Wpf
{
    public static class WK
    {
        // Symbols are an IDictionary<string, string>: a token is written {Name}, a label #Name.
        private static readonly Regex s_token = new Regex(@"\{([A-Za-z0-9]+)\}");
        private static readonly Regex s_label = new Regex(@"#([A-Za-z0-9]+)");

        public static bool IsDesignMode
        {
            get { return DesignerProperties.GetIsInDesignMode(new DependencyObject()); }
        }

        public static bool IsUpdatingReport { get; set; }

        /// <summary>The host registers the control here; the stand-in has nothing to register.</summary>
        public static void EndInit(IPortableControl control)
        {
        }

        /// <summary>The name without a leading "@" or surrounding "{ }".</summary>
        public static string UntokenizeObjectName(string name)
        {
            if (name.StartsWith("@")) return name.Substring(1);
            if (name.StartsWith("{") && name.EndsWith("}")) return name.Substring(1, name.Length - 2);
            return name;
        }

        public static void ExceptionLog(Exception ex, object source = null)
        {
            Trace.TraceError(source == null ? ex.ToString() : source + ": " + ex);
        }

        public static void Dispose<T>(ref T obj) where T : class, IDisposable
        {
            if (obj != null) obj.Dispose();
            obj = null;
        }

        public static void GetTokens(object symbol, string text, eFieldTypeTk type)
        {
            Collect(s_token, symbol, text);
        }

        public static string ApplyTokens(object symbol, string text, eFieldTypeTk type)
        {
            return Replace(s_token, symbol, text);
        }

        public static void GetLabel(object symbol, string text, eFieldTypeTk type)
        {
            Collect(s_label, symbol, text);
        }

        public static void ResolveLabel(object symbol, ref string text, eFieldTypeTk type)
        {
            text = Replace(s_label, symbol, text);
        }

        private static void Collect(Regex names, object symbol, string text)
        {
            IDictionary<string, string> d = (IDictionary<string, string>)symbol;
            foreach (Match m in names.Matches(text ?? ""))
                if (!d.ContainsKey(m.Groups[1].Value)) d[m.Groups[1].Value] = "";
        }

        private static string Replace(Regex names, object symbol, string text)
        {
            IDictionary<string, string> d = (IDictionary<string, string>)symbol;
            string value;
            // Names without a value keep their token or label.
            return names.Replace(text ?? "", m => d.TryGetValue(m.Groups[1].Value, out value) && !string.IsNullOrEmpty(value) ? value : m.Value);
        }

        // The host rewrites object names when copying between projects; the stand-in has one project.
        public static string OnStartClipboardCopy(string text)
        {
            return text;
        }

        public static string OnFinishClipboardCopy(string text)
        {
            return text;
        }

        public static string OnFinishClipboardPaste(string text)
        {
            return text;
        }

        public static byte[] GetImageFromUri(string uri)
        {
            StreamResourceInfo info = Application.GetResourceStream(new Uri(uri, UriKind.Absolute));
            using (Stream s = info.Stream)
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>Writes a control's links into the display's XML element.</summary>
        public static class SaveHelper
        {
            private static XElement s_element;

            public static void SaveStart(int displayId, object el)
            {
                s_element = (XElement)el;
            }

            public static void SaveLink(string value, string name)
            {
                s_element.SetAttributeValue(name, value);
            }
        }
    }
}
