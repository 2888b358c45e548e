using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IconDockWpf
{
    /// <summary>
    /// Definieert gedeelde kleuren voor de donkere theme.
    /// Pas deze waarden aan om de knoppen globaal te wijzigen.
    /// </summary>
    public static class DarkColorsConstants
    {
        /// <summary>
        /// Only the Button colours below are used in the shown code.
        /// </summary>
        public static readonly Color BackgroundColor = Color.FromRgb(50, 50, 50);
        public static readonly Color ForegroundColor = Color.FromRgb(220, 220, 220);

        public static readonly Color ButtonBackgroundColor = Color.FromRgb(80, 80, 80);
        public static readonly Color ButtonForegroundColor = Colors.White;
        public static readonly Color ButtonHoverColor = Color.FromRgb(150, 150, 150);
    }

    /// <summary>
    /// Builds a flat button style that replaces the whole template and drops the default look.
    /// </summary>
    public static class DarkButtonStyleHelper
    {
        public static Style GetOverriddenButtonStyle()
        {
            // We maken een nieuwe Style op basis van "Button"
            var buttonStyle = new Style(typeof(Button))
            {
                BasedOn = null,  // Geen erven van de standaard
                Setters =
                {
                    // De basis kleuren
                    new Setter(Control.BackgroundProperty, new SolidColorBrush(DarkColorsConstants.ButtonBackgroundColor)),
                    new Setter(Control.ForegroundProperty, new SolidColorBrush(DarkColorsConstants.ButtonForegroundColor)),
                    new Setter(Control.BorderThicknessProperty, new Thickness(0)),
                    new Setter(Control.BorderBrushProperty, Brushes.Transparent),
                    new Setter(FrameworkElement.FocusVisualStyleProperty, null),
                    new Setter(UIElement.SnapsToDevicePixelsProperty, true),

                    // Indien je OverridesDefaultStyle nog expliciet wilt setten, kan dat hier, true
                    new Setter(FrameworkElement.OverridesDefaultStyleProperty, true)
                }
            };

            // ControlTemplate voor Button
            var template = new ControlTemplate(typeof(Button));

            // Border
            var borderFactory = new FrameworkElementFactory(typeof(Border))
            {
                Name = "border"
            };
            // The border takes colours through template bindings, so the hover trigger works by
            // changing the button's own Background.
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            borderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));

            // ContentPresenter
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);

            // Voeg content toe aan de Border
            borderFactory.AppendChild(contentPresenter);
            template.VisualTree = borderFactory;

            // Trigger: bij MouseOver
            var mouseOverTrigger = new Trigger
            {
                Property = UIElement.IsMouseOverProperty,
                Value = true
            };
            // Zet achtergrond van de button naar ButtonHoverColor
            mouseOverTrigger.Setters.Add(
                new Setter(Control.BackgroundProperty, new SolidColorBrush(DarkColorsConstants.ButtonHoverColor)));

            template.Triggers.Add(mouseOverTrigger);

            // Kopppel template aan de stijl
            buttonStyle.Setters.Add(new Setter(Control.TemplateProperty, template));

            // Geef deze stijl terug
            return buttonStyle;
        }
    }
}
