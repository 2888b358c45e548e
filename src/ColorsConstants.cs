/*
 * Defines the dock's fixed dark palette and builds a flat Button style from it. The style's
 * template replaces the system chrome with a single Border, and a separate helper parents and
 * raises modal dialogs. GetOverriddenButtonStyle reads the palette for the rest, hover and pressed
 * backgrounds, so changing a color here changes every button that uses that style. PrepareDialog
 * only fully works if called before the dialog is shown, because ShowActivated and the
 * SourceInitialized handler apply at show time. It also hooks the owner's activation, state and
 * move events to push the dialog forward again, and unhooks them when the dialog closes.
 */
using System;

namespace IconDockWpf
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public static class ColorsConstants
    {
        /// <summary>
        /// Opaque RGB values shared by the dock's surfaces; ButtonBackgroundColor is also the
        /// pressed-state background in ButtonStyleHelper, so a pressed button shows its rest color
        /// rather than the hover color.
        /// </summary>
        public static readonly Color BackgroundColor = Color.FromRgb(0x32, 0x32, 0x32);  // #FF323232
        public static readonly Color ForegroundColor = Color.FromRgb(0xDC, 0xDC, 0xDC);  // #FFDCDCDC
        public static readonly Color ButtonBackgroundColor = Color.FromRgb(0x50, 0x50, 0x50);  // #FF505050
        public static readonly Color ButtonForegroundColor = Colors.White;
        public static readonly Color ButtonHoverColor = Color.FromRgb(0x96, 0x96, 0x96);  // #FF969696
    }

    public static class ButtonStyleHelper
    {
        /// <summary>
        /// Builds a new Style on each call. OverridesDefaultStyle set to true keeps the theme style
        /// from merging in, so the template added at the end is the only visual tree the button
        /// gets; dropping that template setter would leave the button with nothing to render.
        /// </summary>
        public static Style GetOverriddenButtonStyle()
        {
            // основной стиль Button — без наследования, шаблон задаётся ниже
            var buttonStyle = new Style(typeof(Button))
            {
                BasedOn = null,
                Setters =
                {
                    new Setter(Control.BackgroundProperty,
                        new SolidColorBrush(ColorsConstants.ButtonBackgroundColor)),
                    new Setter(Control.ForegroundProperty,
                        new SolidColorBrush(ColorsConstants.ButtonForegroundColor)),
                    new Setter(Control.BorderThicknessProperty, new Thickness(0)),
                    new Setter(Control.BorderBrushProperty, Brushes.Transparent),
                    new Setter(FrameworkElement.FocusVisualStyleProperty, null),
                    new Setter(UIElement.SnapsToDevicePixelsProperty, true),
                    new Setter(FrameworkElement.OverridesDefaultStyleProperty, true),
                }
            };

            var template = new ControlTemplate(typeof(Button));

            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "border";
            // These TemplateBindings tie the Border to the button's own Background,
            // BorderThickness and BorderBrush, so the style setters above and the triggers below
            // reach the screen through this one element.
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));

            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            border.AppendChild(presenter);

            template.VisualTree = border;

            // Template triggers set the control's Background, which the Border picks up through
            // its TemplateBinding. A pressed button is also under the mouse, and the press trigger
            // is added later, so it wins while the mouse button is held.
            var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush(ColorsConstants.ButtonHoverColor)));
            template.Triggers.Add(hoverTrigger);

            var pressTrigger = new Trigger { Property = Button.IsPressedProperty, Value = true };
            pressTrigger.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush(ColorsConstants.ButtonBackgroundColor)));
            template.Triggers.Add(pressTrigger);

            buttonStyle.Setters.Add(new Setter(Control.TemplateProperty, template));
            return buttonStyle;
        }
    }

    internal static class DialogHelpers
    {
        public static void PrepareDialog(Window dlg)
        {
            // Prefers the application's MainWindow and falls back to MainWindow.Instance; when
            // both are null the dialog keeps no owner and only the Topmost and activation settings
            // below apply.
            var owner = Application.Current?.MainWindow ?? MainWindow.Instance;
            
            // Если текущий владелец не MainWindow — переназначаем
            if (owner != null && dlg.Owner != owner)
            {
                // The owner is reassigned only when it differs, so a dialog that already had this
                // owner keeps whatever startup location the caller chose.
                dlg.Owner = owner;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            // Если нет ни одного источника владельца — диалог останется "без владельца",
            // что может приводить к z-order хаосам.

            // Чтобы не "скатывался" ниже, и чтобы активация была мгновенной
            dlg.Topmost = true;
            dlg.ShowActivated = true;

            // Reapplies activation and Topmost once the native window handle exists; exceptions
            // are swallowed so a failure here cannot stop the dialog from showing.
            dlg.SourceInitialized += (_, __) =>
            {
                try
                {
                    dlg.Activate();
                    dlg.Topmost = true;
                }
                catch { /* ignore */ }
            };

            // Подстраховка: если диалог уже открыт, а owner вдруг стал активным или переместился,
            // принудительно вернуть его на передний план.
            if (owner != null)
            {
                // One delegate instance is stored so the very same reference can be removed in
                // Closed; a fresh lambda there would not match, and the owner would keep calling
                // into the dialog.
                EventHandler ownerChanged = (s, e) => BringDialogToFront(dlg);

                owner.Activated += ownerChanged;
                owner.StateChanged += ownerChanged;
                owner.LocationChanged += ownerChanged;

                // Unsubscribing on Closed stops the longer-lived owner from holding and raising a
                // closed dialog on later activations or moves.
                dlg.Closed += (_, __) =>
                {
                    owner.Activated -= ownerChanged;
                    owner.StateChanged -= ownerChanged;
                    owner.LocationChanged -= ownerChanged;
                };
            }
        }

        /// <summary>
        /// Runs from the owner's events; the IsVisible check skips dialogs that are hidden or not
        /// yet shown, and exceptions are swallowed so the owner's event never throws from here.
        /// </summary>
        private static void BringDialogToFront(Window dlg)
        {
            // Если диалог открыт — поднимаем поверх окна-владельца
            try
            {
                if (dlg.IsVisible)
                {
                    dlg.Topmost = true;
                    dlg.Activate();
                }
            }
            catch { /* ignore */ }
        }
    }
}
