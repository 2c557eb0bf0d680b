/*
 * Scrolls a DataGrid to its last row by finding the ScrollViewer inside its template: the grid's
 * first visual child must be a Decorator whose Child is that ScrollViewer. An empty grid, any
 * missing piece or any exception ends the call silently without scrolling.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace VisionApiDotNet.Common
{
    public static class DataGridExtension
    {
        public static void ScrollToBottom(this DataGrid dataGrid)
        {
            try
            {
                if (dataGrid.Items.Count <= 0)
                {
                    return;
                }

                var decorator = VisualTreeHelper.GetChild(dataGrid, 0) as Decorator;

                if (decorator == null)
                {
                    return;
                }

                var scrollViewer = decorator.Child as ScrollViewer;

                if (scrollViewer == null)
                {
                    return;
                }

                // Only grids using item-based scrolling (CanContentScroll true) are scrolled.
                if (scrollViewer.CanContentScroll == false)
                {
                    return;
                }

                scrollViewer.ScrollToEnd();
            }
            catch (Exception)
            {
            }
        }
    }
}
