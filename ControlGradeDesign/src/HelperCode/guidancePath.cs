/*
 * Describes a guidance path by client, farm, field, curve type, display system type and profile,
 * each starting with a default. The property setters go through setValue from the
 * NotifyPropertyChanged base. The object is also held and stored as the LastGuidancePath of
 * Settings.
 */
using ControlGradeDesign;
using GradeDesignProjectVariables;
using System.Windows;
using JdEicHelpers;
using CommonLib.HelperCode;


namespace ControlGradeDesign.HelperCode
{
    public class guidancePath: NotifyPropertyChanged
    {
        private string _client = "Default Client";
        private string _farm = "Default Farm";
        private string _field = "Default Field";
        private string _curveType = "AB Curve";
        private SystemType _displayType = SystemType.GS3_2630;
        /// <summary>
        /// Its default text is the same as the field default.
        /// </summary>
        private string _profile = "Default Field";

        public string Client
        {
            get => _client;
            set => setValue(ref _client, value);
        }

        public string Farm
        {
            get => _farm;
            set => setValue(ref _farm, value);
        }

        public string Field
        {
            get => _field;
            set => setValue(ref _field, value);
        }

        public string CurveType
        {
            get => _curveType;
            set => setValue(ref _curveType, value);
        }

        public SystemType DisplayType
        {
            get => _displayType;
            set => setValue(ref _displayType, value);
        }

        public string Profile
        {
            get => _profile;
            set => setValue(ref _profile, value);
        }


        /// <summary>
        /// Assigns all six backing fields directly instead of going through setValue, so it does
        /// not take the path the property setters use; any views bound to these properties may not
        /// be told about the change.
        /// </summary>
        public void updateValues(string client, string farm, string field,
            string curveType, SystemType displayType, string profile)
        {
            _client = client;
            _farm = farm;
            _field = field;
            _curveType = curveType;
            _displayType = displayType;
            _profile = profile;
        }
    }
}
