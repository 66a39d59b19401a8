using System.Windows;
using System.Windows.Controls;

namespace CustomControls
{
    /// <summary>
    /// Interaction logic for GradientMeter.xaml
    /// </summary>
    public partial class GradientMeter : UserControl
    {
        private double _value = 0d;

        public GradientMeter()
        {
            InitializeComponent();
            MinValue = 0d;
            MaxValue = 100d;
        }

        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                RenderValue(value);
            }
        }

        /// <summary>
        /// Sizes two star rows: with Min 0, Max 100 and value 30, the black top row gets 70* and
        /// the bottom 30*, uncovering the lower 30% of the gradient.
        /// </summary>
        private void RenderValue(double value)
        {
            // MaxValue equal to MinValue gives a zero divisor, and values outside the range give
            // negative star sizes, which GridLength rejects.
            var total = MaxValue - MinValue;
            var vls = ((value - MinValue) / total) * 100;
            var invertedVls = 100 - vls;

            rdTop.Height = new GridLength(invertedVls, GridUnitType.Star);
            rdBottom.Height = new GridLength(vls, GridUnitType.Star);
        }

        /// <summary>
        /// Changing the range does not redraw; the new bounds apply at the next Value assignment.
        /// </summary>
        public double MinValue { get; set; }

        public double MaxValue { get; set; }
    }
}
