/*
 * Two immutable records hold already formatted column text for rows of two listings.
 */
using DiskAnalyzer.Amiga.FileSystem;

namespace DiskAnalyzer.Views;

public sealed record DiskRow(AmigaEntry Entry, string Name, string SizeText, string Protection, string DateText, string Virus, string Problems);
/// <summary>
/// Unlike DiskRow, it keeps a path string and folder flag instead of an entry object.
/// </summary>
public sealed record WindowsRow(string FullPath, bool IsFolder, string Name, string SizeText, string DateText);
