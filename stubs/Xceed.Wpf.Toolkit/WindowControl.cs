// Stand-in for the Xceed Extended WPF Toolkit WindowControl / ChildWindow written for this project: a plain in-place panel, no window chrome.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit.Primitives
{
    public class WindowControl : ContentControl
    {
        public static readonly DependencyProperty WindowStyleProperty =
            DependencyProperty.Register(nameof(WindowStyle), typeof(WindowStyle), typeof(WindowControl), new PropertyMetadata(WindowStyle.SingleBorderWindow));

        public WindowStyle WindowStyle
        {
            get => (WindowStyle)GetValue(WindowStyleProperty);
            set => SetValue(WindowStyleProperty, value);
        }
    }
}

namespace Xceed.Wpf.Toolkit
{
    public enum WindowStartupLocation
    {
        Center,
        Manual
    }

    public class ChildWindow : Primitives.WindowControl
    {
        public static readonly DependencyProperty WindowStartupLocationProperty =
            DependencyProperty.Register(nameof(WindowStartupLocation), typeof(WindowStartupLocation), typeof(ChildWindow), new PropertyMetadata(WindowStartupLocation.Manual));

        public WindowStartupLocation WindowStartupLocation
        {
            get => (WindowStartupLocation)GetValue(WindowStartupLocationProperty);
            set => SetValue(WindowStartupLocationProperty, value);
        }

        public event EventHandler Closed;

        public ChildWindow()
        {
            Visibility = Visibility.Collapsed;
        }

        public void Show()
        {
            // Center is done by aligning the panel in its parent's layout slot, and switching back
            // to Manual later leaves that alignment in place.
            if (WindowStartupLocation == WindowStartupLocation.Center)
            {
                HorizontalAlignment = HorizontalAlignment.Center;
                VerticalAlignment = VerticalAlignment.Center;
            }
            Visibility = Visibility.Visible;
        }

        public void Close()
        {
            Visibility = Visibility.Collapsed;
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}
