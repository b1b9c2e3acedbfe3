/*
 * Keeps the state of a coordinate-system picker in WPF dependency properties, filled from
 * DotSpatial's KnownCoordinateSystems. Setting SelectedCoordinateSystemType ("Geographic" or
 * "Projected") fills CoordinateSystemCategories and selects the first category. That selection
 * fills Projections, sorted by name, and selects the first projection, so one assignment runs
 * through the property-changed callbacks down to a chosen projection. SetProjectionToUtm and
 * SetProjectionToWgs84 start the same chain and then pick a specific category and projection. The
 * enum properties CoordinateSystemType and LocalProjectionType are stored next to it, but the
 * chain never reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using CommonLib;
using CommonLib.HelperCode;
using CommonWindows;
using CommonWindows.HelperCode;
using DotSpatial.Projections;

namespace ControlGradeDesign.Windows
{
	public class CoordinateParams : DependencyObject
	{
		/// <summary>
		/// Registered under the CLR property name "CoordinateSystemType", not under this field's
		/// name. The default is LatLon.
		/// </summary>
		public static readonly DependencyProperty GenericCoordinateSystemTypesProperty = DependencyProperty.Register(nameof(CoordinateSystemType), typeof(ScopedCoordinateSystemTypes), typeof(CoordinateParams), new PropertyMetadata(ScopedCoordinateSystemTypes.LatLon));

		public ScopedCoordinateSystemTypes CoordinateSystemType
		{
			get => (ScopedCoordinateSystemTypes)GetValue(GenericCoordinateSystemTypesProperty);
			set => SetValue(GenericCoordinateSystemTypesProperty, value);
		}

		public static readonly DependencyProperty LocalProjectionTypeProperty = DependencyProperty.Register(nameof(LocalProjectionType), typeof(LocalProjectionTypes), typeof(CoordinateParams), new PropertyMetadata(LocalProjectionTypes.LambertAzimuthalEqualArea));

		public LocalProjectionTypes LocalProjectionType
		{
			get => (LocalProjectionTypes)GetValue(LocalProjectionTypeProperty);
			set => SetValue(LocalProjectionTypeProperty, value);
		}

		#region CoordinateSystemType

		/// <summary>
		/// The default list holds exactly the two strings that the switch statements below accept.
		/// A type string outside this list makes the selection callbacks throw.
		/// </summary>
		public static readonly DependencyProperty CoordinateSystemTypeProperty = DependencyProperty.Register("CoordinateSystemTypes", typeof(List<string>), typeof(CoordinateParams), new FrameworkPropertyMetadata(new List<string>() { "Geographic", "Projected" }, OnCoordinateSystemTypePropertyChanged));

		public List<string> CoordinateSystemTypes
		{
			get => (List<string>)GetValue(CoordinateSystemTypeProperty);
			set => SetValue(CoordinateSystemTypeProperty, value);
		}

		public static void OnCoordinateSystemTypePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
		}

		#endregion

		#region CoordinateSystemCategory

		public static readonly DependencyProperty CoordinateSystemCategoriesProperty = DependencyProperty.Register("CoordinateSystemCategories", typeof(List<string>), typeof(CoordinateParams), new FrameworkPropertyMetadata(new List<string>(), OnCoordinateSystemCategoriesPropertyChanged));

		public List<string> CoordinateSystemCategories
		{
			get => (List<string>)GetValue(CoordinateSystemCategoriesProperty);
			set => SetValue(CoordinateSystemCategoriesProperty, value);
		}

		public static void OnCoordinateSystemCategoriesPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
		}

		#endregion

		#region SelectedCoordinateSystemType

		/// <summary>
		/// WPF runs the callback only when the value really changes. Assigning the type that is
		/// already selected therefore does not rebuild the categories. The string.Empty default
		/// never reaches the switch unless a change to a different value fires the callback first.
		/// </summary>
		public static readonly DependencyProperty SelectedCoordinateSystemTypeProperty = DependencyProperty.Register("SelectedCoordinateSystemType", typeof(string), typeof(CoordinateParams), new FrameworkPropertyMetadata(string.Empty, OnSelectedCoordinateSystemTypePropertyChanged));

		public string SelectedCoordinateSystemType
		{
			get => (string)GetValue(SelectedCoordinateSystemTypeProperty);
			set => SetValue(SelectedCoordinateSystemTypeProperty, value);
		}

		public static void OnSelectedCoordinateSystemTypePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((CoordinateParams)d).onSelectedCoordinateSystemTypeChanged();
		}

		#endregion

		#region SelectedCoordinateSystemCategory

		/// <summary>
		/// A null category is the "nothing selected" state. The category callback skips null, and
		/// the type callback depends on that when it resets the value before setting it again.
		/// </summary>
		public static readonly DependencyProperty SelectedCoordinateSystemCategoryProperty = DependencyProperty.Register("SelectedCoordinateSystemCategory", typeof(string), typeof(CoordinateParams), new FrameworkPropertyMetadata(null, OnSelectedCoordinateSystemCategoryPropertyChanged));

		public string SelectedCoordinateSystemCategory
		{
			get => (string)GetValue(SelectedCoordinateSystemCategoryProperty);
			set => SetValue(SelectedCoordinateSystemCategoryProperty, value);
		}

		public static void OnSelectedCoordinateSystemCategoryPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((CoordinateParams)d).onSelectedCoordinateSystemCategoryChanged();
		}

		#endregion

		#region Projections

		public static readonly DependencyProperty ProjectionsProperty = DependencyProperty.Register("Projections", typeof(List<ProjectionInfoHolder>), typeof(CoordinateParams), new FrameworkPropertyMetadata(new List<ProjectionInfoHolder>(), OnProjectionsPropertyChanged));

		public List<ProjectionInfoHolder> Projections
		{
			get => (List<ProjectionInfoHolder>)GetValue(ProjectionsProperty);
			set => SetValue(ProjectionsProperty, value);
		}

		public static void OnProjectionsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
		}

		#endregion

		#region SelectedProjection

		public static readonly DependencyProperty SelectedProjectionProperty = DependencyProperty.Register("SelectedProjection", typeof(ProjectionInfoHolder), typeof(CoordinateParams), new FrameworkPropertyMetadata(null, OnSelectedProjectionPropertyChanged));

		public ProjectionInfoHolder SelectedProjection
		{
			get => (ProjectionInfoHolder)GetValue(SelectedProjectionProperty);
			set => SetValue(SelectedProjectionProperty, value);
		}

		public static void OnSelectedProjectionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((CoordinateParams)d).updateSelection();
		}

		#endregion

		/// <summary>
		/// Rebuilds the category list from the library's name set for the current type. Any other
		/// string, including the empty default, throws instead of leaving an empty list.
		/// </summary>
		private void onSelectedCoordinateSystemTypeChanged()
		{
			var categories = new List<string>();
			switch (SelectedCoordinateSystemType)
			{
				case "Geographic":
					categories.AddAll(KnownCoordinateSystems.Geographic.Names);
					break;
				case "Projected":
					categories.AddAll(KnownCoordinateSystems.Projected.Names);
					break;
				default:
					throw new Exception($"The coordinate system '{SelectedCoordinateSystemType}' could not be grokked?");
			}
			CoordinateSystemCategories = categories;
			// Setting the first category fires its change callback, which rebuilds Projections and
			// selects their first entry. So one change of type cascades down to a selected
			// projection. Indexing [0] throws if the library returns no category names. The null
			// first makes the callback fire even when both types share the first category name.
			SelectedCoordinateSystemCategory = null;
			SelectedCoordinateSystemCategory = CoordinateSystemCategories[0];
		}

		/// <summary>
		/// Looks up the category by name in the Geographic or Projected set, chosen by the current
		/// type string. It then wraps every projection in that category with a display name, sorts
		/// them and selects the first. A null category leaves Projections and SelectedProjection
		/// unchanged.
		/// </summary>
		private void onSelectedCoordinateSystemCategoryChanged()
		{
			if (SelectedCoordinateSystemCategory != null)
			{
				List<ProjectionInfoHolder> projections = new List<ProjectionInfoHolder>();
				CoordinateSystemCategory coordCategory = null;
				switch (SelectedCoordinateSystemType)
				{
					case "Geographic":
						coordCategory = KnownCoordinateSystems.Geographic.GetCategory(SelectedCoordinateSystemCategory);
						break;
					case "Projected":
						coordCategory = KnownCoordinateSystems.Projected.GetCategory(SelectedCoordinateSystemCategory);
						break;
					default:
						throw new Exception($"The coordinate system '{SelectedCoordinateSystemType}' could not be grokked?");
				}

				foreach (var proj in coordCategory.Names)
				{
					projections.Add(getProjectionInfoHolder(coordCategory.GetProjection(proj)));
				}
				// The sort uses the display names built by getProjectionInfoHolder, not the raw
				// ProjectionInfo names.
				Projections = projections.OrderBy(n => n.Name, new NaturalSortComparer<string>(true)).ToList();
				// This is where the cascade ends. It throws if the category holds no projections.
				SelectedProjection = Projections[0];
			}
		}

		private void updateSelection()
		{
		}

		/// <summary>
		/// Moves the picker to a WGS84 UTM projection. The type string starts the cascade only if
		/// it was not already "Projected". If no category is named exactly "UtmWgs1984",
		/// FirstOrDefault gives null, and Projections remains the list the preceding cascade (or
		/// earlier selection) produced. When no projection matches, the selection stays on the
		/// first entry that the cascade picked.
		/// </summary>
		public void SetProjectionToUtm(int utmZone, string utmNs)
		{
			CoordinateSystemType = ScopedCoordinateSystemTypes.Utm;
			SelectedCoordinateSystemType = "Projected";
			SelectedCoordinateSystemCategory = CoordinateSystemCategories.Where(c => c == "UtmWgs1984").FirstOrDefault();
			// A zone of 0 or less falls back to zone 15 in the northern hemisphere.
			if (utmZone > 0)
			{
				// A match needs the zone, the WGS84 ellipsoid, a Transverse_Mercator transform and
				// the hemisphere. Only the exact string "S" means south, so "s", "N" or null all
				// pick north. Example: utmZone 14 with utmNs "S" selects the zone 14 south entry.
				var selected = Projections.Where(p => p.Projection.Zone == utmZone
					&& p.Projection.GeographicInfo.Datum.Spheroid.KnownEllipsoid == Proj4Ellipsoid.WGS_1984
					&& p.Projection.Transform.Name == "Transverse_Mercator"
					&& p.Projection.IsSouth.Equals(utmNs == "S")).FirstOrDefault();
				if (selected != null)
				{
					SelectedProjection = selected;
				}
			}
			else
			{
				var selected = Projections.Where(p => p.Projection.Zone == 15
					&& p.Projection.GeographicInfo.Datum.Spheroid.KnownEllipsoid == Proj4Ellipsoid.WGS_1984
					&& p.Projection.Transform.Name == "Transverse_Mercator"
					&& p.Projection.IsSouth == false).FirstOrDefault();
				if (selected != null)
				{
					SelectedProjection = selected;
				}
			}
		}

		/// <summary>
		/// Switches to geographic WGS84 through the same cascade. Unlike the UTM path, a missing
		/// "GCS_WGS_1984" entry sets SelectedProjection to null instead of keeping the cascade's
		/// first entry.
		/// </summary>
		public void SetProjectionToWgs84()
		{
			CoordinateSystemType = ScopedCoordinateSystemTypes.LatLon;
			SelectedCoordinateSystemType = "Geographic";
			SelectedCoordinateSystemCategory = CoordinateSystemCategories.Where(c => c == "World").FirstOrDefault();
			SelectedProjection = Projections.Where(c => c.Name == "GCS_WGS_1984").FirstOrDefault();
		}

		/// <summary>
		/// Chooses a display name by falling back from general to specific. It tries the projection
		/// name, then the geographic info name, then the datum name, then the spheroid name. For
		/// example, a projection with a blank name whose geographic info is named "GCS_WGS_1984" is
		/// shown as "GCS_WGS_1984".
		/// </summary>
		private ProjectionInfoHolder getProjectionInfoHolder(ProjectionInfo projection)
		{
			var name = "Unknown";

			if (!string.IsNullOrWhiteSpace(projection.Name))
			{
				name = projection.Name;
			}
			else
			{
				if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Name))
				{
					name = projection.GeographicInfo.Name;
				}
				else
				{
					if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Datum.Name))
					{
						name = projection.GeographicInfo.Datum.Name;
					}
					else
					{
						if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Datum.Spheroid.Name))
						{
							name = projection.GeographicInfo.Datum.Spheroid.Name;
						}
						else
						{
							// When every level is blank the name stays "Unknown". The projection
							// is still listed, and only an Information-level trace is recorded.
							Telemetry.TrackTrace($"Completely blank projection encountered", Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information, "value", projection?.ToString());
						}
					}
				}
			}

			return
				new ProjectionInfoHolder(name, projection);
		}
	}
}
