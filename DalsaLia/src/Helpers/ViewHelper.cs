/*
 * Extension methods for Xamarin.Forms views. One computes a view's absolute position by adding up
 * offsets along its parent chain. The other converts a Forms rectangle into a System.Drawing
 * rectangle.
 */
using System.Drawing;
using XF = Xamarin.Forms;

namespace DalsaLia.Helpers
{
    public static class ViewHelper
    {
        public static XF.Rectangle GetAbsoluteBounds(this XF.View element)
        {
            XF.Element looper = element;

            double absoluteX = element.X + element.Margin.Left;
            double absoluteY = element.Y + element.Margin.Top;

            while (looper.Parent != null)
            {
                looper = looper.Parent;

                // Only View ancestors add their X, Y and top-left margins; other elements such as
                // pages are passed over.
                if (looper is XF.View view)
                {
                    absoluteX += view.X + view.Margin.Left;
                    absoluteY += view.Y + view.Margin.Top;
                }
            }

            return new XF.Rectangle(absoluteX, absoluteY, element.Width, element.Height);
        }

        public static Rectangle ToSystemRectangle(this XF.Rectangle rect)
        {
            // Casts truncate toward zero: 10.7 becomes 10, and -0.5 becomes 0.
            return new Rectangle((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
        }
    }
}
