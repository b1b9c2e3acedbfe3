// Stand-in for the Xceed Extended WPF Toolkit MessageBox written for this project; hands on to WPF's MessageBox (style ignored).
using System.Windows;
using Xceed.Wpf.Toolkit.Primitives;

namespace Xceed.Wpf.Toolkit
{
    public class MessageBox : WindowControl
    {
        public static MessageBoxResult Show(Window owner, string messageText)
            => Show(owner, messageText, string.Empty, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, null);

        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button)
            => Show(owner, messageText, caption, button, MessageBoxImage.None, MessageBoxResult.None, null);

        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, Style messageBoxStyle)
            => Show(owner, messageText, caption, button, MessageBoxImage.None, MessageBoxResult.None, messageBoxStyle);

        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, Style messageBoxStyle)
            => Show(owner, messageText, caption, button, icon, MessageBoxResult.None, messageBoxStyle);

        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, Style messageBoxStyle)
            => Show(null, messageText, caption, button, icon, defaultResult, messageBoxStyle);

        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, Style messageBoxStyle)
        {
            return owner == null
                ? System.Windows.MessageBox.Show(messageText, caption ?? string.Empty, button, icon, defaultResult)
                : System.Windows.MessageBox.Show(owner, messageText, caption ?? string.Empty, button, icon, defaultResult);
        }
    }
}
