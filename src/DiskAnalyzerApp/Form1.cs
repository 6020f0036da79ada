using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DiskAnalyzerApp
{
    /// <summary>
    /// Main window: scans a folder off the UI thread, shows its folders as a tree with their sizes
    /// and the largest subfolders in the pie chart, and lists duplicate files grouped by content.
    /// </summary>
    public class Form1 : Form
    {
        private readonly DiskAnalyzer analyzer = new DiskAnalyzer();
        private readonly TextBox txtPath;
        private readonly Button btnScan;
        private readonly Button btnCancel;
        private readonly Button btnDuplicates;
        private readonly ProgressBar progressBar;
        private readonly Label lblStatus;
        internal readonly TreeView treeFolders;
        private readonly PieChartControl pieChart;
        private readonly TreeView treeDuplicates;
        private CancellationTokenSource cancellation;
        private DiskAnalyzer.FolderInfo root;

        public Form1()
        {
            this.Text = "Analisi Spazio Disco";
            this.Width = 1100;
            this.Height = 750;
            this.MinimumSize = new Size(800, 550);
            this.StartPosition = FormStartPosition.CenterScreen;

            // Barra superiore: cartella, pulsanti e avanzamento
            Panel topPanel = new Panel { Dock = DockStyle.Top, Height = 75 };
            txtPath = new TextBox
            {
                Location = new Point(10, 12),
                Width = 480,
                Text = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };
            Button btnBrowse = new Button { Text = "Sfoglia...", Location = new Point(500, 10), Width = 90, Height = 26 };
            btnScan = new Button { Text = "Analizza", Location = new Point(600, 10), Width = 90, Height = 26 };
            btnCancel = new Button { Text = "Annulla", Location = new Point(700, 10), Width = 90, Height = 26, Enabled = false };
            btnDuplicates = new Button { Text = "Trova duplicati", Location = new Point(800, 10), Width = 120, Height = 26, Enabled = false };
            progressBar = new ProgressBar { Location = new Point(10, 45), Width = 910, Height = 20 };
            topPanel.Controls.AddRange(new Control[] { txtPath, btnBrowse, btnScan, btnCancel, btnDuplicates, progressBar });

            lblStatus = new Label { Dock = DockStyle.Bottom, Height = 22, Text = "Scegliere una cartella e premere Analizza" };

            treeFolders = new TreeView { Dock = DockStyle.Left, Width = 420, HideSelection = false };

            // A destra il grafico, sotto di esso i duplicati. The pie needs more than 220 px of
            // width and 20 px of height, or its diameter is not positive.
            Panel rightPanel = new Panel { Dock = DockStyle.Fill };
            pieChart = new PieChartControl { Dock = DockStyle.Fill, MinimumSize = new Size(400, 200) };
            treeDuplicates = new TreeView { Dock = DockStyle.Bottom, Height = 220 };
            rightPanel.Controls.Add(pieChart);
            rightPanel.Controls.Add(treeDuplicates);

            // The filling panel is added first, so it gets the space the docked bars leave.
            this.Controls.Add(rightPanel);
            this.Controls.Add(treeFolders);
            this.Controls.Add(lblStatus);
            this.Controls.Add(topPanel);

            btnBrowse.Click += (s, e) =>
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = txtPath.Text })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        txtPath.Text = dialog.SelectedPath;
                }
            };
            btnScan.Click += async (s, e) => await ScanAsync();
            btnCancel.Click += (s, e) => cancellation?.Cancel();
            btnDuplicates.Click += async (s, e) => await FindDuplicatesAsync();
            pieChart.SegmentClicked += (s, name) => SelectFolder(name);
        }

        private async Task ScanAsync()
        {
            string path = txtPath.Text;
            if (!Directory.Exists(path))
            {
                MessageBox.Show(this, "La cartella non esiste: " + path, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            cancellation = new CancellationTokenSource();
            CancellationToken token = cancellation.Token;
            SetBusy(true, true);
            progressBar.Value = 0;
            lblStatus.Text = "Conteggio elementi in " + path + "...";
            // Created on the UI thread, so the reports arrive there.
            var progress = new Progress<DiskAnalyzer.ProgressInfo>(ShowProgress);
            try
            {
                root = await Task.Run(() => analyzer.AnalyzeFolderStructureAsync(path, progress, token));
                ShowFolders(root);
            }
            catch (OperationCanceledException)
            {
                lblStatus.Text = "Analisi annullata";
            }
            finally
            {
                cancellation.Dispose();
                cancellation = null;
                SetBusy(false, false);
            }
        }

        private void ShowProgress(DiskAnalyzer.ProgressInfo info)
        {
            progressBar.Value = info.TotalPercentage;
            lblStatus.Text = $"{info.Status} - cartella {info.CurrentPercentage}% - " +
                $"{DiskAnalyzer.FormatTimeRemaining(info.EstimatedTimeRemaining)} - " +
                $"{info.ScanSpeed:F0} elementi/s - {DiskAnalyzer.FormatSize(info.ProcessedSize)} ({info.ProcessedItems} elementi)";
        }

        /// <summary>
        /// Fills the tree with the scanned folders, the root expanded, and the pie with its largest
        /// subfolders.
        /// </summary>
        internal void ShowFolders(DiskAnalyzer.FolderInfo folder)
        {
            treeFolders.BeginUpdate();
            treeFolders.Nodes.Clear();
            treeFolders.Nodes.Add(BuildNode(folder));
            treeFolders.Nodes[0].Expand();
            treeFolders.EndUpdate();
            treeDuplicates.Nodes.Clear();
            pieChart.SetData(PieEntries(folder));
        }

        private async Task FindDuplicatesAsync()
        {
            SetBusy(true, false);
            var progress = new Progress<string>(text => lblStatus.Text = text);
            var scanned = root;
            var groups = await Task.Run(() => analyzer.FindDuplicates(scanned, progress));

            treeDuplicates.BeginUpdate();
            treeDuplicates.Nodes.Clear();
            foreach (var group in groups)
            {
                // One node per content (MD5), its copies below it.
                var groupNode = treeDuplicates.Nodes.Add(
                    $"{group.Count()} copie da {DiskAnalyzer.FormatSize(group.First().Size)} - MD5 {group.Key}");
                foreach (var file in group)
                    groupNode.Nodes.Add($"{file.Path} ({file.LastModified:g})");
                groupNode.Expand();
            }
            treeDuplicates.EndUpdate();
            lblStatus.Text = $"Trovati {groups.Count} gruppi di file duplicati";
            SetBusy(false, false);
        }

        private void SetBusy(bool busy, bool cancellable)
        {
            btnScan.Enabled = !busy;
            btnCancel.Enabled = cancellable;
            btnDuplicates.Enabled = !busy && root != null;
        }

        /// <summary>
        /// Selects the subfolder of the root named by a pie segment and scrolls the tree to it.
        /// </summary>
        internal void SelectFolder(string name)
        {
            if (treeFolders.Nodes.Count == 0)
                return;
            TreeNode node = treeFolders.Nodes[0].Nodes[name];
            if (node == null)
                return;
            treeFolders.SelectedNode = node;
            treeFolders.ScrollIntoView();
        }

        /// <summary>
        /// A folder's size with everything below it; the scan's TotalSize counts only the
        /// folder's own files.
        /// </summary>
        internal static long FolderSize(DiskAnalyzer.FolderInfo folder)
        {
            return folder.TotalSize + folder.Subfolders.Sum(FolderSize);
        }

        /// <summary>
        /// Node text is "name (size)"; the node's Name is the folder name, so a pie segment finds it.
        /// A root such as "/" or "C:\" has no name and shows its whole path.
        /// </summary>
        internal static TreeNode BuildNode(DiskAnalyzer.FolderInfo folder)
        {
            string name = Path.GetFileName(folder.Path);
            if (name.Length == 0)
                name = folder.Path;
            var node = new TreeNode($"{name} ({DiskAnalyzer.FormatSize(FolderSize(folder))})") { Name = name };
            foreach (var subfolder in folder.Subfolders)
                node.Nodes.Add(BuildNode(subfolder));
            return node;
        }

        /// <summary>
        /// The ten largest subfolders of the root, largest first, in MB as PieChartControl expects;
        /// its palette has ten colours.
        /// </summary>
        internal static List<(string name, double size)> PieEntries(DiskAnalyzer.FolderInfo folder)
        {
            return folder.Subfolders
                .Select(f => (name: Path.GetFileName(f.Path), size: FolderSize(f) / (1024.0 * 1024.0)))
                .OrderByDescending(e => e.size)
                .Take(10)
                .ToList();
        }
    }
}
