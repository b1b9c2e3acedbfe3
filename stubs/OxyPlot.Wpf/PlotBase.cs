// Stand-in for OxyPlot.Wpf (the WPF views of OxyPlot), written for this project.
namespace OxyPlot.Wpf
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using CursorType = OxyPlot.CursorType;

    /// <summary>
    /// Shows a PlotModel: OxyPlot.Core lays it out and renders it in OnRender; mouse input goes to a PlotController.
    /// </summary>
    public abstract class PlotBase : Control, IPlotView
    {
        /// <summary>
        /// The view always uses its own PlotController, and there is no Controller property to
        /// supply another, unlike OxyPlot.Wpf's PlotBase, whose ActualController falls back to a
        /// default only when Controller is null.
        /// </summary>
        private readonly IController controller = new PlotController();
        private PlotModel attachedModel;
        private bool updateDataPending = true;
        private TrackerHitResult tracker;
        private OxyRect? zoomRectangle;

        protected PlotBase()
        {
            this.Focusable = true;
            this.SizeChanged += (s, e) => this.InvalidateVisual();
        }

        public abstract PlotModel ActualModel { get; }

        Model IView.ActualModel => this.ActualModel;

        public IController ActualController => this.controller;

        public OxyRect ClientArea => new OxyRect(0, 0, this.ActualWidth, this.ActualHeight);

        public void InvalidatePlot(bool updateData = true)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Action(() => this.InvalidatePlot(updateData)));
                return;
            }

            this.updateDataPending |= updateData;
            this.InvalidateVisual();
        }

        public void SaveBitmap(string fileName)
        {
            PngExporter.Export(this.ActualModel, fileName, (int)this.ActualWidth, (int)this.ActualHeight);
        }

        /// <summary>Hands the model to this view (a model shows in one view at a time, as in OxyPlot).</summary>
        protected void AttachModel(PlotModel model)
        {
            if (this.attachedModel != null)
            {
                ((IPlotModel)this.attachedModel).AttachPlotView(null);
            }

            this.attachedModel = model;
            if (model != null)
            {
                ((IPlotModel)model).AttachPlotView(this);
            }

            this.InvalidatePlot(true);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A transparent fill still lets the whole area take the mouse.
            dc.DrawRectangle(this.Background ?? Brushes.Transparent, null, new Rect(0, 0, this.ActualWidth, this.ActualHeight));

            var model = this.ActualModel;
            if (model == null || this.ActualWidth <= 0 || this.ActualHeight <= 0)
            {
                return;
            }

            var rc = new WpfRenderContext(dc);
            lock (model.SyncRoot)
            {
                ((IPlotModel)model).Update(this.updateDataPending);
                this.updateDataPending = false;
                ((IPlotModel)model).Render(rc, this.ActualWidth, this.ActualHeight);
            }

            // The zoom rectangle is drawn with a fixed translucent yellow fill and a black border;
            // OxyPlot.Wpf draws it from its ZoomRectangleTemplate property instead.
            if (this.zoomRectangle.HasValue)
            {
                var r = this.zoomRectangle.Value;
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 255, 255, 0)), new Pen(Brushes.Black, 1), new Rect(r.Left, r.Top, r.Width, r.Height));
            }

            // The tracker is drawn as a fixed light-yellow box with 12-point black text, offset 8
            // px from the hit point; OxyPlot.Wpf instead shows a TrackerControl built from
            // DefaultTrackerTemplate and TrackerDefinitions.
            if (this.tracker != null && !string.IsNullOrEmpty(this.tracker.Text))
            {
                var p = this.tracker.Position;
                var size = rc.MeasureText(this.tracker.Text, null, 12, 400);
                dc.DrawRectangle(Brushes.LightYellow, new Pen(Brushes.Black, 1), new Rect(p.X + 8, p.Y + 8, size.Width + 8, size.Height + 8));
                rc.DrawText(new ScreenPoint(p.X + 12, p.Y + 12), this.tracker.Text, OxyColors.Black, null, 12, 400, 0, OxyPlot.HorizontalAlignment.Left, OxyPlot.VerticalAlignment.Top, null);
            }
        }

        /// <summary>
        /// Only mouse events reach the controller here and key presses are not handed on, unlike
        /// OxyPlot.Wpf's PlotBase, which passes them to HandleKeyDown.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Handled)
            {
                return;
            }

            this.Focus();
            this.CaptureMouse();
            var args = new OxyMouseDownEventArgs
            {
                ChangedButton = ToOxyButton(e.ChangedButton),
                ClickCount = e.ClickCount,
                Position = this.Position(e),
                ModifierKeys = Modifiers(),
            };
            e.Handled = this.controller.HandleMouseDown(this, args);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!e.Handled)
            {
                e.Handled = this.controller.HandleMouseMove(this, this.MouseArgs(e));
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Handled)
            {
                return;
            }

            this.ReleaseMouseCapture();
            e.Handled = this.controller.HandleMouseUp(this, this.MouseArgs(e));
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            this.controller.HandleMouseEnter(this, this.MouseArgs(e));
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            this.controller.HandleMouseLeave(this, this.MouseArgs(e));
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!e.Handled)
            {
                e.Handled = this.controller.HandleMouseWheel(this, new OxyMouseWheelEventArgs { Delta = e.Delta, Position = this.Position(e), ModifierKeys = Modifiers() });
            }
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
            this.tracker = trackerHitResult;
            this.InvalidateVisual();
        }

        public void HideTracker()
        {
            this.tracker = null;
            this.InvalidateVisual();
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
            this.zoomRectangle = rectangle;
            this.InvalidateVisual();
        }

        public void HideZoomRectangle()
        {
            this.zoomRectangle = null;
            this.InvalidateVisual();
        }

        public void SetCursorType(CursorType cursorType)
        {
            this.Cursor = cursorType == CursorType.Pan ? Cursors.Hand
                : cursorType == CursorType.ZoomRectangle ? Cursors.SizeNWSE
                : cursorType == CursorType.ZoomHorizontal ? Cursors.SizeWE
                : cursorType == CursorType.ZoomVertical ? Cursors.SizeNS
                : Cursors.Arrow;
        }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }

        private ScreenPoint Position(MouseEventArgs e)
        {
            var p = e.GetPosition(this);
            return new ScreenPoint(p.X, p.Y);
        }

        private OxyMouseEventArgs MouseArgs(MouseEventArgs e)
        {
            return new OxyMouseEventArgs { Position = this.Position(e), ModifierKeys = Modifiers() };
        }

        private static OxyMouseButton ToOxyButton(MouseButton button)
        {
            switch (button)
            {
                case MouseButton.Left: return OxyMouseButton.Left;
                case MouseButton.Middle: return OxyMouseButton.Middle;
                case MouseButton.Right: return OxyMouseButton.Right;
                case MouseButton.XButton1: return OxyMouseButton.XButton1;
                default: return OxyMouseButton.XButton2;
            }
        }

        private static OxyModifierKeys Modifiers()
        {
            var m = OxyModifierKeys.None;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) m |= OxyModifierKeys.Shift;
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) m |= OxyModifierKeys.Control;
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) m |= OxyModifierKeys.Alt;
            return m;
        }
    }
}
