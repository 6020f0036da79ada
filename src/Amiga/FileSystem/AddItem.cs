using System.IO;

namespace DiskAnalyzer.Amiga.FileSystem;

/// <summary>
/// A file or folder from the host, gathered to be written onto the disk.
/// </summary>
public sealed class AddItem
{
	/// <summary>
	/// The file, being written whole. Unused for a folder.
	/// </summary>
	public byte[]? Data { get; init; }
	public required DateTime Date { get; init; }

	/// <summary>
	/// A folder is marked only by a non-null Children list, so an empty folder needs an empty list,
	/// not null.
	/// </summary>
	public bool IsFolder => Children is not null;

	/// <summary>
	/// What the folder holds, likewise <see langword="null"/> for a file.
	/// </summary>
	public List<AddItem>? Children { get; init; }

	/// <summary>
	/// The number of files in this folder, every folder down, or one for a file.
	/// </summary>
	public int FileCount => IsFolder ? Children!.Sum(c => c.FileCount) : 1;
	/// <summary>
	/// For a folder, a trailing separator is trimmed first, otherwise GetFileName would return an
	/// empty name.
	/// </summary>
	public required string Name { get; init; }

	/// <summary>
	/// A file on the host -- its name, the date of its last write and the bytes themselves.
	/// </summary>
	public static AddItem File(string path) => new()
	{
		Name = Path.GetFileName(path),
		Date = System.IO.File.GetLastWriteTime(path),
		Data = System.IO.File.ReadAllBytes(path)
	};

	/// <summary>
	/// A folder and everything inside it, subfolders first, then files.
	/// </summary>
	public static AddItem Folder(string path) => new()
	{
		Name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)),
		Date = Directory.GetLastWriteTime(path),
		Children = [.. Directory.EnumerateDirectories(path).Select(Folder), .. Directory.EnumerateFiles(path).Select(File)]
	};
}
