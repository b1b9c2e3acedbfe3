/*
 * Renders a WPF element to an in-memory PNG and checks validation errors across an element's
 * logical tree. IsValid and GetFirstError both recurse through LogicalTreeHelper children, so they
 * see only logical children that are DependencyObjects.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace CommonWindows.Extensions
{
    public static class UIElementExtensions
    {
        /// <summary>
        /// The bitmap size is RenderSize truncated to whole pixels at 96 DPI. After Save, the
        /// stream's position sits at its end, so a caller must rewind it before reading.
        /// </summary>
        public static MemoryStream ToPng(this UIElement element)
        {
            var size = element.RenderSize;
            var target = new RenderTargetBitmap((int) size.Width, (int) size.Height, 96, 96, System.Windows.Media.PixelFormats.Default);
            target.Render(element);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            var stream = new MemoryStream();
            encoder.Save(stream);

            return stream;
        }

        /// <summary>
        /// An element is valid only when it has no error and every logical child is recursively
        /// valid. A leaf with no children is valid when it has no error of its own.
        /// </summary>
        public static bool IsValid(this DependencyObject obj)
        {
            return !Validation.GetHasError(obj) &&
                   LogicalTreeHelper.GetChildren(obj)
                       .OfType<DependencyObject>()
                       .All(child => child.IsValid());
        }

        /// <summary>
        /// Call this only when IsValid is false. On a valid tree, FirstOrDefault yields null and
        /// the recursion continues on that null.
        /// </summary>
        public static string GetFirstError(this DependencyObject obj)
        {
            // Searches the element itself and then descends through the first invalid child at each level,
            // then takes the first error of the element that holds it.
            return Validation.GetHasError(obj) ? Validation.GetErrors(obj).First().ErrorContent.ToString() : LogicalTreeHelper.GetChildren(obj).OfType<DependencyObject>().FirstOrDefault(e => !e.IsValid()).GetFirstError();
        }
    }
}
