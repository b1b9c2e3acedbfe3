/*
 * Properties that every layer model must expose with change notification: opacity, selected and
 * active flags, a name and a display name, a string-keyed attachment dictionary, and a thumbnail
 * image with its size.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ControlLayerManagement.Models
{
    /// <summary>
    /// Base attributes for any conforming layer variables
    /// </summary>
    public interface ILayerVariables : INotifyPropertyChanged
    {
        double Opacity { get; set; }
        bool IsSelected { get; set; }
        bool IsActive { get; set; }
        string Name { get; set; }
        string DisplayName { get; set; }
        Dictionary<string, object> Attachments { get; set; }
        BitmapSource Thumbview { get; set; }
        Size ThumbviewDimensions { get; set; }
    }
}
