using System.Windows.Forms;

namespace DiskAnalyzerApp
{
    public static class TreeViewExtensions
    {
        public static void ScrollIntoView(this TreeView treeView)
        {
            // Without a selected node there is nothing to bring into view.
            if (treeView.SelectedNode == null)
                return;

            // Expands the node's parents and scrolls only as far as needed to show it.
            treeView.SelectedNode.EnsureVisible();
        }
    }
}
