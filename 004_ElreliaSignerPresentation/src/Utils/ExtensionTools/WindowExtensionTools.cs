/*
 * Adds a Window extension that shows, restores and brings a window to the front, returning it so
 * calls can be chained.
 */
using System.Windows;

namespace Elrelia.Signer.Presentation.Utils.ExtensionTools
{
    public static class WindowExtensionTools
    {
        /// <summary>
        /// Force a glance of focus (by reordering Z-order)
        /// </summary>
        public static Window ForceFocus(this Window source)
        {
            if (!source.IsVisible)
            {
                source.Show();
            }
            if (source.WindowState == WindowState.Minimized)
            {
                source.WindowState = WindowState.Normal;
            }
            source.Activate();
            // Setting then clearing Topmost raises the window above the others without leaving it
            // permanently on top.
            source.Topmost = true;
            source.Topmost = false;
            source.Focus(); //Important

            return source;
        }
    }
}
