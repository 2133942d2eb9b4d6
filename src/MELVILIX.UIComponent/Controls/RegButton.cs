/*
 * Extends Button with dependency properties for an image and its size, brushes for three
 * interaction states, an image for the pressed state, and content alignment. The class adds no
 * behaviour. Each CLR property only wraps GetValue and SetValue on its static registration, so
 * values from XAML, styles, bindings or code all pass through the dependency property system and
 * follow its precedence. Each registration's PropertyMetadata sets the default for that property.
 */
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
        /// <summary>
        /// The constructor does nothing and there is no DefaultStyleKey override, so the theme
        /// default style looked up for this control stays Button's. The added properties only
        /// appear on screen through a style or template that reads them.
        /// </summary>
        public RegButton()
        {
        }

        /// <summary>
        /// Null by default, so a button with no source set shows no image.
        /// </summary>
        public ImageSource ImageSource
        {
            // The cast succeeds because the property is registered with type ImageSource. An unset
            // value comes back as null.
            get => (ImageSource)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        public double ImageWidth
        {
            // Unboxing to double is sound because the registration and its default are both
            // double. A non-double value passed to SetValue would be rejected by the property
            // system before it could reach this getter.
            get => (double)GetValue(ImageWidthProperty);
            set => SetValue(ImageWidthProperty, value);
        }

        public double ImageHeight
        {
            get => (double)GetValue(ImageHeightProperty);
            set => SetValue(ImageHeightProperty, value);
        }

        /// <summary>
        /// The body is empty, so a failed image load routed to this handler changes nothing on the
        /// button.
        /// </summary>
        private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }

        #region DependencyProperty

        #region ImageSource

        /// <summary>
        /// The registered name matches the CLR property name. XAML and binding paths resolve by
        /// this name, and the XAML loader sets values through SetValue without calling the CLR
        /// setter, so logic placed in a setter would not run there.
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(RegButton), new PropertyMetadata(null));

        #endregion ImageSource


        #region ImageWidth

        /// <summary>
        /// The defaults are 21 wide and 26 high, used until a style or the caller sets them.
        /// </summary>
        public static readonly DependencyProperty ImageWidthProperty = DependencyProperty.Register("ImageWidth", typeof(double), typeof(RegButton), new PropertyMetadata(21d));

        /// <summary>
        /// The d suffix makes the default a double. A plain int such as 26 would not match the
        /// registered double type, and registration would throw when the type initialises.
        /// </summary>
        public static readonly DependencyProperty ImageHeightProperty = DependencyProperty.Register("ImageHeight", typeof(double), typeof(RegButton), new PropertyMetadata(26d));

        #endregion ImageWidth

        #region Brushes and alignment

        /// <summary>
        /// Brushes for the find flash, the background and the foreground in the normal, mouse-over
        /// and pressed states, the image shown while pressed, and where the content sits; the
        /// button's template reads them.
        /// </summary>
        public Brush FindBrush
        {
            get => (Brush)GetValue(FindBrushProperty);
            set => SetValue(FindBrushProperty, value);
        }

        /// <summary>
        /// With a null default, an unset brush paints nothing wherever it is used. Each state's
        /// brush needs a value from a style or the caller to be seen.
        /// </summary>
        public static readonly DependencyProperty FindBrushProperty = DependencyProperty.Register("FindBrush", typeof(Brush), typeof(RegButton), new PropertyMetadata(null));

        public Brush FindBrushMouseOver
        {
            get => (Brush)GetValue(FindBrushMouseOverProperty);
            set => SetValue(FindBrushMouseOverProperty, value);
        }

        public static readonly DependencyProperty FindBrushMouseOverProperty = DependencyProperty.Register("FindBrushMouseOver", typeof(Brush), typeof(RegButton), new PropertyMetadata(null));

        public Brush FindBrushPressed
        {
            get => (Brush)GetValue(FindBrushPressedProperty);
            set => SetValue(FindBrushPressedProperty, value);
        }

        public static readonly DependencyProperty FindBrushPressedProperty = DependencyProperty.Register("FindBrushPressed", typeof(Brush), typeof(RegButton), new PropertyMetadata(null));

        public Brush BackgroundBrush
        {
            get => (Brush)GetValue(BackgroundBrushProperty);
            set => SetValue(BackgroundBrushProperty, value);
        }

        public static readonly DependencyProperty BackgroundBrushProperty = DependencyProperty.Register("BackgroundBrush", typeof(Brush), typeof(RegButton), new PropertyMetadata(null));

        public Brush BackgroundBrushMouseOver
        {
            get => (Brush)GetValue(BackgroundBrushMouseOverProperty);
            set => SetValue(BackgroundBrushMouseOverProperty, value);
        }

        public static readonly DependencyProperty BackgroundBrushMouseOverProperty = DependencyProperty.Register("BackgroundBrushMouseOver", typeof(Brush), typeof(RegButton), new PropertyMetadata(null));

        public Brush BackgroundBrushPressed
        {
            get => (Brush)GetValue(BackgroundBrushPressedProperty);
            set => SetValue(BackgroundBrushPressedProperty, value);
        }

        public static readonly DependencyProperty BackgroundBrushPressedProperty = DependencyProperty.Register("BackgroundBrushPressed", typeof(Brush), typeof(RegButton), new PropertyMetadata(null));

        public Brush ForegroundBrush
        {
            get => (Brush)GetValue(ForegroundBrushProperty);
            set => SetValue(ForegroundBrushProperty, value);
        }

        public static readonly DependencyProperty ForegroundBrushProperty = DependencyProperty.Register("ForegroundBrush", typeof(Brush), typeof(RegButton), new PropertyMetadata(null));

        public Brush ForegroundBrushMouseOver
        {
            get => (Brush)GetValue(ForegroundBrushMouseOverProperty);
            set => SetValue(ForegroundBrushMouseOverProperty, value);
        }

        public static readonly DependencyProperty ForegroundBrushMouseOverProperty = DependencyProperty.Register("ForegroundBrushMouseOver", typeof(Brush), typeof(RegButton), new PropertyMetadata(null));

        public Brush ForegroundBrushPressed
        {
            get => (Brush)GetValue(ForegroundBrushPressedProperty);
            set => SetValue(ForegroundBrushPressedProperty, value);
        }

        public static readonly DependencyProperty ForegroundBrushPressedProperty = DependencyProperty.Register("ForegroundBrushPressed", typeof(Brush), typeof(RegButton), new PropertyMetadata(null));

        /// <summary>
        /// Like ImageSource, this is null until set, so a pressed state that uses it shows no image
        /// by default.
        /// </summary>
        public ImageSource HighlightImgPressed
        {
            get => (ImageSource)GetValue(HighlightImgPressedProperty);
            set => SetValue(HighlightImgPressedProperty, value);
        }

        public static readonly DependencyProperty HighlightImgPressedProperty = DependencyProperty.Register("HighlightImgPressed", typeof(ImageSource), typeof(RegButton), new PropertyMetadata(null));

        public HorizontalAlignment HoriContentAlignment
        {
            get => (HorizontalAlignment)GetValue(HoriContentAlignmentProperty);
            set => SetValue(HoriContentAlignmentProperty, value);
        }

        /// <summary>
        /// This property is separate from the inherited HorizontalContentAlignment. Setting one
        /// leaves the other unchanged, and this one starts at Center.
        /// </summary>
        public static readonly DependencyProperty HoriContentAlignmentProperty = DependencyProperty.Register("HoriContentAlignment", typeof(HorizontalAlignment), typeof(RegButton), new PropertyMetadata(HorizontalAlignment.Center));

        public VerticalAlignment VertContentAlignment
        {
            get => (VerticalAlignment)GetValue(VertContentAlignmentProperty);
            set => SetValue(VertContentAlignmentProperty, value);
        }

        /// <summary>
        /// This property defaults to Center independently of the inherited
        /// VerticalContentAlignment, so a template must choose which of the two it reads.
        /// </summary>
        public static readonly DependencyProperty VertContentAlignmentProperty = DependencyProperty.Register("VertContentAlignment", typeof(VerticalAlignment), typeof(RegButton), new PropertyMetadata(VerticalAlignment.Center));

        #endregion Brushes and alignment

        #endregion DependencyProperty
    }
}
