/*
 * A WPF user control that edits surface design parameters and sets a few display options, all held
 * as dependency properties. On load it becomes its own DataContext, so XAML bindings read these
 * properties directly. The constructor gives each instance its own parameter object in Smooth mode
 * and fills its two balancing option sets from the cache. The slope-change dialog edits that same
 * object in place and puts the old values back if it is cancelled. The Apply button only raises
 * BestFitAppliedEvent, leaving the work to subscribers.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using GradeDesignProjectVariables;
using CommonWindows;
using CommonWindows.HelperCode;
using BestFitAppliedEventType = System.EventHandler;
using SequentialAdjustmentVariablesType = CommonLib.HelperCode.SequentialAdjustmentVariables;


namespace ControlPlaneOfBestFit
{
	/// <summary>
	/// Interaction logic for ctrlPlaneOfBestFitControls.xaml
	/// </summary>
	public partial class ctrlPlaneOfBestFitControls : UserControl
	{
		/// <summary>
		/// The default object in the metadata is shared by every instance, so the constructor
		/// replaces it with one per control.
		/// </summary>
		public static readonly DependencyProperty DesignParametersProperty = DependencyProperty.Register
				(
				nameof(DesignParameters),
				typeof(SurfaceDesignParameters),
				typeof(ctrlPlaneOfBestFitControls),
				new UIPropertyMetadata(new SurfaceDesignParameters())
				);

		public static readonly DependencyProperty ShowStripSectionParametersProperty = DependencyProperty.Register
			(
				nameof(ShowStripSectionParameters),
				typeof(bool),
				typeof(ctrlPlaneOfBestFitControls),
				new UIPropertyMetadata(false)
			);

		public static readonly DependencyProperty ShowStripSectionOutlinesProperty = DependencyProperty.Register
			(
				nameof(ShowStripSectionOutlines),
				typeof(bool),
				typeof(ctrlPlaneOfBestFitControls),
				new UIPropertyMetadata(false)
			);

		/// <summary>
		/// The rotator knob is visible by default, while both strip-section options start hidden.
		/// </summary>
		public static readonly DependencyProperty IsRotatorKnobVisibleProperty = DependencyProperty.Register
			(
				nameof(IsRotatorKnobVisible),
				typeof(bool),
				typeof(ctrlPlaneOfBestFitControls),
				new UIPropertyMetadata(true)
			);

		public event BestFitAppliedEventType BestFitAppliedEvent;

		public ctrlPlaneOfBestFitControls()
		{
			InitializeComponent();

			// DataContext is set on Loaded rather than directly in the constructor, and after that
			// the bindings resolve against this control.
			Loaded +=
				(s, e) =>
				{
					DataContext = this;
				};

			// Assigning a new object here keeps instances from sharing, and so mutating, the
			// metadata default.
			DesignParameters = new SurfaceDesignParameters()
			{
				SequentialAdjustment = new SequentialAdjustmentVariablesType(),
				SurfaceDesignTypeMode = SurfaceDesignTypeMode.Smooth,
			};
			// This runs after the assignment above, so the cached balancing options fill this
			// instance's own objects.
			CommonLib.HelperCode.CacheUtil.PopulateFromCache<DirtBalancingOptions>(DesignParameters.Balancing);
			CommonLib.HelperCode.CacheUtil.PopulateFromCache<DirtBalancingOptions>(DesignParameters.BalancingOmniFit);
		}

		private void designParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only slope-direction and best-fit-method names are handled, and any other property
			// name is ignored.
			switch (e.PropertyName)
			{
				case nameof(SurfaceDesignParameters.SlopeDirection):
					slopeDirectionUpdated();
					break;
				case nameof(SurfaceDesignParameters.PrimaryBestFitMethod):
				case nameof(SurfaceDesignParameters.SecondaryBestFitMethod):
					bestFitMethodChanged();
					break;
			}
		}

		private void buttonApply_Click(object sender, RoutedEventArgs e)
		{
			// The null-conditional call makes a click with no subscribers do nothing.
			BestFitAppliedEvent?.Invoke(this, new EventArgs());
		}

		private void buttonSlopeChange_Click(object sender, RoutedEventArgs e)
        {
			// The flag is saved so a cancelled dialog can restore it, then forced on so the dialog
			// opens with rate limiting enabled.
			var slopeRateLimit = DesignParameters.LimitSlopeRate;

			DesignParameters.LimitSlopeRate = true;

			var newWindow = new WindowHelpWithSlopeChange();
			newWindow.Owner = Window.GetWindow(this);
			newWindow.DataContext = DesignParameters;

			var backupDistance = DesignParameters.SlopeRateUpperDistanceMeters;
			var backupDeflection = DesignParameters.SlopeRateUpperDeflection;

			// The distance ends where it started, for example 50 → 51 → 50, but the setter runs
			// twice.
			DesignParameters.SlopeRateUpperDistanceMeters += 1;
			DesignParameters.SlopeRateUpperDistanceMeters = backupDistance;
			
			// ShowDialog returns false or null when the dialog is not accepted, and both restore
			// distance, deflection and the limit flag. Accepted edits already sit in
			// DesignParameters through the dialog's DataContext.
			if (!(newWindow.ShowDialog() == true))
			{
				DesignParameters.SlopeRateUpperDistanceMeters = backupDistance;
				DesignParameters.SlopeRateUpperDeflection = backupDeflection;
				DesignParameters.LimitSlopeRate = slopeRateLimit;
			}
		}

		private void checkBoxManuallySetPrimaryDirection_Unchecked(object sender, RoutedEventArgs e)
		{
		}

		public SurfaceDesignParameters DesignParameters
		{
			get
			{
				return (SurfaceDesignParameters)GetValue(DesignParametersProperty);
			}
			set
			{
				SetValue(DesignParametersProperty, value);
			}
		}

		public bool ShowStripSectionParameters
		{
			get
			{
				return (bool)GetValue(ShowStripSectionParametersProperty);
			}
			set
			{
				SetValue(ShowStripSectionParametersProperty, value);
			}
		}

		public bool ShowStripSectionOutlines
		{
			get
			{
				return (bool)GetValue(ShowStripSectionOutlinesProperty);
			}
			set
			{
				SetValue(ShowStripSectionOutlinesProperty, value);
			}
		}

		public bool IsRotatorKnobVisible
		{
			get
			{
				return (bool)GetValue(IsRotatorKnobVisibleProperty);
			}
			set
			{
				SetValue(IsRotatorKnobVisibleProperty, value);
			}
		}

		private void slopeDirectionUpdated()
		{
		}

		private void bestFitMethodChanged()
		{
		}
	}
}
