/*
 * Displays elevation layers as 3D surface grids in `ctrl3d` and drapes bitmap and vector overlays
 * onto them. When the window loads, every real surface is switched on in 3D and `LoadLayers`
 * builds one grid per visible layer. All grids share one z base, one origin (taken from the first
 * grid) and the smallest suggested z scale. `_sceneElevationLayers` and `_elevationGrids` track
 * which grids are in the scene. `_overlays` holds the dropped overlays, which `UpdateTexture` and
 * `createCombinedTexture` composite into each grid's texture. `Update`, `UpdateTexture` and the
 * event handlers rely on `_gridsOrigin` and `_zMin`, so `LoadLayers` must have run first.
 */
namespace ControlGradeDesign {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;
	using CommonLib.HelperCode;
	using CommonLib.HelperCode.Extensions;
	using ControlLayerManagement;
	using ControlLayerManagement.Models;
	using MapLib;
	using ThreeD;

	/// <summary>Show 3D surface </summary>
	public partial class ThreeDWindow {
		/// <summary>
		/// Cell cap handed to `GridHelpers.LimitGridSize` before each grid is turned into a 3D
		/// surface.
		/// </summary>
		public const int MAX_CELLS_PER_GRID = 1000000;
		/// <summary>
		/// Used as `coveringThreshold`: an overlay whose extent overlap with a grid is below 0.5
		/// still covers that grid if its measured cover value exceeds this.
		/// </summary>
		public const double TEXTURE_COVERING_THRESHOLD = 0.005;

		/// <summary>
		/// Z scale set by the initializing `LoadLayers` call; reset view restores it only when it
		/// is non-zero.
		/// </summary>
		private double _initialZScale;

		/// <summary>
		/// Origin of the first active surface grid; every grid is positioned relative to it. It
		/// stays NaN when `LoadLayers` finds no grid.
		/// </summary>
		private Point _gridsOrigin;

		/// <summary>
		/// Lowest `Stats.Minimum` among the visible surfaces, passed to every `Grid3dMulti` as its
		/// z base. `Update(layer)` reuses it without recomputing.
		/// </summary>
		private double _zMin;

		private double _zMax;
		/// <summary>
		/// Smallest z scale suggested by any grid built in `LoadLayers`.
		/// </summary>
		private double _zScale;
		/// <summary>
		/// Layers whose grids are in the scene; `applyOverlays` iterates this list.
		/// </summary>
		private readonly List<ElevationLayerVariables> _sceneElevationLayers = new List<ElevationLayerVariables>();
		/// <summary>
		/// Current grid per layer; rebuilding a layer replaces its entry.
		/// </summary>
		private readonly Dictionary<ElevationLayerVariables, Grid3dMulti> _elevationGrids = new Dictionary<ElevationLayerVariables, Grid3dMulti>();

		private readonly Dictionary<Grid3dMulti, TextureInfo> _appliedOverlays = new Dictionary<Grid3dMulti, TextureInfo>();

		/// <summary>
		/// Overlays in the order they were added; `OverlayBitmaps` draws them in sequence, so later
		/// ones paint over earlier ones.
		/// </summary>
		private readonly List<TextureInfo> _overlays = new List<TextureInfo>();

		/// <summary>
		/// Scene loading is deferred to `Loaded`. The routed handler receives
		/// `LayerVisibilityIn3dChanged` events raised by `LayerItem3d` elements inside this window.
		/// </summary>
		public ThreeDWindow(LayerVariablesCollection elevationLayers) {
		    if (elevationLayers == null) {
		        throw new ArgumentNullException("Elevation layers collection cannot be null.", "elevationLayers");
		    }

		    ElevationLayers = elevationLayers;
		    this.DisallowSave = CommonLib.HelperCode.GlobalProperties.DisallowSave;
		    this.InitializeComponent();
		    this.DataContext = this;
		    this.Loaded += this.onLoaded;
		    this.AddHandler(LayerItem3d.LayerVisibilityIn3dChangedEvent, new LayerEventHandler(this.onLayerVisibilityIn3dChanged));
		}

		public LayerVariablesCollection ElevationLayers { get; }
		public bool DisallowSave { get; set; }

