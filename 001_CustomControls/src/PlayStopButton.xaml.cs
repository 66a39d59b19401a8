/*
 * Wraps the tglStart toggle button from the XAML, exposing its checked state as a plain bool and
 * the button itself through InnerControl so callers can reach its events and icons.
 */
using System.Windows;
using System.Windows.Controls;

namespace CustomControls
{
    /// <summary>
    /// Interaction logic for PlayStopButton.xaml
    /// </summary>
    public partial class PlayStopButton : UserControl
    {
        public PlayStopButton()
        {
            InitializeComponent();
        }

        public bool IsChecked
        {
            // A null (indeterminate) state reads as false.
            get { return tglStart.IsChecked == true; }
            set { tglStart.IsChecked = value; }
        }

        public ToggleImageButton InnerControl
        {
            get { return tglStart; }
        }

        private void tglStart_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void tglStart_Unchecked(object sender, RoutedEventArgs e)
        {

        }
    }
}
