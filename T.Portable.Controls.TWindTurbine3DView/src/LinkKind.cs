/*
 * Declares a two-value kind, Input or Output, for classifying links.
 */
using System.Windows;
using System.Windows.Threading;
using T.Toolkit.Wpf;

namespace T.Portable.Controls
{
    internal enum LinkKind
    {
        Input,
        Output
    }
}
