using System.Windows.Forms;

namespace KTCommon.Windows
{
    internal static class Paging
    {
        /// <summary>
        /// The page that a key asks for: right or Page Down the next, left or Page Up the
        /// previous but never below 1, any other key the same page.
        /// </summary>
        internal static int NewPage(Keys key, int pageNumber)
        {
            switch (key)
            {
                case Keys.Right:
                case Keys.PageDown:
                    return pageNumber + 1;
                case Keys.Left:
                case Keys.PageUp:
                    return pageNumber > 1 ? pageNumber - 1 : 1;
                default:
                    return pageNumber;
            }
        }
    }
}
