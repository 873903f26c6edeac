// Plain stand-in for the host's toolkit: the types that the parts use, and only their used members.
using System.Threading.Tasks;

namespace T.Toolkit
{
    /// <summary>Handler that the host runs when a linked value changes.</summary>
    public delegate Task TKAsyncAction();

    /// <summary>Field types of a link, for labels and tokens.</summary>
    public enum eFieldTypeTk
    {
        Double,
        Number,
        Float,
        String,
        Object,
        Expression,
        ObjectOrString
    }

    /// <summary>Tells the host's property editor what a field holds.</summary>
    public sealed class EditInfo
    {
        public static readonly EditInfo FactoryExpression = new EditInfo();
        public static readonly EditInfo FactoryObject = new EditInfo();
        public static readonly EditInfo FactoryObjectOrString = new EditInfo();
    }

    /// <summary>A control that the host loads, starts, configures and saves.</summary>
    public interface IPortableControl
    {
        void StartRuntime();
        IControlConfig GetConfigControl();
        void GetStrings(object replaceControl);
        void ApplyStrings(object replaceControl);
        void GetLabels(object symbol);
        void ResolveLabels(object symbol);
        void GetTokens(object symbol);
        void ApplyTokens(object symbol);
        void OnStartClipboardCopy();
        void OnFinishClipboardCopy();
        void OnFinishClipboardPaste();
        void OnSave(int displayId, object el);
    }

    /// <summary>Script and style files that the control's HTML5 version loads.</summary>
    public interface IHTML5ControlDependencies
    {
        string[] ControlDataJS { get; }
        string[] ControlDataCSS { get; }
    }

    /// <summary>A control's configuration dialog.</summary>
    public interface IControlConfig
    {
        void LoadControl(object control);
    }

    /// <summary>A configuration dialog that is asked before it closes on OK.</summary>
    public interface IOnOK
    {
        bool OnOK();
    }
}
