using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace ThreeD
{
    /// <summary>
    /// One elevation grid as a textured 3D surface. The texture is the grid's bitmap with drawing
    /// textures and secondary textures painted over it.
    /// </summary>
    public class Grid3dMulti
    {
        private readonly Point _origin;
        private readonly Size _size;
        private readonly GridMesh _mesh;
        private BitmapSource _texture;
        private double _zScale = 1;
        private readonly List<Drawing> _drawingTextures = new List<Drawing>();
        private readonly Dictionary<int, Tuple<ImageDrawing, int>> _secondaryTextures = new Dictionary<int, Tuple<ImageDrawing, int>>();

        /// <param name="grid">Cell values, [column, row] with row 0 at the top.</param>
        /// <param name="origin">Lower-left corner relative to SceneOrigin.</param>
        /// <param name="size">Width and height of the grid.</param>
        /// <param name="nullValue">Value of cells without data; they leave holes.</param>
        /// <param name="minimum">Value placed at Z = 0.</param>
        /// <param name="texture">Image stretched over the whole grid; null shows it grey.</param>
        public Grid3dMulti(double[,] grid, Point origin, Size size, double nullValue, double minimum, BitmapSource texture)
        {
            _origin = origin;
            _size = size;
            _texture = texture;
            _mesh = GridMesh.FromGrid(grid, origin, size, nullValue, minimum);

            var mesh = new MeshGeometry3D();
            var positions = new Point3DCollection(_mesh.Positions.Length / 3);
            for (int i = 0; i < _mesh.Positions.Length; i += 3)
            {
                positions.Add(new Point3D(_mesh.Positions[i], _mesh.Positions[i + 1], _mesh.Positions[i + 2]));
            }
            var textureCoordinates = new PointCollection(_mesh.TextureCoordinates.Length / 2);
            for (int i = 0; i < _mesh.TextureCoordinates.Length; i += 2)
            {
                textureCoordinates.Add(new Point(_mesh.TextureCoordinates[i], _mesh.TextureCoordinates[i + 1]));
            }
            mesh.Positions = positions;
            mesh.TextureCoordinates = textureCoordinates;
            mesh.TriangleIndices = new Int32Collection(_mesh.TriangleIndices);
            mesh.Freeze();

            Model = new GeometryModel3D { Geometry = mesh };
            updateMaterial();
        }

        /// <summary>World position of the scene's (0, 0).</summary>
        public Point SceneOrigin { get; set; }

        /// <summary>The object the grid was made from, kept for the caller.</summary>
        public object GridDataSource { get; set; }

        internal GeometryModel3D Model { get; }

        /// <summary>Extent in scene units.</summary>
        internal Extent3d Extent => new Extent3d(_origin.X, _origin.Y, _origin.X + _size.Width, _origin.Y + _size.Height);

        /// <summary>Vertical exaggeration.</summary>
        public double ZScale
        {
            get { return _zScale; }
            set
            {
                _zScale = value;
                Model.Transform = new ScaleTransform3D(1, 1, value);
            }
        }

        public BitmapSource Texture
        {
            get { return _texture; }
            set
            {
                _texture = value;
                updateMaterial();
            }
        }

        /// <summary>
        /// A vertical exaggeration that makes the relief a tenth of the longer side, never below 1.
        /// </summary>
        public double SuggestZScale()
        {
            var relief = _mesh.MaxValue - _mesh.MinValue;
            if (!(relief > 0))
            {
                return 1;
            }
            return Math.Max(1, 0.1 * Math.Max(_size.Width, _size.Height) / relief);
        }

        public void ClearDrawingTextures()
        {
            _drawingTextures.Clear();
            updateMaterial();
        }

        /// <summary>
        /// Paints a drawing in world coordinates (Y north) over the texture, clipped to extent.
        /// </summary>
        public void AddDrawingTexture(Drawing drawing, Rect extent, double opacity)
        {
            var worldMinX = SceneOrigin.X + _origin.X;
            var worldMaxY = SceneOrigin.Y + _origin.Y + _size.Height;
            var group = new DrawingGroup
            {
                Opacity = opacity,
                ClipGeometry = new RectangleGeometry(extent),
                Transform = new MatrixTransform(1 / _size.Width, 0, 0, -1 / _size.Height,
                    -worldMinX / _size.Width, worldMaxY / _size.Height)
            };
            group.Children.Add(drawing);
            _drawingTextures.Add(group);
            updateMaterial();
        }

        /// <summary>
        /// Sets or, with a null texture, removes the secondary texture in a slot. It covers the
        /// part of the grid from (offsetX, offsetY) of size (scaleX, scaleY), in fractions of the
        /// grid from its top-left corner. Secondary textures are painted over the drawing textures
        /// by increasing order; order -1 paints on top of all others.
        /// </summary>
        public void SetSecondaryTexture(int index, BitmapSource texture, double scaleX, double scaleY, double offsetX,
            double offsetY, int order)
        {
            if (texture == null)
            {
                _secondaryTextures.Remove(index);
            }
            else
            {
                _secondaryTextures[index] = Tuple.Create(new ImageDrawing(texture, new Rect(offsetX, offsetY, scaleX, scaleY)),
                    order < 0 ? int.MaxValue : order);
            }
            updateMaterial();
        }

        /// <summary>
        /// Puts the texture layers together on a unit square that the texture coordinates address.
        /// </summary>
        private void updateMaterial()
        {
            var unitSquare = new Rect(0, 0, 1, 1);
            var layers = new DrawingGroup { ClipGeometry = new RectangleGeometry(unitSquare) };
            if (_texture != null)
            {
                layers.Children.Add(new ImageDrawing(_texture, unitSquare));
            }
            else
            {
                layers.Children.Add(new GeometryDrawing(Brushes.LightGray, null, new RectangleGeometry(unitSquare)));
            }
            foreach (var drawing in _drawingTextures)
            {
                layers.Children.Add(drawing);
            }
            foreach (var secondary in _secondaryTextures.Values.OrderBy(t => t.Item2))
            {
                layers.Children.Add(secondary.Item1);
            }

            var brush = new DrawingBrush(layers)
            {
                Stretch = Stretch.Fill,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = unitSquare,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = unitSquare
            };
            var material = new DiffuseMaterial(brush);
            Model.Material = material;
            Model.BackMaterial = material;
        }
    }
}
