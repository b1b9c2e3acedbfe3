// Stand-in for the Xceed Extended WPF Toolkit BusyIndicator written for this project: the content with a covering panel showing BusyContent while IsBusy.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    public class BusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false));

        public static readonly DependencyProperty BusyContentProperty =
            DependencyProperty.Register(nameof(BusyContent), typeof(object), typeof(BusyIndicator), new PropertyMetadata("Please wait..."));

        public static readonly DependencyProperty BusyContentTemplateProperty =
            DependencyProperty.Register(nameof(BusyContentTemplate), typeof(DataTemplate), typeof(BusyIndicator), new PropertyMetadata(null));

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public object BusyContent
        {
            get => GetValue(BusyContentProperty);
            set => SetValue(BusyContentProperty, value);
        }

        public DataTemplate BusyContentTemplate
        {
            get => (DataTemplate)GetValue(BusyContentTemplateProperty);
            set => SetValue(BusyContentTemplateProperty, value);
        }

        private static readonly ControlTemplate s_template;

        public BusyIndicator()
        {
            // Set locally: the ContentControl theme style would otherwise put its own template in place.
            Template = s_template;
        }

        static BusyIndicator()
        {
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

            var overlay = new FrameworkElementFactory(typeof(Border));
            overlay.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)));
            // The overlay shows as soon as IsBusy turns true and holds only BusyContent; Xceed's
            // control waits for DisplayAfter (0.1 s by default) and also shows a progress bar
            // under the content.
            overlay.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(IsBusy))
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
                Converter = new BooleanToVisibilityConverter()
            });
            var box = new FrameworkElementFactory(typeof(Border));
            box.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            box.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            box.SetValue(Border.BackgroundProperty, SystemColors.WindowBrush);
            box.SetValue(Border.BorderBrushProperty, SystemColors.ActiveBorderBrush);
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            box.SetValue(Border.PaddingProperty, new Thickness(12, 8, 12, 8));
            var busy = new FrameworkElementFactory(typeof(ContentPresenter));
            busy.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(BusyContentProperty));
            busy.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(BusyContentTemplateProperty));
            box.AppendChild(busy);
            overlay.AppendChild(box);
            grid.AppendChild(overlay);

            s_template = new ControlTemplate(typeof(BusyIndicator)) { VisualTree = grid };
        }
    }
}
