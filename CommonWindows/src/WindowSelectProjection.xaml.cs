using CommonWindows.HelperCode;
using DotSpatial.Projections;
using System;
using System.Windows;
using System.Runtime.CompilerServices;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for WindowSelectProjection.xaml
    /// </summary>
    public partial class WindowSelectProjection : NotifyableWindow
    {
        private SelectProjectionData _data;

        public SelectProjectionData Data
        {
            get { return this._data; }
            set
            {
                this.setValue<SelectProjectionData>(ref this._data, value, "Data");
            }
        }


        /// <summary>
        /// Without a backing object the dialog starts from the values cached by the last accepted
        /// OK. A passed backing object is used as is. Data is set before InitializeComponent so the
        /// bindings find it.
        /// </summary>
        public WindowSelectProjection(SelectProjectionData backing = null)
        {
            if (backing == null)
            {
                backing = new SelectProjectionData();
                CommonLib.HelperCode.CacheUtil.PopulateFromCache(backing);
            }
            Data = backing;

            InitializeComponent();
            this.Loaded += windowSelectProjection_Loaded;
        }

        private void windowSelectProjection_Loaded(object sender, RoutedEventArgs e)
        {
            // Only a validated OK sets this to false, so every other way of closing reports a
            // cancel.
            this.IsCancelled = true;
        }

        #region Methods

        #region Public Methods

        public bool IsCancelled { get; set; }

        #endregion

        #endregion

        #region Event Handlers

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure keeps the window open. An out-of-range value shows its message
                // titled with the parameter name. Any other exception is sent to telemetry and
                // answered with a generic message.
                _data.Validate();
            }
            catch (ArgumentOutOfRangeException ex)
            {
                MessageBox.Show(this, ex.Message, "Invalid " + ex.ParamName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            catch (Exception ex)
            {
                CommonLib.Telemetry.TrackException(ex);
                MessageBox.Show("Sorry, I could not handle your projection specification.");
                return;
            }
            // The cache is written only after validation passes, so the next dialog opened without
            // a backing object starts from these values.
            CommonLib.HelperCode.CacheUtil.SaveCachableValues(this._data);
            this.IsCancelled = false;
            this.Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion

        /// <summary>
        /// Returns the selected projection as a ProjectionInfo object.
        /// </summary>
        /// <returns>a ProjectionInfo object with the selected projetion</returns>
        public ProjectionInfo GetSelectedProjectionInfo()
        {
            return Data.GetSelectedProjectionInfo();
        }

        /// <summary>
        /// Sets the selected index of the projection comboboxes to WGS84.
        /// </summary>
        public void SetProjectionToWgs84()
        {
            Data.SetProjectionToWgs84();
        }

        public void SetProjectionToUtm(int utmZone, string utmNs)
        {
            Data.SetProjectionToUtm(utmZone, utmNs);
        }

        /// <summary>
        /// Sets the selected indices of the projection comboboxes based on a ProjectionInfoHolder object and
        /// the provided strings.
        /// </summary>
        /// <param name="coordinateSystemType">A valid CoordinateSystemTypes string</param>
        /// <param name="coordinateSystemCategory">A valid CoordinateSystemCategories string</param>
        /// <param name="projection">A ProjectionInfoHolder object representing the desired projection</param>
        public void SetProjectionTo(string coordinateSystemType, string coordinateSystemCategory, ProjectionInfoHolder projection)
        {
            Data.SetProjectionTo(coordinateSystemType, coordinateSystemCategory, projection);

        }
    }
}
