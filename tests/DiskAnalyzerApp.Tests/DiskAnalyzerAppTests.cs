/*
 * Tests of the folder scanner and its form. Each test gets a fresh temporary directory and fills
 * it through Write with files of known size and content. It then checks what the scan, the
 * duplicate finder, and the form's tree and pie build from them. Reports collects progress and can
 * act on each report, which the cancel test uses to stop the scan after the first one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DiskAnalyzerApp.Tests
{
    public class DiskAnalyzerAppTests : IDisposable
    {
        /// <summary>
        /// A unique folder under the temp path for each test instance; Dispose deletes it with
        /// everything inside.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "daa-" + Guid.NewGuid().ToString("N"));

        public DiskAnalyzerAppTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Creates any missing parent folders, then writes size bytes, all equal to fill.
        /// </summary>
        private void Write(string relative, int size, byte fill = 1)
        {
            string path = Path.Combine(dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Enumerable.Repeat(fill, size).ToArray());
        }

        /// <summary>Collects reports synchronously, optionally acting on each.</summary>
        private class Reports : IProgress<DiskAnalyzer.ProgressInfo>
        {
            public readonly List<DiskAnalyzer.ProgressInfo> Items = new List<DiskAnalyzer.ProgressInfo>();
            public Action OnReport;
            /// <summary>
            /// Items is locked because Report can be called from another thread. OnReport runs
            /// inside the same call, before the scan goes on.
            /// </summary>
            public void Report(DiskAnalyzer.ProgressInfo value) { lock (Items) Items.Add(value); OnReport?.Invoke(); }
        }

        [Fact]
        public async Task Scan_TreeShowsSizesWithSubfolders_AndProgressCountsEveryFile()
        {
            // Sizes: 100 + 5 × 400 + 1024 + 10 = 3134 bytes in 8 files; big holds 2000 + 1024 =
            // 3024.
            Write("a.bin", 100);
            for (int i = 0; i < 5; i++)
                Write($"big/b{i}.bin", 400);
            Write("big/inner/c.bin", 1024);
            Write("small/d.bin", 10);
            var reports = new Reports();

            var root = await new DiskAnalyzer().AnalyzeFolderStructureAsync(dir, reports);

            var node = Form1.BuildNode(root);
            Assert.Equal($"{Path.GetFileName(dir)} ({DiskAnalyzer.FormatSize(3134)})", node.Text);
            Assert.Equal($"big ({DiskAnalyzer.FormatSize(3024)})", node.Nodes["big"].Text);
            Assert.Equal($"inner ({DiskAnalyzer.FormatSize(1024)})", node.Nodes["big"].Nodes["inner"].Text);
            Assert.Equal($"small ({DiskAnalyzer.FormatSize(10)})", node.Nodes["small"].Text);
            // 8 files: the last, partial batch of "big" counts 1, and its folder reaches 100%.
            Assert.Contains(reports.Items, r => r.Status.StartsWith("Analisi di big (") && r.Status.EndsWith("/8 elementi)") && r.CurrentPercentage == 100);
            var last = reports.Items.Last();
            Assert.Equal(("Analisi completata", 8, 100, 3134L), (last.Status, last.ProcessedItems, last.TotalPercentage, last.ProcessedSize));
            Assert.False(double.IsNaN(last.ScanSpeed) || double.IsInfinity(last.ScanSpeed));
        }

        [Fact]
        public async Task Scan_CancelStopsBeforeTheNextFolder()
        {
            Write("r.bin", 10);
            Write("x/a.bin", 10);
            Write("y/b.bin", 10);
            var cancellation = new CancellationTokenSource();
            // Cancelling inside the first report sets the token before the scan reaches its next
            // folder.
            var reports = new Reports { OnReport = cancellation.Cancel };

            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => new DiskAnalyzer().AnalyzeFolderStructureAsync(dir, reports, cancellation.Token));
            Assert.Single(reports.Items);
        }

        [Fact]
        public async Task FindDuplicates_GroupsOnlyEqualContent()
        {
            // Only one and two share both size and content. three has the same size with other
            // bytes, four has another size, and the two empty files form no group.
            Write("one.bin", 500, 7);
            Write("sub/two.bin", 500, 7);
            Write("three.bin", 500, 8);
            Write("four.bin", 300, 7);
            Write("empty1.bin", 0);
            Write("sub/empty2.bin", 0);
            var analyzer = new DiskAnalyzer();

            var groups = analyzer.FindDuplicates(await analyzer.AnalyzeFolderStructureAsync(dir));

            var group = Assert.Single(groups);
            Assert.Equal(new[] { "one.bin", "two.bin" }, group.Select(f => Path.GetFileName(f.Path)).OrderBy(n => n));
        }

        private DiskAnalyzer.FolderInfo SixtySubfolders()
        {
            var root = new DiskAnalyzer.FolderInfo { Path = dir };
            for (int i = 0; i < 60; i++)
                root.Subfolders.Add(new DiskAnalyzer.FolderInfo { Path = Path.Combine(dir, "d" + i), TotalSize = i * 1048576L });
            return root;
        }

        [Fact]
        public void PieGetsTheTenLargestSubfoldersInMB()
        {
            var entries = Form1.PieEntries(SixtySubfolders());

            // Expects the ten largest, d59 down to d50, each with its size in MB, e.g. 59 MiB
            // gives 59.0.
            Assert.Equal(Enumerable.Range(50, 10).Reverse().Select(i => ("d" + i, (double)i)), entries);
        }

        [Fact]
        public void PieSegmentSelectsItsFolderNodeAndBringsItIntoView()
        {
            using (var form = new Form1())
            {
                form.Show();
                form.ShowFolders(SixtySubfolders());

                form.SelectFolder("d59");
                Assert.Equal("d59", form.treeFolders.SelectedNode.Name);

                // Scrolled back to the top, a second click on the same segment brings it back.
                form.treeFolders.TopNode = form.treeFolders.Nodes[0];
                // With the top node set back to d0, the sixty nodes push d59 out of view.
                Assert.False(form.treeFolders.SelectedNode.IsVisible);
                form.SelectFolder("d59");
                Assert.True(form.treeFolders.SelectedNode.IsVisible);
            }
        }
    }
}
