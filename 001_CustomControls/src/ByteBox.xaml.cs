using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CustomControls
{
    /// <summary>
    /// The numeric values matter: UnisizeClustered equals Unisize + Clustering, but the rendering
    /// code compares against each value with == rather than testing flags.
    /// </summary>
    public enum DisplayAttribute
    {
        /// <summary>
        /// Default display attributes
        /// </summary>
        None = 0,

        /// <summary>
        /// Each group of bytes (defined by ClusterSize property) will be displayed with a bigger horizontal
        /// gap between them
        /// </summary>
        Clustering = 1,

        /// <summary>
        /// Each byte will be displayed inside a box with the same size. Some display modes may not benefit
        /// if this attribute is selected. For example Hex format displays need 2 characters for each 
        /// byte so it won't make sense to force a unisize on the display
        /// </summary>
        Unisize = 2,

        /// <summary>
        /// Unisize + Clustering. Check above for more information
        /// </summary>
        UnisizeClustered = 3,
    }

    public enum Displaymode
    {
        /// <summary>
        /// Display as extended ascii text
        /// </summary>
        Text,

        /// <summary>
        /// Display as ascii text: non-ascii characters will be displayed as asterisks (*)
        /// </summary>
        DisplayableText,

        /// <summary>
        /// Displaya as hexadecimal codes
        /// </summary>
        Hexcodes,

        /// <summary>
        /// Display as decimal codes
        /// </summary>
        DecimalCodes,

        /// <summary>
        /// Display as binary codes
        /// </summary>
        Binary
    }

    /// <summary>
    /// Interaction logic for ByteBox.xaml
    /// </summary>
    public partial class ByteBox : UserControl
    {
        /// <summary>
        /// Stays null until a non-null array is assigned; SetBytes ignores null and keeps the
        /// previous array.
        /// </summary>
        private byte[] _bytes = null;
        private Displaymode _displayMode = Displaymode.Hexcodes;
        private DisplayAttribute _attr = DisplayAttribute.None;
        private SolidColorBrush _currentSelectionColor = SystemColors.HighlightBrush;
        /// <summary>
        /// -1 means no plain click has happened yet, or its cell is gone, so such a shift-click
        /// behaves like a plain click.
        /// </summary>
        private int _lastSelectedIndex = -1;
        /// <summary>
        /// Maps a cell index (int) to the brush it was highlighted with; it survives a rebuild so
        /// highlights are reapplied to the new cells by position.
        /// </summary>
        private Hashtable _selections = new Hashtable();

        public ByteBox()
        {
            InitializeComponent();
            // Each cluster holds this many bytes before the next wider gap.
            ClusterSize = 6;
        }

        public byte[] Bytes
        {
            get { return this._bytes; }
            set { this.SetBytes(value); }
        }

        /// <summary>
        /// Takes a DisplayAttribute enum value which will decide the look and feel of the text display
        /// </summary>
        public DisplayAttribute DisplayAttributes
        {
            get { return _attr; }
            set
            {
                _attr = value;
                SetBytes(_bytes);
            }
        }

        public Displaymode DisplayMode
        {
            get { return _displayMode; }
            set
            {
                _displayMode = value;
                SetBytes(_bytes);
            }
        }

        public SolidColorBrush SelectionColor
        {
            get { return _currentSelectionColor; }
            set
            {
                _currentSelectionColor = value;
            }
        }

        public void ClearSelections()
        {
            _selections = new Hashtable();
            SetBytes(_bytes);
        }

        public int ClusterSize { get; set; }

        /// <summary>
        /// Rebuilds every cell from scratch, so any change to mode or attributes costs one Border
        /// and TextBlock per byte.
        /// </summary>
        private void SetBytes(byte[] value)
        {
            // Cleared before the null check, so assigning null empties the display while Bytes
            // still returns the old array.
            pnlTextElements.Children.Clear();
            if (value == null)
                return;

            this._bytes = value;

            // True only for the first byte, which gets the wide left margin when clustering so
            // that the first group is indented like the others.
            Boolean isFirstByte = true;
            Int32 currentCluster = 0;

            foreach (Byte b in this._bytes)
            {
                var tb = new TextBlock { TextAlignment = TextAlignment.Right };

                Thickness thickness = new Thickness(1, 1, 0, 0);

                if (isFirstByte)
                {
                    // Width values below are fixed pixel sizes picked per format, e.g. 16 for two
                    // hex digits and 52 for eight binary digits.
                    if (_attr == DisplayAttribute.Clustering || _attr == DisplayAttribute.UnisizeClustered)
                        thickness = new Thickness(10d, 1d, 0d, 0d);
                    isFirstByte = false;
                }

                switch (_displayMode)
                {
                    case Displaymode.DecimalCodes:
                        tb.Text = b.ToString();
                        if (_attr == DisplayAttribute.Unisize || _attr == DisplayAttribute.UnisizeClustered)
                            tb.Width = 20;
                        break;
                    case Displaymode.DisplayableText:
                        tb.Text = GetDisplayableChar((char)b).ToString();
                        if (_attr == DisplayAttribute.Unisize || _attr == DisplayAttribute.UnisizeClustered)
                            tb.Width = 10;
                        break;
                    case Displaymode.Hexcodes:
                        tb.Text = b.ToString("X2");
                        if (_attr == DisplayAttribute.Unisize || _attr == DisplayAttribute.UnisizeClustered)
                            tb.Width = 16;
                        break;
                    case Displaymode.Text:
                        tb.Text = ((char)b).ToString();
                        if (_attr == DisplayAttribute.Unisize || _attr == DisplayAttribute.UnisizeClustered)
                            tb.Width = 10;
                        break;
                    case Displaymode.Binary:
                        tb.Text = Convert.ToString(b, 2).PadLeft(8, '0');
                        if (_attr == DisplayAttribute.Unisize || _attr == DisplayAttribute.UnisizeClustered)
                            tb.Width = 52;
                        break;
                }

                switch (_attr)
                {
                    case DisplayAttribute.None:
                        break;
                    case DisplayAttribute.Clustering:
                        // With ClusterSize 6, bytes 0-5 form the first group; byte 6 sees the
                        // counter at 6, gets the wide margin and restarts the count at 1.
                        if (currentCluster >= this.ClusterSize)
                        {
                            thickness = new Thickness(10d, 1d, 0d, 0d);
                            currentCluster = 0;
                        }
                        currentCluster++;
                        break;
                    case DisplayAttribute.Unisize:
                        break;
                    case DisplayAttribute.UnisizeClustered:
                        if (currentCluster >= this.ClusterSize)
                        {
                            thickness = new Thickness(10d, 1d, 0d, 0d);
                            currentCluster = 0;
                        }
                        currentCluster++;
                        break;
                    default:
                        // Only reached for a combined value outside the four named members, e.g. a
                        // cast integer.
                        throw new ArgumentOutOfRangeException();
                }

                var elem = new Border
                {
                    Height = 18,
                    Margin = thickness,
                    BorderBrush = Brushes.DarkSlateGray,
                    BorderThickness = new Thickness(1),
                    Background = Brushes.Transparent,
                    Child = tb
                };
                elem.MouseDown += elem_MouseDown;

                this.pnlTextElements.Children.Add(elem);
            }

            // Indexes beyond a shorter array keep their highlight for a later, longer one, and a
            // shift-click range cannot start beyond it.
            if (_lastSelectedIndex >= this._bytes.Length)
                _lastSelectedIndex = -1;
            foreach (var i in _selections.Keys)
            {
                if ((int)i >= this._bytes.Length)
                    continue;
                var border = (Border)pnlTextElements.Children[(int)i];
                border.Background = (Brush)_selections[i];
            }
        }

        private void elem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var currentBorder = (Border)sender;
            var currentIndex = pnlTextElements.Children.IndexOf(currentBorder);
            // The shift range runs from the last plain-clicked cell; the anchor is not moved by
            // shift-clicks.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) > 0 && _lastSelectedIndex != -1)
            {
                if (_lastSelectedIndex < currentIndex)
                {
                    for (var i = _lastSelectedIndex; i <= currentIndex; i++)
                    {
                        var border = (Border)pnlTextElements.Children[i];
                        border.Background = _currentSelectionColor;
                        _selections[i] = _currentSelectionColor;
                    }
                }
                else
                {
                    for (var i = currentIndex; i <= _lastSelectedIndex; i++)
                    {
                        var border = (Border)pnlTextElements.Children[i];
                        border.Background = _currentSelectionColor;
                        _selections[i] = _currentSelectionColor;
                    }
                }
            }
            else
            {
                // Any non-transparent background counts as selected, so a plain click toggles the
                // cell off whatever colour it has.
                if (currentBorder.Background != Brushes.Transparent)
                {
                    currentBorder.Background = Brushes.Transparent;
                    _selections.Remove(currentIndex);
                }
                else
                {
                    currentBorder.Background = _currentSelectionColor;
                    _selections[currentIndex] = _currentSelectionColor;
                }

                this._lastSelectedIndex = currentIndex;
            }
        }

        /// <summary>
        /// The (char)b cast maps each byte straight to the same code point, so the listed values
        /// above 126 are single Latin-1 letters allowed through.
        /// </summary>
        private static char GetDisplayableChar(char value)
        {
            // see http://www.asciitable.com/ 
            var chr = (int)value;
            if (!(chr >= 32 && chr <= 126) && !(chr == 197 || chr == 198 || chr == 216 || chr == 229 || chr == 230 || chr == 248))
                return '*';
            return value;
        }
    }
}
