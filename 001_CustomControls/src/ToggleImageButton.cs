/*
 * Extends ToggleButton with ActiveIcon and InActiveIcon image properties, held as dependency
 * properties so XAML can set, bind and style them; the static constructor registers both before
 * any instance uses them.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CustomControls
{
    public class ToggleImageButton : ToggleButton
    {
        private static readonly DependencyProperty ActiveIconProperty;
        private static readonly DependencyProperty InActiveIconProperty;

        public ToggleImageButton()
        {
        }

        public ImageSource ActiveIcon
        {
            get { return (ImageSource)GetValue(ActiveIconProperty); }
            set { SetValue(ActiveIconProperty, value); }
        }

        public ImageSource InActiveIcon
        {
            get { return (ImageSource)GetValue(InActiveIconProperty); }
            set { SetValue(InActiveIconProperty, value); }
        }

        static ToggleImageButton()
        {
            // No default metadata is given, so an unset icon reads as null.
            ActiveIconProperty = DependencyProperty.Register("ActiveIcon", typeof(ImageSource), typeof(ToggleImageButton));
            InActiveIconProperty = DependencyProperty.Register("InActiveIcon", typeof(ImageSource), typeof(ToggleImageButton));
            // Without this override the control would use ToggleButton's theme style rather than
            // one keyed to ToggleImageButton.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleImageButton), new FrameworkPropertyMetadata(typeof(ToggleImageButton)));
        }
    }
}
