using System.Windows;
using System.Windows.Controls;
using T.Portable.Controls;
using T.Toolkit;

namespace T.Portable.Controls
{
    /// <summary>
    /// Interaction logic for TWindTurbine3DViewConfig.xaml
    /// </summary>
    public partial class TWindTurbine3DViewConfig : UserControl, IControlConfig, IOnOK
    {
        public TWindTurbine3DViewConfig()
        {
            InitializeComponent();
        }

        /// <summary>Loads the control configuration.</summary>
        /// <param name="control">Control instance being configured.</param>
        public void LoadControl(object control)
        {
            // DataContext becomes null when the object is not a TWindTurbine3DView, leaving
            // bindings empty.
            DataContext = control as TWindTurbine3DView;
        }

        /// <summary>Handles configuration acceptance.</summary>
        /// <returns>True when the modal closes.</returns>
        public bool OnOK()
        {
            // Nothing is validated or committed here; accepting always closes.
            return true;
        }
    }
}
