/*
 * Keeps an ordered list of elevation layers with no duplicates, together with the map control,
 * project variables, a chosen surface type and a busy status. Each of these raises PropertyChanged
 * so that bound views refresh. The add and move methods first check membership or position and
 * return false when nothing would change. When a change does happen, they raise a notification for
 * List, as the remove and clear methods also do. InternalDragInfo carries a single layer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using ControlLayerManagement.Models;
using GradeDesignProjectVariables;
using Mapper;
using CommonLib.HelperCode;

namespace ControlCombineSurfaces {
	public class WindowCombineSurfacesModel : INotifyPropertyChanged {
		private Mapper.MapControl _mapControl;
		/// <summary>
		/// Starts as an empty collection whose CollectionChanged is hooked in the constructor.
		/// Replacing it through the List setter does not move that subscription to the new
		/// collection.
		/// </summary>
		private ObservableCollection<ElevationLayerVariables> _list = new ObservableCollection<ElevationLayerVariables>();
		private GradeDesignProjectVariables.ProjectVariables _projVars;
		private SurfaceType _combinationSurfaceType;
		private BusyStatus _busyStatus;

		public WindowCombineSurfacesModel() {
			_list.CollectionChanged += OnListChanged;
		}

		public ObservableCollection<ElevationLayerVariables> List {
			get { return _list; }
			set {
				_list = value;
				OnPropertyChanged(nameof(List));
			}
		}

		public MapControl MapControl {
			get { return _mapControl; }
			set {
				_mapControl = value;
				OnPropertyChanged(nameof(MapControl));
			}
		}

		public ProjectVariables ProjVars {
			get { return _projVars; }
			set {
				if (_projVars != value) {
					_projVars = value;
					OnPropertyChanged(nameof(ProjVars));
				}
			}
		}

		public SurfaceType CombinationSurfaceType {
			get { return _combinationSurfaceType; }
			set {
				if (_combinationSurfaceType != value) {
					_combinationSurfaceType = value;
					OnPropertyChanged(nameof(CombinationSurfaceType));
				}
			}
		}

		public BusyStatus BusyStatus
		{
			// Created lazily on first read, so the getter never returns null, even after null has
			// been assigned through the setter.
			get { return _busyStatus ?? (_busyStatus = new BusyStatus()); }
			set
			{
				_busyStatus = value;
				OnPropertyChanged(nameof(BusyStatus));
			}
		}

		/// <summary>
		/// Returns false and leaves the order untouched when the layer is already present, which is
		/// what keeps the list free of duplicates.
		/// </summary>
		public bool AddToList(ElevationLayerVariables layer) {
			if (List.Contains(layer)) {
				return false;
			}
			List.Add(layer);
			OnPropertyChanged(nameof(List));
			return true;
		}

		public bool AddToTopOfList(ElevationLayerVariables layer) {
			if (List.Contains(layer)) {
				return false;
			}
			List.Insert(0, layer);
			OnPropertyChanged(nameof(List));
			return true;
		}

		/// <summary>
		/// Returns false if the layer is absent or already last. Example: in [A,B,C,D], B at index
		/// 1 moves to index 3, giving [A,C,D,B].
		/// </summary>
		public bool MoveToBottomOfList(ElevationLayerVariables layer) {
			var idx = List.IndexOf(layer);
			if (idx < 0) {
				return false;
			}
			var viewCount = List.Count;
			if (idx == viewCount - 1) {
				return false;
			}
			List.Move(idx, viewCount - 1);
			OnPropertyChanged(nameof(List));
			return true;
		}

		/// <summary>
		/// The moved layer takes the target's index. In [A,B,C,D], moving A onto C gives [B,C,A,D],
		/// while moving D onto B gives [A,D,B,C]. So it lands after the target when moving down and
		/// before it when moving up.
		/// </summary>
		public bool MoveLayer(ElevationLayerVariables movedLayer, ElevationLayerVariables movedOnLayer) {
			if (movedLayer == null || movedOnLayer == null) {
				return false;
			}
			if (movedLayer == movedOnLayer) {
				return false;
			}

			var idx1 = List.IndexOf(movedLayer);
			if (idx1 < 0) {
				return false;
			}
			var idx2 = List.IndexOf(movedOnLayer);
			if (idx2 < 0) {
				return false;
			}

			List.Move(idx1, idx2);
			OnPropertyChanged(nameof(List));
			return true;
		}

		/// <summary>
		/// Layers not in the list are skipped by Remove. The notification is raised once, after the
		/// loop, even if nothing was removed.
		/// </summary>
		public void RemoveFromList(System.Collections.Generic.List<ElevationLayerVariables> list) {
			foreach (var layer in list) {
				List.Remove(layer);
			}
			OnPropertyChanged(nameof(List));
		}

		/// <summary>
		/// The List notification is raised even when the list was already empty.
		/// </summary>
		public void ClearList() {
			if (List.Count > 0) {
				List.Clear();
			}
			OnPropertyChanged(nameof(List));
		}

		private void OnListChanged(object sender, NotifyCollectionChangedEventArgs args) {
		}

		#region PropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;
		private void OnPropertyChanged(string propName) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
			}
		}
		#endregion PropertyChanged
	}

	public class InternalDragInfo {
		public ElevationLayerVariables Layer { get; private set; }

		public InternalDragInfo(ElevationLayerVariables layer) {
			Layer = layer;
		}
	}
}
