using DiskAnalyzer.Amiga.Sandbox;

namespace DiskAnalyzer.Viruses.Xvs;

/// <summary>
/// xvs.library, loaded into the sandbox and asked whether a bootblock, a
/// sector or a file carries a virus, and for the names of the viruses it knows.
/// </summary>
public sealed class XvsLibrary
{
    // _LVO offsets (negative multiples of 6) taken from xvs.library's own fd.
    private const int LvoSelfTest = -30, LvoCreateVirusList = -36, LvoFreeVirusList = -42,
                      LvoAllocObject = -48, LvoFreeObject = -54,
                      LvoCheckBootblock = -66, LvoCheckSector = -84, LvoCheckFile = -96;

    // XvsObjectInfo structure types.
    private const uint ObjBootInfo = 1, ObjSectorInfo = 2, ObjFileInfo = 3;

    private readonly AmigaMachine machine;
    private readonly uint xvsBase;
    /// <summary>
    /// Serialises every call into the one sandbox machine, whose memory and CPU state all checks
    /// share.
    /// </summary>
    private readonly object gate = new();

    private XvsLibrary(AmigaMachine machine, uint xvsBase)
    {
        this.machine = machine;
        this.xvsBase = xvsBase;

        IdString = machine.LibraryIdString(xvsBase) ?? "";
        Version = machine.LibraryVersion(xvsBase);
        Revision = machine.LibraryRevision(xvsBase);
        // Called with no registers set; a non-zero D0 counts as passed. A SandboxException here
        // goes back to Open.
        SelfTestPassed = machine.CallLibrary(xvsBase, LvoSelfTest, cpu => { }).D[0] != 0;
    }

    /// <summary>The library's id string.</summary>
    public string IdString { get; }
    public ushort Version { get; }
    public ushort Revision { get; }
    public bool SelfTestPassed { get; }

    /// <summary>The system calls the sandbox recorded while running xvs.library.</summary>
    public IReadOnlyDictionary<string, int> SystemCalls => machine.SystemCalls;

    /// <summary>
    /// Load xvs.library from the host file at <paramref name="path"/> into the
    /// sandbox and open it.
    /// </summary>
    public static XvsLibrary Open(string path)
    {
        byte[] file = File.ReadAllBytes(path);

        var machine = new AmigaMachine
        {
            LibraryFiles = name => name.Equals("xvs.library", StringComparison.OrdinalIgnoreCase)
                ? file : null,
        };

        // The same bytes also appear as a file, carrying the host file's date.
        machine.AddFile("LIBS:xvs.library", file, File.GetLastWriteTime(path));

        uint lib;

        try
        {
            // Asks for version 33 or later; a result of 0 means the library declined.
            lib = machine.OpenLibrary("xvs.library", 33);
        }
        catch (SandboxException ex)
        {
            throw new XvsException("xvs.library could not start: " + ex.Message, ex);
        }

        if (lib == 0)
            throw new XvsException("xvs.library declined to open (version 33 or later needed)", null);

        try
        {
            return new XvsLibrary(machine, lib);
        }
        catch (SandboxException ex)
        {
            throw new XvsException("xvs.library's self-test stopped: " + ex.Message, ex);
        }
    }

    /// <summary>The classification of a 1024-byte bootblock image.</summary>
    public XvsBootblockResult CheckBootblock(ReadOnlySpan<byte> bootblock)
    {
        // The length is checked before the lock is taken or any sandbox memory is used.
        if (bootblock.Length != 1024)
            throw new ArgumentException("a bootblock is 1024 bytes", nameof(bootblock));

        lock (gate)
            return Run<XvsBootblockResult>(ObjBootInfo, bootblock, (info, buffer) =>
            {
                // The library finds the data pointer at offset 0 of the info object. Results are
                // read back from offsets 4, 8, 9 and 10.
                machine.Write32(info, buffer);

                machine.CallLibrary(xvsBase, LvoCheckBootblock, cpu => cpu.A[0] = info);

                // A null read becomes the empty string, and names are read up to 4096 bytes.
                return new((XvsBootType)machine.Read8(info + 8),
                           machine.ReadString(machine.Read32(info + 4), 4096) ?? "",
                           machine.Read8(info + 9),
                           machine.Read8(info + 10) != 0);
            });
    }

