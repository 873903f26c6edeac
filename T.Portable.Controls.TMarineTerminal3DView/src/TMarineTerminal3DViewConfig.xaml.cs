using System.Windows.Controls;
using T.Toolkit;

namespace T.Portable.Controls {

    /// <summary>
    /// Interaction logic for TMarineTerminal3DViewConfig.xaml
    /// </summary>
    public partial class TMarineTerminal3DViewConfig : UserControl, IControlConfig, IOnOK {
        public TMarineTerminal3DViewConfig() {
            InitializeComponent();
        }

        /// <summary>
        /// Binds the dialog to the control; any other object leaves the bindings empty.
        /// </summary>
        public void LoadControl(object control) => DataContext = control as TMarineTerminal3DView;

        /// <summary>
        /// Bindings write straight into the control, so accepting always closes.
        /// </summary>
        public bool OnOK() => true;
    }
}
