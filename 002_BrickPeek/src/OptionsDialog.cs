namespace BrickPeek
{
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// This class holds the logic for the options dialog
    /// </summary>
    public partial class OptionsDialog
    {
        /// <summary>
        /// Initializes a new instance of OptionsDialog
        /// </summary>
        public OptionsDialog()
        {
            this.InitializeComponent();
            // Focus starts in the retry count box, so the user can type a number straight away.
            this.txtRetryCount.Focus();
        }

        /// <summary>
        /// Allows the form being draged around
        /// </summary>
        /// <param name="sender">sending object</param>
        /// <param name="e">event args</param>
        private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                this.DragMove();
        }

        /// <summary>
        /// Gets or sets a value indicating whether to retry a command when the timeout happens
        /// </summary>
        public bool AllowRetries
        {
            get 
            {
                // An indeterminate (null) check state counts as false.
                return this.chkAllowRetries.IsChecked == true;
            }

            set
            {
                this.chkAllowRetries.IsChecked = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of retries if a timeout happens.
        /// </summary>
        public int MaxRetries
        {
            // int.Parse throws on empty or non-numeric text and on values outside the int range;
            // OK does not close on such text while retries are allowed.
            get { return int.Parse(this.txtRetryCount.Text); }
            set { this.txtRetryCount.Text = value.ToString(); }
        }

        /// <summary>
        /// OK was clicked
        /// </summary>
        /// <param name="sender">sending object</param>
        /// <param name="e">event args</param>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // A true result tells the caller to read AllowRetries and MaxRetries. A false result
            // means they should be ignored.
            if (this.AllowRetries && !int.TryParse(this.txtRetryCount.Text, out _))
            {
                this.txtRetryCount.Focus();
                return;
            }

            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Cancel was clicked
        /// </summary>
        /// <param name="sender">sending object</param>
        /// <param name="e">event args</param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
