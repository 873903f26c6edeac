/*
 * Hosts four portable controls in one window. Once the window loads, it writes a starting value to
 * four input tags and then starts each control's runtime. A button's Tag names the control whose
 * settings open in a modal dialog, and closing the window disposes every control. The control list
 * is rebuilt from the same four named fields on each read, so loading, settings and closing all
 * act on the same instances.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using T.Toolkit;

namespace Example
{
    /// <summary>
    /// Does the host's part: gives the input tags a value, starts the controls once the window has
    /// loaded, opens their settings and disposes them on closing.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private IPortableControl[] PortableControls
        {
            get { return new IPortableControl[] { Turbine, Plant, Terminal, Refinery }; }
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each write is awaited in turn, so all four tags hold their values before any control
            // starts below.
            await ObjectReference.ParseObject("Tag.WindSpeed").SetValueAsync(12.5);
            await ObjectReference.ParseObject("Tag.WellRate").SetValueAsync(80.0);
            await ObjectReference.ParseObject("Tag.ShipLoad").SetValueAsync(45.0);
            await ObjectReference.ParseObject("Tag.FeedRate").SetValueAsync(400.0);

            foreach (IPortableControl control in PortableControls)
                control.StartRuntime();
        }

        private void OnSettings(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag must hold an IPortableControl; anything else makes this
            // cast throw.
            IPortableControl control = (IPortableControl)((Button)sender).Tag;
            IControlConfig config = control.GetConfigControl();
            config.LoadControl(control);

            Window dialog = new Window { Title = "Settings", Owner = this, Width = 420, Height = 640 };
            Button ok = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(8) };
            // The dialog closes only when OnOK returns true, because setting DialogResult ends
            // ShowDialog. The config control must also implement IOnOK, or this cast throws on the
            // click.
            ok.Click += delegate { if (((IOnOK)config).OnOK()) dialog.DialogResult = true; };

            DockPanel panel = new DockPanel();
            // The OK button is docked at the bottom and added first, so the ScrollViewer, as the
            // DockPanel's last child, fills the space left above it.
            DockPanel.SetDock(ok, Dock.Bottom);
            panel.Children.Add(ok);
            panel.Children.Add(new ScrollViewer { Content = config });
            dialog.Content = panel;
            dialog.ShowDialog();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Every control must also implement IDisposable, or this cast throws while the window
            // closes.
            foreach (IPortableControl control in PortableControls)
                ((IDisposable)control).Dispose();
        }
    }
}
