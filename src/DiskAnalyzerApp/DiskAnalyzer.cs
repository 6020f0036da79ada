/*
 * Walks a folder tree to record file sizes, modification times and MD5 hashes, then finds files
 * with equal content. AnalyzeFolderStructureAsync first estimates the file count, then builds a
 * FolderInfo tree without recursion, hashing files under 100 MB in small parallel batches with
 * pooled read buffers and reporting progress. FindDuplicates flattens that tree, groups files by
 * size and then by hash, and hashes any file still lacking one. The excluded-folder set is
 * instance state that the structure scan extends on every run. AnalyzeFolderAsync is a simpler
 * recursive listing without hashes. BufferManager is a process-wide pool of byte arrays that grows
 * or shrinks with outstanding demand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using System.Collections.Concurrent;

namespace DiskAnalyzerApp
{
    public class DiskAnalyzer
    {
        /// <summary>
        /// Entries are compared with whole folder paths, ignoring case, so a folder is skipped only
        /// when its path equals an entry. Because no scanner descends into a skipped folder,
        /// everything below it is skipped too.
        /// </summary>
        private readonly HashSet<string> excludedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            @"C:\Windows",
            @"C:\Program Files",
            @"C:\Program Files (x86)",
            @"C:\System Volume Information"
        };

        /// <summary>
        /// Record for one scanned file. It shadows System.IO.FileInfo inside this class, which is
        /// why the scanners write System.IO.FileInfo in full for the filesystem type. Hash stays
        /// null until MD5 is computed as 32 lowercase hex digits.
        /// </summary>
        public class FileInfo
        {
            public string Path { get; set; }
            public long Size { get; set; }
            public string Hash { get; set; }
            public DateTime LastModified { get; set; }
        }

        /// <summary>
        /// Node of the scanned tree. TotalSize sums only the files directly in this folder, not the
        /// files in its subfolders.
        /// </summary>
        public class FolderInfo
        {
            public string Path { get; set; }
            public long TotalSize { get; set; }
            public List<FileInfo> Files { get; set; } = new List<FileInfo>();
            public List<FolderInfo> Subfolders { get; set; } = new List<FolderInfo>();
        }

        /// <summary>
        /// This is also the batch size in the structure scan, so at most this many files of one
        /// folder are read at the same time.
        /// </summary>
        private const int MaxParallelOperations = 4; // Massimo numero di operazioni parallele

        /// <summary>
        /// The pool is shared by every DiskAnalyzer instance: 5 MB read buffers, 4 created up
        /// front. That gives the pool a cap of 8 and a floor of 2 (see BufferManager).
        /// </summary>
        private static readonly BufferManager bufferManager = BufferManager.CreateBufferManager(5 * 1024 * 1024, 4); // Buffer da 5MB, 4 iniziali

        /// <summary>
        /// Returns a flat list of non-system files under folderPath, recursing depth-first through
        /// subfolders. Each entry has size and modification time but no hash. A failing file or
        /// subfolder is logged to the console and skipped. A failure while listing the folder
        /// itself ends this call with whatever was gathered so far. Hidden files are included,
        /// unlike in the structure scan.
        /// </summary>
        public async Task<List<FileInfo>> AnalyzeFolderAsync(string folderPath, IProgress<int> progress = null)
        {
            var results = new List<FileInfo>();
            try
            {
                // Checked at the start of each call, so an excluded path is caught at whatever
                // depth it is reached.
                if (excludedFolders.Contains(folderPath))
                {
                    return results;
                }

                // Prima analizziamo i file nella cartella corrente
                var files = Directory.GetFiles(folderPath, "*", SearchOption.TopDirectoryOnly);
                foreach (var file in files)
                {
                    try
                    {
                        var fileInfo = new System.IO.FileInfo(file);
                        // Bitwise test of the System flag; a file that has it together with other
                        // flags is still left out.
                        if ((fileInfo.Attributes & FileAttributes.System) != FileAttributes.System)
                        {
                            results.Add(new FileInfo
                            {
                                Path = file,
                                Size = fileInfo.Length,
                                LastModified = fileInfo.LastWriteTime
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Errore nell'accesso al file {file}: {ex.Message}");
                    }
                }

                // Poi analizziamo ricorsivamente le sottocartelle
                var directories = Directory.GetDirectories(folderPath);
                foreach (var dir in directories)
                {
                    try
                    {
                        var subResults = await AnalyzeFolderAsync(dir, progress);
                        results.AddRange(subResults);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Errore nell'accesso alla cartella {dir}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Errore generale: {ex.Message}");
            }

            return results;
        }

        /// <summary>
        /// Hashes the whole file with MD5 through a 1 MB stream buffer and returns lowercase hex
        /// without dashes. The structure scan produces the same format, so both paths give equal
        /// strings for equal content. Returns null when the file cannot be read, and FindDuplicates
        /// then drops that file.
        /// </summary>
        public string CalculateFileHash(string filePath)
        {
            try
            {
                using (var md5 = MD5.Create())
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1024 * 1024))
                {
                    var hash = md5.ComputeHash(stream);
                    // BitConverter gives text like "A1-0F"; removing the dashes and lowering the
                    // case turns 16 bytes into 32 hex characters.
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Errore nel calcolo dell'hash per {filePath}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Works in two passes. A quick file count sizes the overall percentage, then the full scan
        /// builds the FolderInfo tree, and a last report at 100% carries the totals. Cancellation
        /// comes out of the scan as OperationCanceledException; the counting pass does not look at
        /// the token.
        /// </summary>
        public async Task<FolderInfo> AnalyzeFolderStructureAsync(string folderPath, IProgress<ProgressInfo> progress = null, CancellationToken cancellationToken = default)
        {
            // Aggiungiamo le cartelle da escludere
            excludedFolders.Add(@"C:\Windows");
            // HashSet.Add ignores entries already present, so repeated paths and repeated calls
            // keep one copy of each. The added entries stay for later calls on the same instance,
            // AnalyzeFolderAsync included.
            excludedFolders.Add(@"C:\Program Files");
            excludedFolders.Add(@"C:\Program Files (x86)");
            excludedFolders.Add(@"C:\System Volume Information");
            excludedFolders.Add(@"C:\$Recycle.Bin");
            excludedFolders.Add(@"C:\ProgramData");
            excludedFolders.Add(@"C:\Users\All Users");
            excludedFolders.Add(@"C:\Users\Default");
            excludedFolders.Add(@"C:\Users\Public");

            // Prima contiamo gli elementi totali da processare (stima)
            int totalElements = await Task.Run(() =>
            {
                try
                {
                    int count = 0;
                    var stack = new Stack<string>();
                    stack.Push(folderPath);

                    // Depth-first over a stack of paths. Once the count reaches 1,000,000 the loop
                    // stops, so the total is an estimate capped near that number. Hidden and
                    // system files are counted here too, just as the scan later counts them as
                    // processed.
                    while (stack.Count > 0 && count < 1000000) // Limite per evitare conteggi infiniti
                    {
                        var path = stack.Pop();
                        try
                        {
                            // continue inside the try moves on to the next popped path; the catch
                            // clauses below do the same for any listing error, so an unreadable
                            // folder adds nothing to the count.
                            if (!HasAccess(path)) continue;

                            var files = Directory.GetFiles(path);
                            count += files.Length;

                            foreach (var dir in Directory.GetDirectories(path))
                            {
                                if (!excludedFolders.Contains(dir) && HasAccess(dir))
                                {
                                    stack.Push(dir);
                                }
                            }
                        }
                        catch (UnauthorizedAccessException) { continue; }
                        catch (Exception) { continue; }
                    }
                    // Floor of 1 keeps the divisor nonzero.
                    return Math.Max(1, count); // Minimo 1 per evitare divisioni per zero
                }
                catch (Exception)
                {
                    // Reached only on a failure outside the per-folder handling; a nominal total
                    // of 1000 still lets percentages be computed.
                    return 1000; // Valore default in caso di errore
                }
            });

            // Shared counters for the whole run. Only the scan loop below changes them, between
            // awaited batches.
            var scanProgress = new ScanProgress
            {
                TotalItems = totalElements,
                ProcessedItems = 0,
                ProcessedSize = 0,
                StartTime = DateTime.Now
            };

            var result = await AnalyzeFolderRecursiveAsync(folderPath, scanProgress, progress, cancellationToken);

            // Report finale
            var elapsedSeconds = (DateTime.Now - scanProgress.StartTime).TotalSeconds;
            // Reports 100% whatever ProcessedItems is compared with the estimated total; speed
            // falls back to 0 when no time has elapsed.
            progress?.Report(new ProgressInfo
            {
                CurrentPercentage = 100,
                TotalPercentage = 100,
                Status = "Analisi completata",
                EstimatedTimeRemaining = TimeSpan.Zero,
                ScanSpeed = elapsedSeconds > 0 ? scanProgress.ProcessedItems / elapsedSeconds : 0,
                ProcessedSize = scanProgress.ProcessedSize,
                ProcessedItems = scanProgress.ProcessedItems
            });

            return result;
        }

        /// <summary>
        /// Builds the tree without recursion. A stack holds each FolderInfo together with its path,
        /// and each child node is attached to its parent before it is pushed, so the tree is
        /// complete when the stack empties. A folder error leaves that node empty and the loop
        /// moves on; only cancellation leaves this method as an exception.
        /// </summary>
        private async Task<FolderInfo> AnalyzeFolderRecursiveAsync(
            string folderPath,
            ScanProgress scanProgress,
            IProgress<ProgressInfo> progress,
            CancellationToken cancellationToken)
        {
            var rootFolderInfo = new FolderInfo { Path = folderPath };
            var folderStack = new Stack<(FolderInfo Info, string Path)>();
            folderStack.Push((rootFolderInfo, folderPath));

            while (folderStack.Count > 0)
            {
                // This check sits outside the try below, so its OperationCanceledException is not
                // swallowed by the generic catch and reaches the caller. Cancellation is noticed
                // only between folders, not between batches.
                cancellationToken.ThrowIfCancellationRequested();

                var (currentFolder, currentPath) = folderStack.Pop();

                try
                {
                    // The root path is checked as well, so starting at an excluded or unreadable
                    // folder returns a root node with no files and no subfolders.
                    if (excludedFolders.Contains(currentPath) || !HasAccess(currentPath))
                    {
                        continue;
                    }

                    // Prima analizziamo i file nella cartella corrente
                    try
                    {
                        var files = Directory.GetFiles(currentPath);
                        // With 10 files this is 4, giving batches at i = 0, 4 and 8, the last with
                        // 2 files. With no files it is 0, and the loop below never runs because 0
                        // < 0 is false.
                        var batchSize = Math.Min(files.Length, MaxParallelOperations);
                        var fileInfos = new List<FileInfo>(files.Length);

                        // Processa i file in batch
                        for (int i = 0; i < files.Length; i += batchSize)
                        {
                            var batch = files.Skip(i).Take(batchSize);
                            // Select is lazy: the tasks of a batch start together only when
                            // Task.WhenAll enumerates them.
                            var tasks = batch.Select(async file =>
                            {
                                byte[] buffer = null;
                                try
                                {
                                    var fileInfo = new System.IO.FileInfo(file);
                                    // System and Hidden files get no entry because the lambda
                                    // returns null for them. They still count toward
                                    // ProcessedItems below.
                                    if ((fileInfo.Attributes & FileAttributes.System) == 0 &&
                                        (fileInfo.Attributes & FileAttributes.Hidden) == 0)
                                    {
                                        var result = new FileInfo
                                        {
                                            Path = file,
                                            Size = fileInfo.Length,
                                            LastModified = fileInfo.LastWriteTime
                                        };

                                        // Calcola l'hash solo per file non troppo grandi
                                        if (fileInfo.Length < 100 * 1024 * 1024) // 100MB
                                        {
                                            // Files of 100 MB or more keep a null Hash here;
                                            // FindDuplicates hashes them later if another file has
                                            // the same size. Only hashed files take a buffer, so
                                            // only they give one back in the finally.
                                            buffer = bufferManager.TakeBuffer();
                                            // The blocking read runs on a pool thread, so one
                                            // batch reads up to four files at once, each with its
                                            // own buffer.
                                            await Task.Run(() =>
                                            {
                                                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                                                using (var md5 = MD5.Create())
                                                {
                                                    int bytesRead;
                                                    while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                                                    {
                                                        // Adds each chunk to the running MD5 state. The
                                                        // output arguments get a copy of the input in the
                                                        // same buffer, which the next read overwrites.
                                                        md5.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                                                    }
                                                    // A zero-length final block finishes the
                                                    // computation; md5.Hash can only be read after this
                                                    // call.
                                                    md5.TransformFinalBlock(buffer, 0, 0);
                                                    result.Hash = BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant();
                                                }
                                            });
                                        }

                                        // Returning from inside the try still runs the finally, so
                                        // the buffer goes back to the pool on success and on
                                        // failure alike.
                                        return result;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    System.Console.WriteLine($"Errore nel file {file}: {ex.Message}");
                                }
                                finally
                                {
                                    if (buffer != null)
                                    {
                                        // This runs only after the awaited read has finished, so a
                                        // buffer is never returned while a read is still filling
                                        // it.
                                        bufferManager.ReturnBuffer(buffer);
                                    }
                                }
                                return null;
                            });

                            var results = await Task.WhenAll(tasks);
                            // Nulls mark skipped or failed files and are dropped from the folder's
                            // list. The progress count below still adds the whole batch length,
                            // which keeps it in step with the counting pass, where every file was
                            // counted.
                            fileInfos.AddRange(results.Where(f => f != null));

                            // Aggiorna il progresso
                            scanProgress.ProcessedItems += results.Length;
                            // Percentage counts the files up to the end of this batch: with 8 files
                            // and batches of 4 it reports 50 then 100.
                            ReportProgress(scanProgress, progress, (i + results.Length) * 100 / files.Length, $"Analisi di {Path.GetFileName(currentPath)}");
                        }

                        // Set only after all batches succeed; an exception partway through leaves
                        // Files as the empty list the node started with.
                        currentFolder.Files = fileInfos;
                        // Only this folder's own files are summed; subfolder sizes are not added
                        // in.
                        currentFolder.TotalSize = fileInfos.Sum(f => f.Size);
                        scanProgress.ProcessedSize += currentFolder.TotalSize;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // These continue statements also skip the subfolder listing, so an error
                        // while listing files cuts off the whole branch below this folder.
                        continue;
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine($"Errore nell'accesso ai file in {currentPath}: {ex.Message}");
                        continue;
                    }

                    // Poi analizziamo le sottocartelle
                    try
                    {
                        // Children are pushed in listing order, so the last-listed child is popped
                        // and scanned first.
                        var directories = Directory.GetDirectories(currentPath);
                        foreach (var dir in directories)
                        {
                            if (!excludedFolders.Contains(dir) && HasAccess(dir))
                            {
                                var subFolderInfo = new FolderInfo { Path = dir };
                                // The child is attached before it is scanned, so a child whose own
                                // scan fails later stays in the tree as an empty node.
                                currentFolder.Subfolders.Add(subFolderInfo);
                                folderStack.Push((subFolderInfo, dir));
                            }
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        continue;
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine($"Errore nell'accesso alle sottocartelle in {currentPath}: {ex.Message}");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"Errore generale in {currentPath}: {ex.Message}");
                }
            }

            return rootFolderInfo;
        }

        /// <summary>
        /// Works out speed, time left and overall percentage from the shared counters. Example: 200
        /// items in 10 s gives 20 items/s; with a total of 1000, 800 remain, so 40 s. The overall
        /// figure is 200 * 100 / 1000 = 20, in integer arithmetic and capped at 100 because the
        /// total is only an estimate. currentPercentage is the caller's per-folder figure and is
        /// also capped at 100.
        /// </summary>
        private void ReportProgress(ScanProgress scanProgress, IProgress<ProgressInfo> progress, int currentPercentage, string operation)
        {
            var elapsed = DateTime.Now - scanProgress.StartTime;
            var speed = elapsed.TotalSeconds > 0 ? scanProgress.ProcessedItems / elapsed.TotalSeconds : 0;
            var remaining = scanProgress.TotalItems - scanProgress.ProcessedItems;
            var timeRemaining = speed > 0 ? TimeSpan.FromSeconds(remaining / speed) : TimeSpan.Zero;
            var totalPercentage = scanProgress.TotalItems > 0
                ? Math.Min(100, (scanProgress.ProcessedItems * 100) / scanProgress.TotalItems)
                : 0; // Se TotalItems è 0, iniziamo da 0

            progress?.Report(new ProgressInfo
            {
                CurrentPercentage = Math.Min(100, currentPercentage),
                TotalPercentage = totalPercentage,
                Status = $"{operation} ({scanProgress.ProcessedItems}/{scanProgress.TotalItems} elementi)",
                EstimatedTimeRemaining = timeRemaining,
                ScanSpeed = speed,
                ProcessedSize = scanProgress.ProcessedSize,
                ProcessedItems = scanProgress.ProcessedItems
            });
        }

        /// <summary>
        /// Shows only the two largest units. 3725 s becomes "1h 2m" (seconds dropped), 90 s becomes
        /// "1m 30s" and 45 s becomes "45s". Hours come from TotalHours, so a span of more than a
        /// day shows as, for example, "26h". Fractions of a second are cut off.
        /// </summary>
        internal static string FormatTimeRemaining(TimeSpan time)
        {
            if (time.TotalHours >= 1)
            {
                return $"Tempo rimanente: {(int)time.TotalHours}h {time.Minutes}m";
            }
            if (time.TotalMinutes >= 1)
            {
                return $"Tempo rimanente: {time.Minutes}m {time.Seconds}s";
            }
            return $"Tempo rimanente: {time.Seconds}s";
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit is TB. For example, 1536 gives
        /// "1.50 KB" and 5,242,880 gives "5.00 MB"; values of 1024 TB and above stay in TB. F2 uses
        /// the current culture's decimal separator.
        /// </summary>
        internal static string FormatSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double size = bytes;

            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size = size / 1024;
            }

            return $"{size:F2} {sizes[order]}";
        }

        /// <summary>
        /// Groups files by size first, since only files of the same size can match. Only files
        /// sharing a size are hashed, then they are grouped by MD5. Each returned group is keyed by
        /// the hash and holds two or more files. Empty files are never reported. A failing size
        /// group is logged and skipped on its own; a failure outside that handling returns an empty
        /// list.
        /// </summary>
        public List<IGrouping<string, FileInfo>> FindDuplicates(FolderInfo folderInfo, IProgress<string> progress = null)
        {
            try
            {
                if (progress != null) progress.Report("Fase 1: Analisi iniziale dei file...");
                Console.WriteLine("Inizio ricerca duplicati...");
                var stopwatch = Stopwatch.StartNew();

                // Prima fase: raggruppiamo per dimensione
                var sizeGroups = new Dictionary<long, List<FileInfo>>();
                var allFiles = GetAllFiles(folderInfo);
                Console.WriteLine($"Trovati {allFiles.Count} file totali in {stopwatch.ElapsedMilliseconds}ms");

                // Zero-length files would all match one another, so they are excluded here rather
                // than reported as duplicates.
                foreach (var file in allFiles.Where(f => f.Size > 0)) // Escludiamo file vuoti
                {
                    if (!sizeGroups.ContainsKey(file.Size))
                        sizeGroups[file.Size] = new List<FileInfo>();
                    sizeGroups[file.Size].Add(file);
                }

                if (progress != null) progress.Report("Fase 2: Identificazione potenziali duplicati...");

                // Seconda fase: solo per gruppi con più di un file
                var potentialDuplicates = sizeGroups.Where(g => g.Value.Count > 1).ToList();
                Console.WriteLine($"Trovati {potentialDuplicates.Count} gruppi di potenziali duplicati");

                var result = new List<IGrouping<string, FileInfo>>();
                var groupCounter = 0;
                var totalGroups = potentialDuplicates.Count;

                // Only sizes shared by two or more files get here, so a file with a unique size is
                // never hashed.
                foreach (var sizeGroup in potentialDuplicates)
                {
                    try
                    {
                        groupCounter++;
                        if (progress != null) 
                            progress.Report($"Analisi gruppo {groupCounter}/{totalGroups} - {sizeGroup.Value.Count} file da {sizeGroup.Key / 1024.0 / 1024.0:F2} MB");

                        // Forziamo la pulizia della memoria ogni 10 gruppi
                        if (groupCounter % 10 == 0)
                        {
                            // A full garbage collection runs after every tenth size group started:
                            // groups 10, 20, 30 and so on.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                        }

                        // Up to four files of the group are hashed at once. Each element is a
                        // distinct FileInfo, so each Hash is written by one worker. Files still
                        // without a hash drop out, and hashes held by only one file are removed.
                        var groupDuplicates = sizeGroup.Value
                            .AsParallel()
                            .WithDegreeOfParallelism(4) // Limitiamo il parallelismo per file grandi
                            .Where(f => 
                            {
                                try {
                                    // Files hashed during the scan keep their hash. Files without
                                    // one, such as those of 100 MB or more, are hashed here and
                                    // the value is stored back on the FileInfo.
                                    if (string.IsNullOrEmpty(f.Hash))
                                        f.Hash = CalculateFileHash(f.Path);
                                    return !string.IsNullOrEmpty(f.Hash);
                                } catch (Exception ex) {
                                    Console.WriteLine($"Errore nel calcolo hash per {f.Path}: {ex.Message}");
                                    return false;
                                }
                            })
                            .GroupBy(f => f.Hash)
                            .Where(g => g.Count() > 1)
                            .ToList();

                        result.AddRange(groupDuplicates);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Errore nel processare gruppo di dimensione {sizeGroup.Key}: {ex.Message}");
                    }
                }

                if (progress != null) progress.Report("Completamento analisi duplicati...");
                Console.WriteLine($"Ricerca duplicati completata in {stopwatch.ElapsedMilliseconds}ms");
                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Errore generale nella ricerca duplicati: {ex}");
                return new List<IGrouping<string, FileInfo>>();
            }
        }

        /// <summary>
        /// Flattens the tree with an explicit stack, so depth is not limited by the call stack.
        /// Files come out in that depth-first order, not in folder order. Null Files or Subfolders
        /// lists are skipped.
        /// </summary>
        private List<FileInfo> GetAllFiles(FolderInfo folderInfo)
        {
            var files = new List<FileInfo>();
            var stack = new Stack<FolderInfo>();
            stack.Push(folderInfo);

            while (stack.Count > 0)
            {
                var currentFolder = stack.Pop();
                if (currentFolder.Files != null)
                    files.AddRange(currentFolder.Files);

                if (currentFolder.Subfolders != null)
                {
                    foreach (var subfolder in currentFolder.Subfolders)
                    {
                        stack.Push(subfolder);
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// Treats any failure to read the folder's access control as no access, including missing
        /// paths. Where the platform has no access control to read (Mono on Linux), an existing
        /// folder counts as accessible.
        /// </summary>
        private bool HasAccess(string path)
        {
            try
            {
                var dirInfo = new DirectoryInfo(path);
                // Called only for the exceptions it may throw; the returned security data is
                // discarded.
                dirInfo.GetAccessControl();
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (PlatformNotSupportedException)
            {
                return Directory.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A new instance is built for every report, so a progress handler can keep one without it
        /// changing afterwards.
        /// </summary>
        public class ProgressInfo
        {
            public int CurrentPercentage { get; set; }
            public int TotalPercentage { get; set; }
            public string Status { get; set; }
            public TimeSpan EstimatedTimeRemaining { get; set; }
            public double ScanSpeed { get; set; } // Elementi al secondo
            public long ProcessedSize { get; set; } // In bytes
            public int ProcessedItems { get; set; }
        }

        /// <summary>
        /// Counters for one scan. TotalItems is the estimate from the counting pass, so
        /// ProcessedItems can finish above or below it.
        /// </summary>
        private class ScanProgress
        {
            public int TotalItems { get; set; }
            public int ProcessedItems { get; set; }
            public long ProcessedSize { get; set; }
            public DateTime StartTime { get; set; }
        }
    }

    /// <summary>
    /// Hands out a pooled array when one is free and a new one otherwise. A returned array is kept
    /// while the pool holds fewer than maxBuffers; any other is left to the garbage collector. A
    /// take that finds the pool empty, or a return that is kept, may grow or shrink the pool based
    /// on outstanding demand, at most once every five seconds.
    /// </summary>
    public class BufferManager
    {
        private readonly ConcurrentBag<byte[]> buffers = new ConcurrentBag<byte[]>();
        private readonly object lockObj = new object();
        /// <summary>
        /// Set at construction, so the pool cannot resize during its first five seconds.
        /// </summary>
        private DateTime lastResize = DateTime.Now;
        private readonly int bufferSize;
        private readonly int initialBuffers;
        private readonly int maxBuffers;
        private readonly int minBuffers;
        /// <summary>
        /// Counts buffers handed out and not yet returned, as a demand signal for resizing.
        /// </summary>
        private volatile int currentDemand;

        private BufferManager(int bufferSize, int initialBuffers, int maxBuffers)
        {
            this.bufferSize = bufferSize;
            this.initialBuffers = initialBuffers;
            this.maxBuffers = maxBuffers;
            // With 4 initial buffers the cap is 8 and the floor is max(2, 2) = 2; with 10 the cap
            // is 20 and the floor is 5.
            this.minBuffers = Math.Max(2, initialBuffers / 2);
        }

        /// <summary>
        /// The only way to build a pool: it fills the bag with initialBuffers arrays and fixes the
        /// cap at twice that number.
        /// </summary>
        public static BufferManager CreateBufferManager(int bufferSize, int initialBuffers)
        {
            var manager = new BufferManager(bufferSize, initialBuffers, initialBuffers * 2);
            for (int i = 0; i < initialBuffers; i++)
            {
                manager.buffers.Add(new byte[bufferSize]);
            }
            return manager;
        }

        public byte[] TakeBuffer()
        {
            // Counted before the take, so demand includes callers who receive a freshly allocated
            // array.
            Interlocked.Increment(ref currentDemand);
            if (buffers.TryTake(out byte[] buffer))
                return buffer;

            ConsiderPoolResize();
            // A new array is handed out even at the cap; it joins the pool on return only if there
            // is room.
            return new byte[bufferSize];
        }

        public void ReturnBuffer(byte[] buffer)
        {
            Interlocked.Decrement(ref currentDemand);
            // With the default cap of 8, an array returned while the bag already holds 8 is
            // dropped, and no resize is considered.
            if (buffers.Count < maxBuffers)
            {
                buffers.Add(buffer);
                ConsiderPoolResize();
            }
        }

        private void ConsiderPoolResize()
        {
            // A check within five seconds of the previous one does nothing.
            if ((DateTime.Now - lastResize).TotalSeconds < 5) return; // Limita le verifiche

            lock (lockObj)
            {
                var currentBuffers = buffers.Count;
                var demand = currentDemand;

                // Se la domanda supera i buffer disponibili, espandi il pool
                if (demand > currentBuffers && currentBuffers < maxBuffers)
                {
                    // Aumenta del 25% i buffer o almeno uno
                    int increment = Math.Min(maxBuffers - currentBuffers, Math.Max(1, currentBuffers / 4));
                    // Growth example: 4 pooled, cap 8, demand 6 gives an increment of min(8 - 4,
                    // max(1, 4 / 4)) = 1, so the pool holds 5. Growth happens only when demand
                    // exceeds what is pooled.
                    for (int i = 0; i < increment; i++)
                    {
                        buffers.Add(new byte[bufferSize]);
                    }
                    Console.WriteLine($"Pool espanso a {buffers.Count} buffer");
                }
                // Se c'è molto spazio libero, riduci il pool
                else if (demand < currentBuffers / 2 && currentBuffers > minBuffers)
                {
                    // Riduci del 25% la domanda stimata del doppio
                    int targetSize = Math.Max(minBuffers, Math.Min(currentBuffers - currentBuffers / 4, demand * 2));
                    // Shrink example: 8 pooled, floor 2, demand 1. Since 1 < 8 / 2, the target is
                    // max(2, min(8 - 2, 1 * 2)) = 2, so all 8 are drained and 2 are put back.
                    var tempList = new List<byte[]>();
                    
                    // Drains the bag completely; arrays beyond targetSize are not added back and
                    // are left to the garbage collector.
                    while (buffers.TryTake(out var buffer))
                    {
                        if (tempList.Count < targetSize)
                            tempList.Add(buffer);
                    }

                    // Ripristina solo i buffer necessari
                    foreach (var buffer in tempList)
                    {
                        buffers.Add(buffer);
                    }
                    Console.WriteLine($"Pool ridotto a {buffers.Count} buffer");
                }

                // Updated after every check that gets past the throttle, even when neither branch
                // changes the pool.
                lastResize = DateTime.Now;
            }
        }

        /// <summary>
        /// The fields are read one at a time without the lock, so CurrentBuffers and CurrentDemand
        /// are separate readings.
        /// </summary>
        public BufferPoolStats GetStats()
        {
            return new BufferPoolStats
            {
                CurrentBuffers = buffers.Count,
                CurrentDemand = currentDemand,
                BufferSize = bufferSize,
                MaxBuffers = maxBuffers,
                MinBuffers = minBuffers
            };
        }
    }

    /// <summary>
    /// Plain copy of a pool's counts and limits, returned by GetStats.
    /// </summary>
    public class BufferPoolStats
    {
        public int CurrentBuffers { get; set; }
        public int CurrentDemand { get; set; }
        public int BufferSize { get; set; }
        public int MaxBuffers { get; set; }
        public int MinBuffers { get; set; }
    }
} 
