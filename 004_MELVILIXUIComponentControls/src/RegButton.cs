using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MELVILIX.UIComponent.Controls
{
    /// <summary>
    /// Button that shows an image whose source and size come from the dependency properties below,
    /// so a template can bind to them.
    /// </summary>
    public class RegButton : Button
    {
        public RegButton()
        {
        }

        /// <summary>
        /// Null by default, so a button with no source set shows no image.
        /// </summary>
        public ImageSource ImageSource
        {
            get => (ImageSource)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        public double ImageWidth
        {
            get => (double)GetValue(ImageWidthProperty);
            set => SetValue(ImageWidthProperty, value);
        }

        public double ImageHeight
        {
            get => (double)GetValue(ImageHeightProperty);
            set => SetValue(ImageHeightProperty, value);
        }

        private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }

        #region DependencyProperty

        #region ImageSource

        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(RegButton), new PropertyMetadata(null));

        #endregion ImageSource


        #region ImageWidth

        /// <summary>
        /// The defaults are 21 wide and 26 high, used until a style or the caller sets them.
        /// </summary>
        public static readonly DependencyProperty ImageWidthProperty = DependencyProperty.Register("ImageWidth", typeof(double), typeof(RegButton), new PropertyMetadata(21d));

        public static readonly DependencyProperty ImageHeightProperty = DependencyProperty.Register("ImageHeight", typeof(double), typeof(RegButton), new PropertyMetadata(26d));

        #endregion ImageWidth

        public new Visibility Visibility
        {
            get { return (Visibility)GetValue(VisibilityProperty); }
            set { SetValue(VisibilityProperty, value); }
        }

        public new static readonly DependencyProperty VisibilityProperty =
            DependencyProperty.Register("Visibility", typeof(Visibility), typeof(RegButton), new PropertyMetadata(null));

        #endregion DependencyProperty
    }
}
