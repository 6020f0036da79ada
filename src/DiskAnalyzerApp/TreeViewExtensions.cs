using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace DiskAnalyzerApp
{
    public static class TreeViewExtensions
    {
        public static void ScrollIntoView(this TreeView treeView)
        {
            // Without a selected node there is nothing to bring into view.
            if (treeView.SelectedNode == null)
                return;

            Rectangle nodeBounds = treeView.SelectedNode.Bounds;
            if (nodeBounds.Top < treeView.Top || nodeBounds.Bottom > treeView.Bottom)
            {
                // This aims to centre the node. For example, with top 500, client height 200 and
                // node height 20, the result is 500 - 90 = 410.
                int newScrollPos = nodeBounds.Top - (treeView.ClientSize.Height - nodeBounds.Height) / 2;
                // Negative positions are clamped to the top.
                if (newScrollPos < 0)
                    newScrollPos = 0;

                ScrollToPosition(treeView, new Point(0, newScrollPos));
            }
        }

        private static void ScrollToPosition(TreeView treeView, Point point)
        {
            // The computed Y is passed as the message's wParam, and lParam is 0.
            NativeMethods.SendMessage(treeView.Handle, NativeMethods.WM_VSCROLL, point.Y, 0);
        }
    }

    internal static class NativeMethods
    {
        public const int WM_VSCROLL = 0x115;

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern nint SendMessage(nint hWnd, int msg, int wParam, int lParam);
    }
}
