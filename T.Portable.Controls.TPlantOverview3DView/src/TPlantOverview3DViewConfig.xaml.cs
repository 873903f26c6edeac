namespace T.Portable.Controls
{
  using System.Windows.Controls;
  using T.Toolkit;

  /// <summary>
  /// Interaction logic for TPlantOverview3DViewConfig.xaml
  /// </summary>
  public partial class TPlantOverview3DViewConfig : UserControl, IControlConfig, IOnOK
  {
    public TPlantOverview3DViewConfig()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Binds the dialog to the control; any other object leaves the bindings empty.
    /// </summary>
    public void LoadControl(object control)
    {
      DataContext = control as TPlantOverview3DView;
    }

    /// <summary>
    /// Bindings write straight into the control, so accepting always closes.
    /// </summary>
    public bool OnOK()
    {
      return true;
    }
  }
}
