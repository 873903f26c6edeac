using System;
using System.Collections.Generic;
using System.Windows;

namespace T.Portable.Controls
{
    /// <summary>A WPF host that renders the browser based 3D scene.</summary>
    internal interface ISceneHost
    {
        /// <summary>Gets the view to add to the visual tree.</summary>
        FrameworkElement View { get; }

        /// <summary>Sends changed tag values to the scene.</summary>
        void Push(IDictionary<string, object> values);

        /// <summary>Raised for control to host messages.</summary>
        event Action<string> Message;

        /// <summary>Stops the browser based host.</summary>
        void Shutdown();

        /// <summary>Resumes a suspended browser based host.</summary>
        void Resume();
    }
}
