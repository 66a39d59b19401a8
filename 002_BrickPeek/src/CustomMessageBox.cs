namespace BrickPeek
{
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// Implements a very simple messagebox
    /// </summary>
    public partial class CustomMessageBox
    {
        /// <summary>
        /// Initializes a new instance of CustomMessageBox
        /// </summary>
        public CustomMessageBox()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Shows the messagebox and waits for user to respond
        /// </summary>
        /// <param name="title">Title to show</param>
        /// <param name="body">Body to show</param>
        public void Show(string title, string body)
        {
            this.txtTitle.Text = title;
            this.txtBody.Text = body;
            // ShowDialog blocks until the box is closed. Title and body are set first so they show
            // as soon as the box opens.
            this.ShowDialog();
        }

        /// <summary>
        /// Allows the msgbox being draged around
        /// </summary>
        /// <param name="sender">sending object</param>
        /// <param name="e">event args</param>
        private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no title bar (WindowStyle None), so dragging the body is the only way
            // to move it. DragMove runs only while the left button is held.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Closes the messagebox
        /// </summary>
        /// <param name="sender">sending object</param>
        /// <param name="e">event args</param>
        private void BtnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
