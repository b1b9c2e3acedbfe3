/*
 * XAML markup extension that shows MeasurementSettings.Instance.LengthType passed through the
 * LengthUnits.Short converter, and updates as that setting changes.
 */
using System.Windows.Data;
using System.Windows.Markup;

namespace CommonLib.HelperCode
{
    public class LengthAbbreviation : MarkupExtension
    {
        readonly Binding _binding = new Binding
        {
            Mode = BindingMode.OneWay,
            Source = MeasurementSettings.Instance,
            Path = new System.Windows.PropertyPath(nameof(MeasurementSettings.Instance.LengthType)),
            Converter = LengthUnits.Short
        };

        public override object ProvideValue(System.IServiceProvider serviceProvider) => _binding.ProvideValue(serviceProvider);

        /// <summary>
        /// Forwarded to the binding, so it must be set before ProvideValue runs.
        /// </summary>
        public string StringFormat { get => _binding.StringFormat; set => _binding.StringFormat = value; }
    }
}
