using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ControlLayerManagement
{
    /// <summary>
    /// A slider that passes on the start and end of a thumb drag, so a drag can be sent as one
    /// undoable change.
    /// </summary>
    public class ThumbSlider : Slider
    {
        public event DragStartedEventHandler ThumbDragStarted;
        public event DragCompletedEventHandler ThumbDragCompleted;

        protected override void OnThumbDragStarted(DragStartedEventArgs e)
        {
            base.OnThumbDragStarted(e);
            ThumbDragStarted?.Invoke(this, e);
        }

        protected override void OnThumbDragCompleted(DragCompletedEventArgs e)
        {
            base.OnThumbDragCompleted(e);
            ThumbDragCompleted?.Invoke(this, e);
        }
    }
}
