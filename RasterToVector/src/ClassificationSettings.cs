using CommonLib.HelperCode;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace RasterToVector
{
	/// <summary>
	/// The method, its parameters and the class breaks of one classification. Every change raises
	/// PropertyChanged; a change of value also raises SettingsChangedEvent, but not from inside a
	/// SettingsChangedEvent handler, so a handler that reclassifies does not start itself again.
	/// </summary>
	public class ClassificationSettings : INotifyPropertyChanged
	{
		public delegate void SettingsChangedHandler(object sender, EventArgs e);
		public event SettingsChangedHandler SettingsChangedEvent;
		public event PropertyChangedEventHandler PropertyChanged;

		private ObservableCollection<double> _classBreaks;
		private ClassificationMethods _classificationMethod;
		private double _intervalForStdDev;
		private int _numClassesForEqualInterval;
		private int _numClassesForEqualArea;
		private bool _removeSmallZones;
		private double _minimumZoneSize;
		private double _distanceForSetBreaks;
		private bool _raisingSettingsChanged;

		public ClassificationSettings()
		{
		}

		/// <summary>
		/// Upper bounds of every class but the last, in ascending order. A list with the same
		/// values as the current one counts as no change.
		/// </summary>
		public ObservableCollection<double> ClassBreaks
		{
			get { return _classBreaks; }
			set
			{
				if (_classBreaks == value || (_classBreaks != null && value != null && _classBreaks.SequenceEqual(value)))
				{
					_classBreaks = value;
					return;
				}
				_classBreaks = value;
				onSettingChanged(nameof(ClassBreaks));
			}
		}

		public ClassificationMethods ClassificationMethod
		{
			get { return _classificationMethod; }
			set { if (_classificationMethod != value) { _classificationMethod = value; onSettingChanged(nameof(ClassificationMethod)); } }
		}

		public double IntervalForStdDev
		{
			get { return _intervalForStdDev; }
			set { if (_intervalForStdDev != value) { _intervalForStdDev = value; onSettingChanged(nameof(IntervalForStdDev)); } }
		}

		public int NumClassesForEqualInterval
		{
			get { return _numClassesForEqualInterval; }
			set { if (_numClassesForEqualInterval != value) { _numClassesForEqualInterval = value; onSettingChanged(nameof(NumClassesForEqualInterval)); } }
		}

		public int NumClassesForEqualArea
		{
			get { return _numClassesForEqualArea; }
			set { if (_numClassesForEqualArea != value) { _numClassesForEqualArea = value; onSettingChanged(nameof(NumClassesForEqualArea)); } }
		}

		public bool RemoveSmallZones
		{
			get { return _removeSmallZones; }
			set { if (_removeSmallZones != value) { _removeSmallZones = value; onSettingChanged(nameof(RemoveSmallZones)); } }
		}

		/// <summary>
		/// Zones smaller than this area are merged into their neighbours when RemoveSmallZones is set.
		/// </summary>
		public double MinimumZoneSize
		{
			get { return _minimumZoneSize; }
			set { if (_minimumZoneSize != value) { _minimumZoneSize = value; onSettingChanged(nameof(MinimumZoneSize)); } }
		}

		/// <summary>
		/// Spacing of the breaks for ClassificationMethods.SetBreaks.
		/// </summary>
		public double DistanceForSetBreaks
		{
			get { return _distanceForSetBreaks; }
			set { if (_distanceForSetBreaks != value) { _distanceForSetBreaks = value; onSettingChanged(nameof(DistanceForSetBreaks)); } }
		}

		private void onSettingChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			if (_raisingSettingsChanged)
			{
				return;
			}
			_raisingSettingsChanged = true;
			try
			{
				SettingsChangedEvent?.Invoke(this, EventArgs.Empty);
			}
			finally
			{
				_raisingSettingsChanged = false;
			}
		}
	}
}
