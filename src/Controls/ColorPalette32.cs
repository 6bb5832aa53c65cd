/*
 * Builds a color picker from a fixed list of 32 hex colors, shown as clickable swatches in a 4 by
 * 8 grid under a preview bar. Clicking a swatch writes its hex string into the SelectedColor
 * dependency property, and then raises ColorSelected with the same string. The property's change
 * callback repaints the preview bar. Because the property binds two-way by default, a bound source
 * receives each click and can also set the preview by changing the value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace RenviNex.Controls
{
    public class ColorPalette32 : UserControl
    {
        private Border _previewBorder;
        /// <summary>
        /// The grid fills row by row, so each run of 8 entries forms one row, and the 32 entries
        /// exactly fill the 4 by 8 grid.
        /// </summary>
        private static readonly string[] Colors32 = new string[]
        {
            // Noirs/Grays (8)
            "#000000", "#374151", "#6B7280", "#9CA3AF", "#D1D5DB", "#F3F4F6", "#FFFFFF", "#FEF3C7",
            // Rouges (4)
            "#7F1D1D", "#B91C1C", "#EF4444", "#F97316",
            // Oranges/Yellows (4)
            "#FB923C", "#FBBF24", "#FCD34D", "#A16207",
            // Greens (8)
            "#14532D", "#16A34A", "#4ADE80", "#34D399", "#0D9488", "#06B6D4", "#10B981", "#047857",
            // Blues (4)
            "#1E3A8A", "#2563EB", "#60A5FA", "#818CF8",
            // Purples (4)
            "#7C3AED", "#A855F7", "#EC4899", "#9F1239"
        };
        /// <summary>
        /// The default "#000000" matches the black that the constructor gives the preview bar.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(string), typeof(ColorPalette32),
            new FrameworkPropertyMetadata("#000000", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        public string SelectedColor
        {
            get => (string)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public event System.Action<string>? ColorSelected;

        public ColorPalette32()
        {
            var container = new StackPanel { Margin = new Thickness(0) };
            // Preview bar showing the chosen color
            _previewBorder = new Border
            {
                Height = 20,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 0, 6),
                BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219)), BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Color.FromRgb(0, 0, 0))
            };
            container.Children.Add(_previewBorder);

            // Each swatch is 20 pixels plus a 1-pixel margin on every side, so 8 columns give 8 ×
            // 22 = 176 wide and 4 rows give 4 × 22 = 88 high.
            var panel = new System.Windows.Controls.Primitives.UniformGrid { Rows = 4, Columns = 8, HorizontalAlignment = HorizontalAlignment.Left, Width = 176, Height = 88 };
            foreach (var hex in Colors32)
            {
                var brush = (Color)ColorConverter.ConvertFromString(hex);
                // Swatches whose channel sum exceeds 600 get a 1-pixel gray outline, so #F3F4F6
                // (243+244+246 = 733) is outlined while #9CA3AF (494) is not.
                var isLight = (brush.R + brush.G + brush.B) > 600;

                var swatch = new Border
                {
                    Width = 20,
                    Height = 20,
                    Margin = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(brush),
                    BorderThickness = new Thickness(isLight ? 1 : 0),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219)),
                    Cursor = Cursors.Hand,
                    ToolTip = hex,
                    Tag = hex
                };

                swatch.MouseLeftButtonUp += (s, e) =>
                {
                    if (s is Border b && b.Tag is string colorHex)
                    {
                        SelectedColor = colorHex;
                        // The event fires on every click, even when the hex equals the current
                        // value, which the dependency property does not report as a change.
                        ColorSelected?.Invoke(colorHex);
                    }
                };

                panel.Children.Add(swatch);
            }
            container.Children.Add(panel);

            Content = container;

            // Initialize preview
            UpdatePreview();
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ColorPalette32 cp)
            {
                cp.UpdatePreview();
            }
        }

        private void UpdatePreview()
        {
            // Returns without effect if the preview bar has not been created yet.
            if (_previewBorder == null) return;
            // ColorConverter throws for a string it cannot parse, and the catch then paints the
            // bar black while the tooltip keeps its previous text.
            try
            {
                var color = (Color)ColorConverter.ConvertFromString(SelectedColor);
                _previewBorder.Background = new SolidColorBrush(color);
                _previewBorder.ToolTip = SelectedColor;
            }
            catch
            {
                _previewBorder.Background = System.Windows.Media.Brushes.Black;
            }
        }
    }
}