		/// <summary>
		/// Builds a new list on every call. `Cast` throws if a matching layer is not an
		/// `ElevationLayerVariables`.
		/// </summary>
		public List<ElevationLayerVariables> VisibleElevationLayers {
			get {
				return this.ElevationLayers
					 .Where(l => l.IsActive && l.IsActiveIn3d && l.IsRealSurface)
					 .Cast<ElevationLayerVariables>()
					 .ToList()
					;
			}
		}

		/// <summary>
		/// Turns 3D on for every real surface before loading, so the first scene shows all real
		/// surfaces that are also active.
		/// </summary>
		private void onLoaded(object sender, RoutedEventArgs args) {
			foreach (ElevationLayerVariables l in this.ElevationLayers) {
				if (l.IsRealSurface) {
					l.IsActiveIn3d = true;
				}
			}
			this.LoadLayers();
		}

		/// <summary>
		/// Two passes: the first finds the shared z range, the second builds the grids. With
		/// `initialize` false the control keeps its current `ZScale`.
		/// </summary>
		public void LoadLayers(bool initialize = true) {
			var visibleElevationLayers = this.VisibleElevationLayers;

			// Extreme starting values let the first layer's stats replace them; with no active
			// surface, `_zMin` stays `double.MaxValue`.
			this._zMin = double.MaxValue;
			this._zMax = double.MinValue;
			foreach (var elevationLayer in visibleElevationLayers) {
				if (elevationLayer.IsActiveRealSurface) {
					var serializableGridLayer = elevationLayer.GridLayer;
					if (serializableGridLayer.Stats.Minimum < this._zMin) {
						this._zMin = serializableGridLayer.Stats.Minimum;
					}
					if (serializableGridLayer.Stats.Maximum > this._zMax) {
						this._zMax = serializableGridLayer.Stats.Maximum;
					}
				}
			}

			var grids = new List<Grid3dMulti>();
			// With no grids, `_zScale` stays `double.MaxValue` and is still assigned to the
			// control when initializing.
			this._zScale = double.MaxValue;
			this._gridsOrigin = new Point(double.NaN, double.NaN);
			var assignOrigin = true;
			foreach (var elevationLayer in visibleElevationLayers) {
				if (elevationLayer.IsActiveRealSurface) {
					var gridLayer = elevationLayer.GridLayer;
					var nullValue = gridLayer.NullValue;
					var grid = gridLayer.Grid;
					var originX = gridLayer.Origin.X;
					var originY = gridLayer.Origin.Y;
					int nRows, nCols;
					GridHelpers.GetSize(grid, out nRows, out nCols);
					var sizeX = gridLayer.PixelSize * nRows;
					var sizeY = gridLayer.PixelSize * nCols;
					// The first grid fixes the origin. For example, a first origin of (5000,2000)
					// and a second layer at (5100,2050) place the second grid at (100,50).
					if (assignOrigin) {
						this._gridsOrigin.X = originX;
						this._gridsOrigin.Y = originY;
						assignOrigin = false;
					}
					originX -= this._gridsOrigin.X;
					originY -= this._gridsOrigin.Y;
					var gridData = GridHelpers.LimitGridSize(grid, MAX_CELLS_PER_GRID, nullValue);
					// Composites the current overlays; null means none covers this grid, so the
					// layer's own elevation bitmap is used.
					var combinedTexture = this.createCombinedTexture(gridLayer, this._overlays, TEXTURE_COVERING_THRESHOLD);
					if (combinedTexture == null) {
						combinedTexture = elevationLayer.ElevationBitmap;
					}
					Grid3dMulti g3d = new Grid3dMulti(gridData, new Point(originX, originY),
						 new Size(sizeX, sizeY), nullValue, this._zMin, combinedTexture) {
						 SceneOrigin = new Point(this._gridsOrigin.X, this._gridsOrigin.Y),
						 GridDataSource = elevationLayer
					};
					// The minimum across all grids becomes the shared scale.
					var zScale = g3d.SuggestZScale();
					if (zScale < this._zScale) {
						this._zScale = zScale;
					}
					grids.Add(g3d);
					this._sceneElevationLayers.Add(elevationLayer);
					this._elevationGrids.Remove(elevationLayer);
					this._elevationGrids[elevationLayer] = g3d;
				}
			}

			// The scene origin is set before the grids are added.
			this.ctrl3d.SceneOrigin = this._gridsOrigin;
			this.ctrl3d.AddGrids(grids);
			if (initialize) {
				this.ctrl3d.ZScale = this._zScale;
				this._initialZScale = this._zScale;
			}
		}

