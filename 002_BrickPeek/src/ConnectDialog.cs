namespace BrickPeek
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using Lego.Ev3.Core;
    using Lego.Ev3.Desktop;

    /// <summary>
    /// This is a custom-made dialog to replace the standard usb / bluetooth dialogs.
    /// </summary>
    public partial class ConnectDialog
    {
        #region Fields

        /// <summary>
        /// The actual connection object
        /// </summary>
        public BrickHelper Connection;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of ConnectDialog
        /// </summary>
        public ConnectDialog()
        {
            // InitializeComponent must run first, because cmbPort does not exist until the XAML
            // has been loaded.
            this.InitializeComponent();
            this.InitializeComPortCombo();
        }

        /// <summary>
        /// Initializes a new instance of ConnectDialog
        /// </summary>
        /// <param name="brickHelper">The brickhelper object</param>
        public ConnectDialog(BrickHelper brickHelper)
        {
            this.InitializeComponent();
            // The connection passed in is kept unless a later connect succeeds, so a failed
            // attempt leaves it as it was.
            this.Connection = brickHelper;
            this.InitializeComPortCombo();
        }

        /// <summary>
        /// Initilizes the drop down list of com ports.
        /// </summary>
        private void InitializeComPortCombo()
        {
            // Fills the list with COM0 through COM254, which is 255 entries.
            for (int i = 0; i < 255; i++)
                this.cmbPort.Items.Add("COM" + i);

            // Item i is "COM" + i, so index 9 selects "COM9".
            this.cmbPort.SelectedIndex = 9;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the value for the combobox
        /// </summary>
        public string DefaultComPort
        {
            // Returns null when nothing is selected.
            get { return (string)this.cmbPort.SelectedItem; }
            set
            {
                // -1 means no match. A value that is not in the list leaves the current selection
                // as it is.
                int selection = -1;
                for (int i = 0; i < this.cmbPort.Items.Count; i++)
                {
                    if ((string)this.cmbPort.Items[i] == value)
                        selection = i;
                }

                if (selection >= 0)
                    this.cmbPort.SelectedIndex = selection;
            }
        }

        /// <summary>
        /// Gets or sets the value for the textbox
        /// </summary>
        public string DefaultIpAddress
        {
            get { return this.tbWifiIpAddress.Text; }
            set { this.tbWifiIpAddress.Text = value; }
        }

        #endregion

        #region Events

        /// <summary>
        /// Allows the form being draged around
        /// </summary>
        /// <param name="sender">sending object</param>
        /// <param name="e">event args</param>
        private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Closes the dialog
        /// </summary>
        /// <param name="sender">sending object</param>
        /// <param name="e">event args</param>
        private void btnCloseApp_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Make an usb connection
        /// </summary>
        /// <param name="sender">sending object</param>
        /// <param name="e">event args</param>
        private void btnConnectUsb_Click(object sender, RoutedEventArgs e)
        {
            this.Connect(Ev3ConnectionType.Usb);
        }

        /// <summary>
        /// Make a Bluetooth connection
        /// </summary>
        /// <param name="sender">sending object</param>
        /// <param name="e">event args</param>
        private void btnConnectBluetooth_Click(object sender, RoutedEventArgs e)
        {
            this.Connect(Ev3ConnectionType.Bluetooth);
        }

        /// <summary>
        /// Make a Wifi connection
        /// </summary>
        /// <param name="sender">sending object</param>
        /// <param name="e">event args</param>
        private void btnConnectWifi_Click(object sender, RoutedEventArgs e)
        {
            this.Connect(Ev3ConnectionType.Wifi);
        }

        #endregion

        #region Connect
        /// <summary>
        /// Operates the connection
        /// </summary>
        /// <param name="connectionType">The type of connection</param>
        private async void Connect(Ev3ConnectionType connectionType)
        {
            Brick brick = null;
            // Every path that closes the dialog puts the arrow cursor back.
            this.Cursor = Cursors.Wait;

            try
            {
                // USB needs no input. Bluetooth uses the selected port name and Wi-Fi uses the
                // text box text exactly as typed. Neither value is checked here.
                switch (connectionType)
                {
                    case Ev3ConnectionType.Usb:
                        brick = new Brick(new UsbCommunication());
                        break;
                    case Ev3ConnectionType.Bluetooth:
                        var port = (string)this.cmbPort.SelectedItem;
                        brick = new Brick(new BluetoothCommunication(port));
                        break;
                    case Ev3ConnectionType.Wifi:
                        var ipAddress = this.tbWifiIpAddress.Text;
                        brick = new Brick(new NetworkCommunication(ipAddress));
                        break;
                }

                if (brick == null)
                {
                    this.Cursor = Cursors.Arrow;
                    this.DialogResult = false;
                    this.Close();
                }

                try
                {
                    await brick.ConnectAsync();
                }
                catch (System.IO.IOException)
                {
                    // An IOException from the connect call becomes an ApplicationException, and
                    // the outer catch turns that into a false result.
                    throw new ApplicationException("No brick connected");
                }

                // Connection is replaced only after the connect call returns without throwing.
                this.Connection = new BrickHelper(brick);

                // A true result tells the caller that Connection holds the new brick.
                this.DialogResult = true;
                this.Cursor = Cursors.Arrow;
                this.Close();
            }
            catch (Exception)
            {
                // Any exception ends the dialog with a false result. The caller never sees the
                // cause.
                this.Cursor = Cursors.Arrow;
                this.DialogResult = false;
                this.Close();
            }
        }
        #endregion
    }
}
