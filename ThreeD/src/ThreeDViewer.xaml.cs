using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace ThreeD
{
    /// <summary>
    /// Shows grids as 3D surfaces (X east, Y north, Z up). Dragging with the left mouse button
    /// turns the view around the scene's centre; the wheel zooms.
    /// </summary>
    public partial class ThreeDViewer : UserControl
    {
        private const double DEFAULT_AZIMUTH = -90;
        private const double DEFAULT_ELEVATION = 35;

        private readonly List<Grid3dMulti> _grids = new List<Grid3dMulti>();
        private double _zScale = 1;
        private double _azimuth = DEFAULT_AZIMUTH;
        private double _elevation = DEFAULT_ELEVATION;
        private double _distance = 1;
        private Point? _lastMousePosition;

        public ThreeDViewer()
        {
            InitializeComponent();
            Extent = new Extent3d(0, 0, 0, 0);
        }

        /// <summary>World position of the scene's (0, 0).</summary>
        public Point SceneOrigin { get; set; }

        /// <summary>Extent of the grids in scene units, as of the last ResetExtent.</summary>
        public Extent3d Extent { get; private set; }

        /// <summary>Vertical exaggeration of every grid in the scene.</summary>
        public double ZScale
        {
            get { return _zScale; }
            set
            {
                _zScale = value;
                foreach (var grid in _grids)
                {
                    grid.ZScale = value;
                }
            }
        }

        /// <summary>
        /// Replaces the grids in the scene and frames them.
        /// </summary>
        public void AddGrids(List<Grid3dMulti> grids)
        {
            foreach (var grid in _grids.ToList())
            {
                RemoveGrid(grid);
            }
            foreach (var grid in grids)
            {
                AddToScene(grid);
            }
            ResetExtent();
        }

        /// <summary>
        /// Adds one grid with the scene's Z scale; the extent is kept.
        /// </summary>
        public void AddToScene(Grid3dMulti grid)
        {
            grid.ZScale = _zScale;
            _grids.Add(grid);
            sceneModels.Children.Add(grid.Model);
        }

        public void RemoveGrid(Grid3dMulti grid)
        {
            _grids.Remove(grid);
            sceneModels.Children.Remove(grid.Model);
        }

        /// <summary>
        /// Sets the extent to cover all grids and frames it.
        /// </summary>
        public void ResetExtent()
        {
            if (_grids.Count == 0)
            {
                Extent = new Extent3d(0, 0, 0, 0);
            }
            else
            {
                var extents = _grids.Select(g => g.Extent).ToList();
                Extent = new Extent3d(extents.Min(e => e.MinX), extents.Min(e => e.MinY),
                    extents.Max(e => e.MaxX), extents.Max(e => e.MaxY));
            }
            ResetCamera();
        }

        /// <summary>
        /// Looks at the extent's centre from the south, from high enough to see all of it.
        /// </summary>
        public void ResetCamera()
        {
            _azimuth = DEFAULT_AZIMUTH;
            _elevation = DEFAULT_ELEVATION;
            var size = Math.Max(Extent.SizeX, Extent.SizeY);
            _distance = size > 0 ? 1.2 * size / (2 * Math.Tan(camera.FieldOfView * Math.PI / 360)) : 1;
            updateCamera();
        }

        /// <summary>
        /// An image of the view, less trimRight pixels on the right; null when nothing is left.
        /// </summary>
        public BitmapSource GetViewImage(double trimRight)
        {
            var width = (int)borderView.ActualWidth;
            var height = (int)borderView.ActualHeight;
            var croppedWidth = (int)(borderView.ActualWidth - trimRight);
            if (croppedWidth <= 0 || height <= 0)
            {
                return null;
            }
            var image = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            image.Render(borderView);
            return new CroppedBitmap(image, new Int32Rect(0, 0, croppedWidth, height));
        }

        private void updateCamera()
        {
            var target = new Point3D(Extent.MinX + Extent.SizeX / 2, Extent.MinY + Extent.SizeY / 2, 0);
            var azimuth = _azimuth * Math.PI / 180;
            var elevation = _elevation * Math.PI / 180;
            var offset = new Vector3D(Math.Cos(elevation) * Math.Cos(azimuth), Math.Cos(elevation) * Math.Sin(azimuth),
                Math.Sin(elevation)) * _distance;
            camera.Position = target + offset;
            camera.LookDirection = -offset;
            camera.NearPlaneDistance = _distance / 1000;
            camera.FarPlaneDistance = _distance * 10;
        }

        private void onMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (borderView.CaptureMouse())
            {
                _lastMousePosition = e.GetPosition(borderView);
            }
        }

        private void onMouseMove(object sender, MouseEventArgs e)
        {
            if (_lastMousePosition == null)
            {
                return;
            }
            var position = e.GetPosition(borderView);
            _azimuth -= (position.X - _lastMousePosition.Value.X) / 2;
            _elevation = Math.Max(5, Math.Min(89, _elevation + (position.Y - _lastMousePosition.Value.Y) / 2));
            _lastMousePosition = position;
            updateCamera();
        }

        private void onMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _lastMousePosition = null;
            borderView.ReleaseMouseCapture();
        }

        private void onMouseWheel(object sender, MouseWheelEventArgs e)
        {
            _distance *= e.Delta > 0 ? 0.9 : 1 / 0.9;
            updateCamera();
        }
    }
}