    /// <summary>
    /// The classification of a 512-byte sector, given its key.
    /// </summary>
    public XvsSectorResult CheckSector(ReadOnlySpan<byte> sector, uint key)
    {
        if (sector.Length != 512)
            throw new ArgumentException("a sector is 512 bytes", nameof(sector));

        lock (gate)
            return Run<XvsSectorResult>(ObjSectorInfo, sector, (info, buffer) =>
            {
                machine.Write32(info, buffer);
                machine.Write32(info + 4, key);

                machine.CallLibrary(xvsBase, LvoCheckSector, cpu => cpu.A[0] = info);

                return new(
                    (XvsSectorType)machine.Read8(info + 12),
                    machine.ReadString(machine.Read32(info + 8), 4096) ?? "");
            });
    }

    /// <summary>
    /// The classification of a whole file.  The whole of the file is copied
    /// into sandbox memory.
    /// </summary>
    public XvsFileResult CheckFile(ReadOnlySpan<byte> file)
    {
        uint length = (uint)file.Length;

        lock (gate)
            return Run<XvsFileResult>(ObjFileInfo, file, (info, buffer) =>
            {
                machine.Write32(info, buffer);
                machine.Write32(info + 4, length);
                machine.CallLibrary(xvsBase, LvoCheckFile, cpu => cpu.A[0] = info);

                return new(
                    (XvsFileType)machine.Read8(info + 12),
                    machine.ReadString(machine.Read32(info + 8), 4096) ?? "",
                    machine.Read8(info + 13) != 0);
            });
    }

    /// <summary>
    /// Every virus name the virus list carries; the list is freed again afterwards.
    /// </summary>
    public IReadOnlyList<string> VirusNames(XvsVirusList list)
    {
        lock (gate)
        {
            // The list kind goes in D0 and the header comes back in D0, where 0 means no list.
            uint header = Checked(() => machine.CallLibrary(xvsBase, LvoCreateVirusList,
                                                            cpu => cpu.D[0] = (uint)list).D[0]);
            if (header == 0)
                throw new XvsException("xvsCreateVirusList returned no list");

            var names = new List<string>();

            // An Exec list: the walk stops at the tail node, whose successor is zero.
            for (uint node = machine.Read32(header); node != 0 && machine.Read32(node) != 0; node = machine.Read32(node))
                names.Add(machine.ReadString(machine.Read32(node + 10), 4096) ?? "");

            // Freed only after every name has been copied into host strings.
            Checked(() => machine.CallLibrary(xvsBase, LvoFreeVirusList, cpu => cpu.A[1] = header));
            return names;
        }
    }

    // The object and its buffer are always freed, also when the check stops.
    T Run<T>(uint objectType, ReadOnlySpan<byte> data, Func<uint, uint, T> check)
    {
        // The object is allocated before the buffer, so an allocation that returns 0 leaves
        // nothing to free.
        uint info = Checked(() => machine.CallLibrary(xvsBase, LvoAllocObject,
                                                      cpu => cpu.D[0] = objectType).D[0]);
        if (info == 0)
            throw new XvsException("xvsAllocObject returned nothing");

        // At least one byte, so an empty file still gets a real, cleared buffer. Its length of 0
        // is still passed to the library, and the same length goes to Free.
        uint length = (uint)Math.Max(data.Length, 1);
        uint buffer = machine.Allocate(length, clear: true);

        try
        {
            machine.WriteBytes(buffer, data);
            return Checked(() => check(info, buffer));
        }
        finally
        {
            // The buffer is freed before the object. If FreeObject stops, its XvsException
            // replaces any exception from the check.
            machine.Free(buffer, length);
            Checked(() => machine.CallLibrary(xvsBase, LvoFreeObject, cpu => cpu.A[1] = info));
        }
    }

    /// <summary>
    /// A SandboxException becomes an XvsException, so callers handle one type. Other exceptions
    /// pass through unchanged.
    /// </summary>
    static T Checked<T>(Func<T> f)
    {
        try
        {
            return f();
        }
        catch (SandboxException ex)
        {
            throw new XvsException("xvs.library stopped: " + ex.Message, ex);
        }
    }
}

/// <summary>xvs.library stopped before it could say what it found.</summary>
public sealed class XvsException(string message, Exception? inner = null) : Exception(message, inner);
