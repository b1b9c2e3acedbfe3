/*
 * Holds one map layer's bitmap and its real-world rectangle, and cuts out the part a view shows.
 * The rectangle comes from a world file, from the envelope of a DrawingLayer in ObjectStore, or,
 * for path and drawing layers, from the crop rectangle itself. ReturnCroppedBitmap maps a real
 * crop rectangle to a source pixel rectangle, copies that part into a new bitmap and caches it.
 * The cached copy is reused until the crop rectangles change or NewImage is set, and path and
 * drawing layers always bypass the cache.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using CommonLib;
using Mapper.HelperCode;
using Size = System.Windows.Size;

namespace Mapper.Layers
{
    public class MapLayer
    {
        #region Private Fields

        private Bitmap _bmpImage;
        private Bitmap _bmpImageCropped;
        private Rect _croppedCoordsReal;
        private Rect _croppedCoordsPixel;
        private Rect _layerCoords = Rect.Empty;
        private double _upHeading;
        private object _objectStore;
        #endregion

        #region Public Properties

        public string ImageFileName { get; set; } = string.Empty;

        #endregion

        public MapLayer()
        {
        }

        public MapLayer(Bitmap bmp)
        {
            Image = bmp;
        }

        public MapLayer(Bitmap bmp, WorldFile wf)
        {
            Image = bmp;
            ImageWorldFile = wf;
        }

        public MapLayer(string sFileName, Bitmap bmp, WorldFile wf)
        {
            ImageFileName = sFileName;
            Image = bmp;
            ImageWorldFile = wf;
        }

        /// <summary>
        /// Returns the part of the layer inside rectCropReal, sized for a view of rectCropPixel.
        /// The heading is stored first because reading Image for a DrawingLayer renders with it.
        /// </summary>
        public Bitmap ReturnCroppedBitmap(Rect rectCropReal, Rect rectCropPixel, double upHeading)
        {
            _upHeading = upHeading;

            // Path and drawing layers skip the cache check below and are cropped again on every
            // call.
            if (IsPathLayer | IsDrawingLayer)
            {
                NewImage = true;
            }

            if (_croppedCoordsReal == rectCropReal && _croppedCoordsPixel == rectCropPixel && !NewImage)
            {
                return _bmpImageCropped;
            }

            _croppedCoordsReal = rectCropReal;
            _croppedCoordsPixel = rectCropPixel;

            // For these layers the crop rectangle becomes the layer rectangle, so the source
            // rectangle below starts at 0,0 and covers the whole image.
            if (IsPathLayer | IsDrawingLayer)
            {
                LayerCoordsReal = _croppedCoordsReal;
            }

            // The crop rectangles are stored before this read so that a DrawingLayer renders for
            // the new view; the read also refreshes LayerSize.
            _bmpImage = Image;

            // Crop size in source pixels is the crop's share of the layer extent: a layer 500 m
            // wide in 1000 pixels with a 100 m crop gives 200 pixels.
            int iCropWidth = (int)Math.Round((LayerSize.Width * _croppedCoordsReal.Width) / _layerCoords.Width, 0);
            int iCropHeight = (int)Math.Round((LayerSize.Height * _croppedCoordsReal.Height) / _layerCoords.Height, 0);
            _bmpImageCropped = new System.Drawing.Bitmap(iCropWidth, iCropHeight, PixelFormat.Format32bppPArgb);
            // Giving the crop the source's resolution lets the unscaled DrawImage below copy
            // pixels one to one.
            _bmpImageCropped.SetResolution(_bmpImage.HorizontalResolution, _bmpImage.VerticalResolution);

            var gfx = Graphics.FromImage(_bmpImageCropped);
            gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            gfx.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

            // The source offset is the crop's distance from the layer's Left and Top values,
            // scaled the same way; the int cast truncates toward zero.
            var cropRectPixel = new Rectangle(
                (int)(_bmpImage.Width * (_croppedCoordsReal.Left - _layerCoords.Left) / _layerCoords.Width),
                (int)(_bmpImage.Height * (_layerCoords.Top - _croppedCoordsReal.Top) / _layerCoords.Height),
                iCropWidth,
                iCropHeight);

            gfx.DrawImage(_bmpImage, 0, 0, cropRectPixel, GraphicsUnit.Pixel);
            gfx.Dispose();

            // When the view needs fewer pixels than the crop holds, the crop is scaled down to the
            // view's pixel size; a larger view keeps the crop at source resolution.
            if (rectCropPixel.Width < cropRectPixel.Width)
            {
                _bmpImageCropped = new System.Drawing.Bitmap(_bmpImageCropped, (int)rectCropPixel.Width, (int)rectCropPixel.Height);
            }

            NewImage = false;
            return _bmpImageCropped;
        }

        #region Public Properties

        public Bitmap Image
        {
            // A DrawingLayer in ObjectStore is rendered with the last crop rectangle, heading and
            // pixel size; otherwise the set bitmap is returned.
            get
            {
                // this is for DrawingLayers
                if (!(ObjectStore is DrawingLayer drawingLayer))
                {
                    return _bmpImage;
                }
                _bmpImage = drawingLayer.ReturnBitmap(_croppedCoordsReal, _upHeading, _croppedCoordsPixel.Size);
                LayerSize = new Size(_bmpImage.Width, _bmpImage.Height);
                NewImage = true;
                return _bmpImage;
            }
            set
            {
                // Setting a bitmap records its size and marks the cache stale. ImageWorldFile
                // reads this LayerSize, so the bitmap must be assigned first, as the constructors
                // do.
                _bmpImage = value;
                LayerSize = new Size(_bmpImage.Width, _bmpImage.Height);
                NewImage = true;
            }
        }
        public Size LayerSize { get; private set; }
        public double Width => LayerSize.Width;
        public double Height => LayerSize.Height;

        /// <summary>
        /// Requires ObjectStore to hold a DrawingLayer; any other value fails the cast.
        /// </summary>
        public Rect LayerBoundingCoords => new Rect(((DrawingLayer)ObjectStore).Envelope.X, ((DrawingLayer)ObjectStore).Envelope.Y, ((DrawingLayer)ObjectStore).Envelope.Width, ((DrawingLayer)ObjectStore).Envelope.Height);

        public Rect LayerCoordsReal
        {
            get => new Rect(_layerCoords.X, _layerCoords.Y, _layerCoords.Width, _layerCoords.Height);
            set => _layerCoords = value;
        }

        public WorldFile ImageWorldFile
        {
            get
            {
                return WfImageWorldFile;
            }

            set
            {
                WfImageWorldFile = value;
                // Origin and per-pixel scale times the image size give the extent: XScale 0.5 and
                // YScale -0.5 on a 2000 by 1000 image give 1000 by 500, the negation turning the
                // usual negative YScale into a positive height.
                _layerCoords = new Rect(WfImageWorldFile.XOrigin, WfImageWorldFile.YOrigin,
                    WfImageWorldFile.XScale * LayerSize.Width,
                    -1 * WfImageWorldFile.YScale * LayerSize.Height);
            }
        }
        public bool IsBackgroundLayer { get; set; }
        public bool IsPathLayer { get; set; }
        public bool IsDrawingLayer { get; set; }
        public bool IsSpriteLayer { get; set; }
        public bool IsSelectable { get; set; }
        public bool IsSelected { get; set; }
        public bool IsHidden { get; set; }
        public bool MouseIsOver { get; set; }

        public object ObjectStore
        {
            get { return _objectStore; }
            set
            {
                _objectStore = value;
                // IsDrawingLayer must be set before ObjectStore for the envelope to be taken; an
                // empty envelope keeps the previous layer rectangle.
                if (IsDrawingLayer)
                {
                    if (!((DrawingLayer)value).Envelope.IsEmpty)
                    {
                        Rect newLayerCoords = new Rect(((DrawingLayer)value).Envelope.X, ((DrawingLayer)value).Envelope.Y, ((DrawingLayer)value).Envelope.Width, ((DrawingLayer)value).Envelope.Height);

                        _layerCoords = newLayerCoords;
                    }
                }
            }
        }

        public int MapLayerID { get; set; }


        public WorldFile WfImageWorldFile { get; set; }

        public bool NewImage { get; set; }

        #endregion
    }
}
