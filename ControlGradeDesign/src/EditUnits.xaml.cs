/*
 * Lets the user pick the display units for area, irrigation volume, length, solid volume, water
 * depth and velocity held in MeasurementSettings.Instance. The Loaded handler preselects each
 * combo box from the current settings. The OK handler casts each selection back to its enum and
 * stores it before closing; closing any other way changes nothing and leaves Cancelled true.
 */
using CommonLib.HelperCode;
using System.Windows;

namespace ControlGradeDesign
{
	/// <summary>
	/// Interaction logic for EditUnits.xaml
	/// </summary>
	public partial class WindowEditUnits : Window
    {
        public WindowEditUnits()
        {
            InitializeComponent();
            // Stays true unless buttonOk_Click runs, so a plain close can be told apart from a
            // confirmed one.
            Cancelled = true;
            this.Loaded += windowEditUnits_Loaded;
        }

        void windowEditUnits_Loaded(object sender, RoutedEventArgs e)
        {
            comboBoxAreaUnit.SelectedItem = MeasurementSettings.Instance.AreaType;
            comboBoxIrrigationVolumeUnit.SelectedItem = MeasurementSettings.Instance.IrrigationVolumeType;
            comboBoxLengthUnit.SelectedItem = MeasurementSettings.Instance.LengthType;
            comboBoxVolumeUnit.SelectedItem = MeasurementSettings.Instance.SolidVolumeType;
            comboBoxWaterDepthUnit.SelectedItem = MeasurementSettings.Instance.WaterDepthType;
            comboBoxVelocityUnit.SelectedItem = MeasurementSettings.Instance.VelocityUnitType;
        }

        private void onClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            Cancelled = false;

            // Each combo box needs a selection here, because unboxing a null SelectedItem to an
            // enum throws.
            MeasurementSettings.Instance.AreaType = ((AreaTypes)comboBoxAreaUnit.SelectedItem);
            MeasurementSettings.Instance.IrrigationVolumeType = (LiquidVolumeTypes)comboBoxIrrigationVolumeUnit.SelectedItem;
            MeasurementSettings.Instance.LengthType = (LengthTypes)comboBoxLengthUnit.SelectedItem;
            MeasurementSettings.Instance.SolidVolumeType = (SolidVolumeTypes)comboBoxVolumeUnit.SelectedItem;
            MeasurementSettings.Instance.WaterDepthType = (LengthTypes)comboBoxWaterDepthUnit.SelectedItem;
            MeasurementSettings.Instance.VelocityUnitType = (VelocityUnitTypes)comboBoxVelocityUnit.SelectedItem;
            this.Close();
        }

        public bool Cancelled { get; set; }

    }
}