		private void onResetView(object sender, RoutedEventArgs args) {
			this.ctrl3d.ResetCamera();
			if (this._initialZScale != 0) {
				this.ctrl3d.ZScale = this._initialZScale;
			}
		}

		private void onCopyImage(object sender, RoutedEventArgs args) {
			CommonLib.Telemetry.TrackFeature();
			// A null image gives a beep and leaves the clipboard unchanged.
			var bitmapSource = this.ctrl3d.GetViewImage(this.splitterBetween3dAndLayers.ActualWidth / 2);
			if (bitmapSource == null) {
				CommonLib.HelperCode.Beeper.Beep(470, 100);
				return;
			}
			Clipboard.SetImage(bitmapSource);
		}

		/// <summary>
		/// Same capture as copy, then writes the image to a file in the format chosen in the
		/// dialog.
		/// </summary>
		private void onSaveImage(object sender, RoutedEventArgs args) {
			CommonLib.Telemetry.TrackFeature();
			BitmapSource bitmapSource = this.ctrl3d.GetViewImage(this.splitterBetween3dAndLayers.ActualWidth / 2);
			if (bitmapSource == null) {
				CommonLib.HelperCode.Beeper.Beep(470, 100);
				return;
			}

			System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog {
				Filter = "PNG Image|*.png|JPEG Image|*.jpg|GIF Image|*.gif|BMP Image|*.bmp|TIFF Image|*.tif;*.tiff",
				Title = "Save Image",
				DefaultExt = "png"
			};
			if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) {
				return;
			}
			string fileName = saveFileDialog.FileName;
			if (string.IsNullOrEmpty(fileName)) {
				return;
			}
			var filterIndex = saveFileDialog.FilterIndex;

