using System;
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
            // GridLength rejects negative and non-finite star sizes, so a value outside the range
            // fills the meter to its nearest end; with MaxValue equal to MinValue it is empty up to
            // that value and full above it.
            var total = MaxValue - MinValue;
            var vls = ((value - MinValue) / total) * 100;
            vls = double.IsNaN(vls) ? 0 : Math.Max(0, Math.Min(100, vls));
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
