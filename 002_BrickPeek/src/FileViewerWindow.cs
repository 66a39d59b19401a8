namespace BrickPeek
{
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// Shows the bytes of a brick file
    /// </summary>
    public partial class FileViewerWindow
    {
        /// <summary>
        /// Initializes a new instance of FileViewerWindow
        /// </summary>
        public FileViewerWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Shows the given bytes in place of those shown before
        /// </summary>
        /// <param name="content">The file's bytes</param>
        public void SetContent(byte[] content)
        {
            this.byteBox.Bytes = content;
        }

        /// <summary>
        /// Allows the window being draged around
        /// </summary>
        /// <param name="sender">sending object</param>
        /// <param name="e">event args</param>
        private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                this.DragMove();
        }

        /// <summary>
        /// Closes the viewer
        /// </summary>
        /// <param name="sender">sending object</param>
        /// <param name="e">event args</param>
        private void BtnCloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