			try {
				System.Windows.Media.Imaging.BitmapEncoder encoder;
				// `FilterIndex` is 1-based and follows the order of the `Filter` string; any other
				// value falls back to PNG.
				switch (filterIndex) {
					case 1: // .png
						encoder = new PngBitmapEncoder();
						break;

					case 2: // .jpeg              
						encoder = new JpegBitmapEncoder() { QualityLevel = 98 };
						break;

					case 3: // .gif
						encoder = new GifBitmapEncoder();
						break;

					case 4: // .bmp
						encoder = new BmpBitmapEncoder();
						break;

					case 5: // .tiff
						encoder = new TiffBitmapEncoder();
						break;

					default:
						encoder = new PngBitmapEncoder();
						break;
				}

				encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
				// `OpenFile` opens the chosen path for writing; the stream is disposed after
				// encoding. Any encoding or write failure is reported to telemetry and shown in a
				// message box.
				using (var fs = saveFileDialog.OpenFile()) {
					encoder.Save(fs);
				}
			} catch(Exception ex) {
				CommonLib.Telemetry.TrackException(ex);
				System.Windows.MessageBox.Show("Image saving failed: " + ex.Message, "Save Image", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
		}

		/// <summary>
		/// A count above 1 selects the plural wording.
		/// </summary>
		private void showNoOverlayOverlapMessage(int count) {
			MessageBox.Show(string.Format("Selected overlay{0} not overlap any 3D surface in scene."
				, count > 1 ? "s do" : " does")
				, "3D Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		/// <summary>
		/// Unsubscribes from each overlay source before clearing, so later opacity changes no
		/// longer touch the scene. With an empty list, `applyOverlays` resets every grid to its
		/// elevation bitmap and removes all drawing textures.
		/// </summary>
		private void onClearOverlays(object sender, RoutedEventArgs args) {
			this.buttonClearOverlays.Visibility = Visibility.Collapsed;
			this.checkboxOpaqueOverlays.Visibility = Visibility.Collapsed;
			foreach (TextureInfo t in this._overlays) {
				if (t.Source is LayerVariables layer) {
					layer.PropertyChanged -= this.onTextureLayerPropertyChanged;
				}
			}
			this._appliedOverlays.Clear();
			this._overlays.Clear();
			this.applyOverlays();  // clear all drawing overlays
		}

		/// <summary>
		/// Accepts the data when at least one carried layer is an elevation layer or a drawing.
		/// </summary>
		private bool canBeDropped(System.Windows.IDataObject data) {
			var layers = data.GetAll<LayerVariables>();
			return layers.Any(L => L is ElevationLayerVariables || L is IDrawing);
		}

		private void onDragOver(object sender, DragEventArgs args) {
			var enable = this.canBeDropped(args.Data);
			// `Handled` is set only when the drop is rejected.
			args.Effects = enable ? DragDropEffects.Copy : DragDropEffects.None;
			args.Handled = !enable;
		}

		private void onDragEnter(object sender, DragEventArgs args) {
			var enable = this.canBeDropped(args.Data);
			args.Effects = enable ? DragDropEffects.Copy : DragDropEffects.None;
			args.Handled = !enable;
		}

		private void onDragLeave(object sender, DragEventArgs args) {
			args.Effects = DragDropEffects.None;
			args.Handled = true;
		}

		private void onDrop(object sender, DragEventArgs args) {
			var layers = args.Data.GetAll<LayerVariables>().ToList();
			// Processes the dropped layers in reverse order, so the last one in the data is added
			// to `_overlays` first.
			layers.Reverse();
			foreach (var layer in layers) {
				this.onDropOverlay(layer);
			}
		}

		/// <summary>
		/// Dropping a layer that is already an overlay refreshes its existing entry instead of
		/// adding a duplicate; only new entries subscribe to `PropertyChanged`. Opacity is divided
		/// by 100 before it is stored.
		/// </summary>
		private void onDropOverlay(LayerVariables sourceLayer) {
			if (sourceLayer is ElevationLayerVariables layerEv) {
				// include elevation bitmaps as overlays
				var extent = layerEv.GridLayer.Envelope.ToExtent3d();
				var elevationBitmap = layerEv.ElevationBitmap;
				TextureInfo textureInfo = null;
				foreach (TextureInfo tInfo in this._overlays) {
					if (tInfo.Source == layerEv) {
						tInfo.Bitmap = elevationBitmap;
						tInfo.Extent = extent;
                        tInfo.Opacity = layerEv.Opacity / 100;
                        textureInfo = tInfo;
						break;
					}
				}
				if (textureInfo == null) {
					textureInfo = new TextureInfo {
						Bitmap = elevationBitmap,
						Extent = extent,
						Source = layerEv,
                        Opacity = layerEv.Opacity / 100
                    };
					layerEv.PropertyChanged += this.onTextureLayerPropertyChanged;
					this._overlays.Add(textureInfo);
				}
				// A full, non-vector apply is needed because elevation overlays are composited
				// into the grid bitmaps. `IsApplied` is set by `OverlayBitmaps` when some grid
				// used the overlay; otherwise the entry is dropped and a message shown.
				this.applyOverlays(this._sceneElevationLayers, this._overlays);
				if (textureInfo.IsApplied) {
					this.buttonClearOverlays.Visibility = Visibility.Visible;
					this.checkboxOpaqueOverlays.Visibility = Visibility.Visible;
				} else {
					this._overlays.Remove(textureInfo);
					this.showNoOverlayOverlapMessage(1);
				}
				return;
			}
			// Null drawings and drawings with empty bounds are ignored silently. The vector-only
			// apply leaves the grid bitmaps untouched and adds the drawing to every scene grid.
			if (sourceLayer is ControlLayerManagement.Models.IDrawing sourceDrawing) {
				var drawing = sourceDrawing.GetDrawing();
				if (drawing != null) {
					var drawingBounds = drawing.Bounds;
					if (!drawingBounds.IsEmpty) {
						var extent = drawingBounds.ToExtent3d();
						TextureInfo textureInfo = null;
						foreach (TextureInfo tInfo in this._overlays) {
							if (tInfo.Source == sourceLayer) {
								tInfo.Drawing = drawing;
								tInfo.Extent = extent;
								tInfo.Opacity = sourceDrawing.Opacity / 100;
								textureInfo = tInfo;
								break;
							}
						}
						if (textureInfo == null) {
							textureInfo = new TextureInfo {
								Drawing = drawing,
								Extent = extent,
								Source = sourceLayer,
								Opacity = sourceDrawing.Opacity / 100
							};
							sourceLayer.PropertyChanged += this.onTextureLayerPropertyChanged;
							this._overlays.Add(textureInfo);
						}
						this.applyOverlays(this._sceneElevationLayers, this._overlays, true);
						if (textureInfo.IsApplied) {
							this.buttonClearOverlays.Visibility = Visibility.Visible;
							this.checkboxOpaqueOverlays.Visibility = Visibility.Visible;
						} else {
							this._overlays.Remove(textureInfo);
							this.showNoOverlayOverlapMessage(1);
						}
					}
				}
			}
		}

		/// <summary>
		/// Creates and applies a texture to the 3D grid belonging the specified elevation layer.
		/// </summary>
		/// <param name="texture">Texture bitmap</param>
		/// <param name="target">Elevation layer </param>
		public void ApplyOverlay(BitmapSource texture, ElevationLayerVariables target) {
			// Does nothing for a null target or a layer without a grid. The texture is set
			// directly, bypassing `_overlays`, so a later non-vector `UpdateTexture` replaces it.
			if (target == null) {
				return;
			}

			if (!this._elevationGrids.TryGetValue(target, out Grid3dMulti grid3D)) {
				return;
			}

			grid3D.Texture = texture;
			this.buttonClearOverlays.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Removes the applied texture of the 3D grid belonging to the specified elevation layer.
		/// </summary>
		public void ClearOverlay(ElevationLayerVariables target) {
			if (target == null) {
				return;
			}

			if (!this._elevationGrids.TryGetValue(target, out Grid3dMulti grid3D)) {
				return;
			}

			// Only the bitmap is reset; drawing textures on the grid remain.
			grid3D.Texture = target.ElevationBitmap;
		}

		/// <summary>
		/// Updates inclusion of 3D grids depending on whether their elevation layer belongs to VisibleElevationLayers.
		/// </summary>
		public void Update() {
			// Starts from the current viewing extent so it can tell whether any new grid falls
			// outside it.
			var selectedLayers = this.VisibleElevationLayers;
			Extent3d viewingExtent = this.ctrl3d.Extent;
			var resetViewingExtent = false;

			// first, remove hidden elevation layers
			var hiddenElevationLayers = new List<ElevationLayerVariables>();
			foreach (ElevationLayerVariables e in this._sceneElevationLayers) {
				if (!selectedLayers.Contains(e) || !e.IsActiveIn3d) {
					if (this._elevationGrids.TryGetValue(e, out Grid3dMulti g3d)) {
						this.ctrl3d.RemoveGrid(g3d);
						hiddenElevationLayers.Add(e);
					}
				}
			}

			foreach (ElevationLayerVariables e in hiddenElevationLayers) {
				this._sceneElevationLayers.Remove(e);
				this._elevationGrids.Remove(e);
			}

			// then, add missing elevation layers
			var addedElevationLayers = new List<ElevationLayerVariables>();
			foreach (ElevationLayerVariables e in selectedLayers) {
				// For example, with a viewing X range of 0..1000, a new grid at relative X 900
				// with width 200 ends at 1100, which forces an extent reset.
				if (e.IsActiveIn3d && e.IsRealSurface && !this._sceneElevationLayers.Contains(e)) {
					this.Update(e);
					this._sceneElevationLayers.Add(e);
					addedElevationLayers.Add(e);
					var extent = e.GridLayer.Envelope;
					var originX = extent.X - this._gridsOrigin.X;
					var originY = extent.Y - this._gridsOrigin.Y;
					var sizeX = extent.Width;
					var sizeY = extent.Height;
					if (originX < viewingExtent.MinX || originX + sizeX > viewingExtent.MaxX
					    || originY < viewingExtent.MinY || originY + sizeY > viewingExtent.MaxY) {
						resetViewingExtent = true;
					}
				}
			}
			// When the set of grids changes, the existing grids rebuild their textures. Newly
			// added ones rebuild theirs too when overlays are present.
			if (hiddenElevationLayers.Count > 0 || addedElevationLayers.Count > 0) {
				// some overlay vector images may need updating
				foreach (ElevationLayerVariables e in selectedLayers) {
					// An added grid with no overlays already has its elevation bitmap from
					// `Update(e)`, so updating its texture would change nothing.
					if (!addedElevationLayers.Contains(e) || this._overlays.Count > 0) {
						this.UpdateTexture(e, this._overlays);
					}
				}
			}
			if (resetViewingExtent) {
				this.ctrl3d.ResetExtent();
			}
		}

		/// <summary>
		/// Removes any existing grid from the control first; if the layer is no longer active in
		/// 3D, it is dropped from tracking. A rebuilt grid reuses `_gridsOrigin` and `_zMin` from
		/// the last `LoadLayers`. Callers add the layer to `_sceneElevationLayers`.
		/// </summary>
		public void Update(ElevationLayerVariables elevationLayer) {
			if (this._elevationGrids.TryGetValue(elevationLayer, out Grid3dMulti g3dOld)) {
				this.ctrl3d.RemoveGrid(g3dOld);
			}

			if (!elevationLayer.IsActiveIn3d) {
				this._sceneElevationLayers.Remove(elevationLayer);
				this._elevationGrids.Remove(elevationLayer);
				return;
			}

			var serializableGridLayer = elevationLayer.GridLayer;
			var nullValue = serializableGridLayer.NullValue;
			var grid = serializableGridLayer.Grid;
			var originX = serializableGridLayer.Origin.X;
			var originY = serializableGridLayer.Origin.Y;
			int nRows, nCols;
			GridHelpers.GetSize(grid, out nRows, out nCols);
			var sizeX = serializableGridLayer.PixelSize * nRows;
			var sizeY = serializableGridLayer.PixelSize * nCols;
			originX -= this._gridsOrigin.X;
			originY -= this._gridsOrigin.Y;
			var gridData = GridHelpers.LimitGridSize(grid, MAX_CELLS_PER_GRID, nullValue);
			var combinedTexture = this.createCombinedTexture(serializableGridLayer, this._overlays, TEXTURE_COVERING_THRESHOLD);
			if (combinedTexture == null) {
				combinedTexture = elevationLayer.ElevationBitmap;
			}
			var g3dNew = new Grid3dMulti(gridData, new Point(originX, originY), new Size(sizeX, sizeY), nullValue,
				 this._zMin, combinedTexture) {
				 SceneOrigin = new System.Windows.Point(this._gridsOrigin.X, this._gridsOrigin.Y),
				 GridDataSource = elevationLayer
			};

			this.ctrl3d.AddToScene(g3dNew);
			// Copies the control's current scale so the new grid matches the others.
			g3dNew.ZScale = this.ctrl3d.ZScale;

			this._elevationGrids.Remove(elevationLayer);
			this._elevationGrids.Add(elevationLayer, g3dNew);
		}

		/// <summary>
		/// Maps each overlay extent into pixels of a `bmpWidth`×`bmpHeight` image, flipping Y
		/// because pixel rows grow downward. For example, with extent 0..1000 and width 500, xStep
		/// is 2, so an overlay at X 200..600 lands at x 100 with width 200. Each drawn overlay is
		/// marked `IsApplied`.
		/// </summary>
		public static BitmapSource OverlayBitmaps(int bmpWidth, int bmpHeight, Extent3d extent, IEnumerable<TextureInfo> overlays) {
			var xStep = (extent.MaxX - extent.MinX) / bmpWidth;
			var yStep = (extent.MaxY - extent.MinY) / bmpHeight;
			var drawingVisual = new DrawingVisual();
			var drawingContext = drawingVisual.RenderOpen();
			foreach (TextureInfo t in overlays) {
				System.Windows.Media.Imaging.BitmapSource b = t.Bitmap;
				double opacity = t.Opacity;
				Extent3d ovExtent = t.Extent;
				double gridX = (ovExtent.MinX - extent.MinX) / xStep;
				double gridWidth = (ovExtent.MaxX - ovExtent.MinX) / xStep;
				double gridY = (extent.MaxY - ovExtent.MaxY) / yStep;
				double gridHeight = (ovExtent.MaxY - ovExtent.MinY) / yStep;
				System.Windows.Rect drawingRect = new System.Windows.Rect(gridX, gridY, gridWidth, gridHeight);
				// Opacity is pushed only below 1; full opacity draws directly.
				if (opacity < 1) {
					drawingContext.PushOpacity(opacity);
					drawingContext.DrawImage(b, drawingRect);
					drawingContext.Pop();
				} else {
					drawingContext.DrawImage(b, drawingRect);
				}
				t.IsApplied = true;
			}
			drawingContext.Close();
			var resultingBitmap = new RenderTargetBitmap(bmpWidth, bmpHeight, 96, 96, PixelFormats.Pbgra32);
			resultingBitmap.Render(drawingVisual);
			return resultingBitmap;
		}

		/// <param name="coveringThreshold">Minimum proportion of null cells between the textured image and grid to consider the image fits the grid.</param>
		private BitmapSource createCombinedTexture(SerializableGridLayer gridLayer, IEnumerable<TextureInfo> overlays, double coveringThreshold) {
			var gridExtent = gridLayer.Envelope.ToExtent3d();
			Parallel.ForEach(overlays, textureInfo => {
				var bitmap = textureInfo.Bitmap;
				var bitmapExtent = textureInfo.Extent;
				var covers = false;
				if (Utility3D.CalcExtentOverlap(gridExtent, bitmapExtent) >= 0.5) {
					covers = true;
				} else if (bitmap != null) {
					Utility3D.CheckOverlap(gridLayer.Grid, gridExtent, bitmap, bitmapExtent,
				 gridLayer.NullValue, true, out double coverPerc);
					covers = coverPerc > coveringThreshold;
				}
				textureInfo.CoversGrid = covers;
			});

			List<TextureInfo> coveringBitmaps = new List<TextureInfo>();
			foreach (TextureInfo textureInfo in overlays) {
				if (textureInfo.CoversGrid && textureInfo.Bitmap != null) {
					coveringBitmaps.Add(textureInfo);
				}
			}
			if (coveringBitmaps.Any()) {
				GridHelpers.GetSize(gridLayer.Grid, out int gridRows, out int gridCols);
				return OverlayBitmaps(gridRows, gridCols, gridExtent, coveringBitmaps);
			}

			return null;
		}

		/// <summary>
		/// Applies to every grid in the scene.
		/// </summary>
		private void applyOverlays(bool vectorOnly = false) {
			this.applyOverlays(this._sceneElevationLayers, this._overlays, vectorOnly);
		}

		/// <param name="vectorOnly">Apply only overlay drawings, keep the original bitmap</param>
		private bool applyOverlays(List<ElevationLayerVariables> layers, List<TextureInfo> overlays, bool vectorOnly = false) {
			var result = false;
			foreach (ElevationLayerVariables layer in layers) {
				// Because `result` is on the right of `||`, `UpdateTexture` runs for every layer
				// even after one returns true.
				result = this.UpdateTexture(layer, overlays, vectorOnly) || result;
			}

			return result;
		}

		/// <summary>
		/// Updates the texture of layer elevation grid according to the given list of texture infos
		/// </summary>
		/// <param name="layer">elevation layer to be updated</param>
		/// <param name="overlays">overlays to apply to the elevation grid</param>
		public bool UpdateTexture(ElevationLayerVariables layer, List<TextureInfo> overlays, bool vectorOnly = false) {
			var texturesUpdated = false;

			if (!this._elevationGrids.TryGetValue(layer, out Grid3dMulti g3d)) {
				return false;
			}

			if (!vectorOnly) {
				BitmapSource texture;
				if (overlays == null || !overlays.Any()) {
					texture = layer.ElevationBitmap;
					// With no overlays, the grid falls back to its plain elevation bitmap.
					g3d.ClearDrawingTextures();
				} else {
					// When CheckboxOpaqueOverlays is checked, instead of using the whole elevation layer
					// we apply a 1 pixel BitMap with LightGray color.
					List<TextureInfo> overlaysCopy;
					var extent = layer.GridLayer.Envelope.ToExtent3d();
					BitmapSource bmp = layer.ElevationBitmap;
					if (this.checkboxOpaqueOverlays.IsChecked ?? false) {
						System.Drawing.Bitmap bmp1 = new System.Drawing.Bitmap(1, 1);
						bmp1.SetPixel(0, 0, System.Drawing.Color.LightGray);
						bmp = bmp1.ToBitmapSource();
					}
					overlaysCopy = new List<TextureInfo>{
                        // First bitmap is layer elevation image
                        new TextureInfo { Bitmap = bmp, Extent = extent },
						// then, overlays
						};
					overlaysCopy.AddRange(overlays);
					overlays = overlaysCopy;
					texture = this.createCombinedTexture(layer.GridLayer, overlays, TEXTURE_COVERING_THRESHOLD);
					if (texture == null) {
						texture = layer.ElevationBitmap;
					} else {
						texturesUpdated = true;
					}
				}
				g3d.Texture = texture;
			}

			g3d.ClearDrawingTextures();
			foreach (TextureInfo t in overlays) {
				if (t.Drawing != null) {
					g3d.AddDrawingTexture(t.Drawing,
						 new System.Windows.Rect(t.Extent.MinX, t.Extent.MinY, t.Extent.SizeX, t.Extent.SizeY),
						 t.Opacity);
					t.IsApplied = true;
					texturesUpdated = true;
				}
			}

			return texturesUpdated;
		}

		/// <summary>
		/// After adding or removing the grid, all scene grids get their overlays re-applied,
		/// including a newly built grid.
		/// </summary>
		private void onLayerVisibilityIn3dChanged(object sender, LayerEventArgs e) {
			if (!(e.LayerVariables is ElevationLayerVariables eLayer)) {
				return;
			}

			if (eLayer.IsActiveIn3d) {
				this.Update(eLayer);
				this._sceneElevationLayers.Add(eLayer);
			} else {
				if (this._elevationGrids.TryGetValue(eLayer, out Grid3dMulti g3d)) {
					this.ctrl3d.RemoveGrid(g3d);
					this._sceneElevationLayers.Remove(eLayer);
					this._elevationGrids.Remove(eLayer);
				}
			}
			this.applyOverlays();
		}

		/// <summary>
		/// Rebuilds every scene texture so the base image switches between the elevation bitmap and
		/// the gray pixel.
		/// </summary>
		private void checkboxOpaqueOverlays_Checked(object sender, RoutedEventArgs e) {
            foreach (ElevationLayerVariables layer in this._sceneElevationLayers) {
				this.UpdateTexture(layer, this._overlays);
            }
		}

		/// <summary>
		/// Reacts only to `Opacity`. Elevation overlays need a full re-composite, while drawings
		/// need only the vector refresh.
		/// </summary>
		private void onTextureLayerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args) {
			if (!(sender is LayerVariables layer)) {
				return;
			}

			if (args.PropertyName == "Opacity") {
				TextureInfo textureInfo = this._overlays.Where(t => t.Source == layer).FirstOrDefault();
				if (textureInfo == null) {
					return;
				}

				textureInfo.Opacity = layer.Opacity / 100;

				if (sender is ElevationLayerVariables) {
					this.applyOverlays();
				} else if (textureInfo.Drawing != null) {
					this.applyOverlays(true);
				}
			}
		}

		/// <summary>
		/// Flips the 3D flag of each active real surface; inactive layers are left as they are.
		/// </summary>
		private void onInvertActiveLayers(object sender, RoutedEventArgs e) {
			foreach (ElevationLayerVariables l in this.ElevationLayers
				.Where(l => l.IsActive && l.IsRealSurface)
				.Cast<ElevationLayerVariables>()
				.ToList()) {
				l.IsActiveIn3d = !l.IsActiveIn3d;
			}
		}
	}
}
