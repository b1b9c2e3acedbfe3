/*
 * Contract for layers that render as a WPF Drawing with an opacity.
 */
using System.Windows.Media;

namespace ControlLayerManagement.Models
{
    public interface IDrawing
    {
        Drawing GetDrawing();

        double Opacity { get; }
    }
}
