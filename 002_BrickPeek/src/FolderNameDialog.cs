namespace BrickPeek
{
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// This class holds the logic for the dialog that asks for a new folder's name
    /// </summary>
    public partial class FolderNameDialog
    {
        /// <summary>
        /// Initializes a new instance of FolderNameDialog
        /// </summary>
        public FolderNameDialog()
        {
            this.InitializeComponent();
            this.txtFolderName.Focus();
        }

        /// <summary>
        /// Gets the name that was typed
        /// </summary>
        public string FolderName
        {
            get { return this.txtFolderName.Text; }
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
        /// OK was clicked
        /// </summary>
        /// <param name="sender">sending object</param>
        /// <param name="e">event args</param>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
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
