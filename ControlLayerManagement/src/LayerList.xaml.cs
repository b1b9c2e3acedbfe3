/*
 * Declares two event delegate types, one for layer events and one for file-drop events, each
 * taking a sender and its own argument type.
 */
using System.Windows;
using System.Windows.Controls;
using CommonLib.HelperCode;
using GongSolutions.Wpf.DragDrop;

using Microsoft.Win32;
using ControlLayerManagement.HelperCode;
using ControlLayerManagement.Models;
using MapLib;
using VectorStructures;
using Point = System.Windows.Point;

namespace ControlLayerManagement
{
    public delegate void LayerEventHandler(object sender, LayerEventArgs e);

    public delegate void FileDropEventHandler(object sender, FileDropEventArgs e);
}
