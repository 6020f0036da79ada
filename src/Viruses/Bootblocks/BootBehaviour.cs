using System.Buffers.Binary;
using DiskAnalyzer.Amiga.FileSystem;

namespace DiskAnalyzer.Viruses.Bootblocks;

/// <summary>One thing the boot code was seen to do, with where in the bootblock it did it.</summary>
public sealed record BootFinding(BootBehaviourKind Kind, string Text);

/// <summary>
/// What a bootblock does when Kickstart starts it. Running it needs the 68000 sandbox, which is not
/// part of this build: Of makes the checks that need no CPU (the DOS type and the checksum Kickstart
/// checks before it runs a bootblock) and otherwise says why the code was not run.
/// </summary>
public sealed class BootBehaviour
{
    private BootBehaviour(string summary, string? notRun)
    {
        Summary = summary;
        NotRun = notRun;
    }

    /// <summary>One line on what the bootblock does.</summary>
    public string Summary { get; }

    /// <summary>Whether the code did anything a plain boot does not.</summary>
    public bool Suspicious { get; }

    /// <summary>Why the code was not run; null when it ran.</summary>
    public string? NotRun { get; }

    /// <summary>How the boot ended ("Starts DOS" is the normal end); empty when it was not run.</summary>
    public string Ended { get; } = "";

    public IEnumerable<BootFinding> Findings { get; } = [];

    /// <summary>The chip registers the code touched.</summary>
    public IEnumerable<string> Hardware { get; } = [];

    /// <summary>Looks at the 1024-byte bootblock of a disk of <paramref name="tracks"/> tracks held in <paramref name="adf"/>.</summary>
    public static BootBehaviour Of(byte[] bootblock, byte[] adf, int tracks)
    {
        if (bootblock.Length < 1024 || bootblock[0] != 'D' || bootblock[1] != 'O' || bootblock[2] != 'S')
            return NotRunBecause("not a DOS bootblock: Kickstart would not run it");
        if (AmigaVolume.BootChecksum(bootblock) != BinaryPrimitives.ReadUInt32BigEndian(bootblock.AsSpan(4)))
            return NotRunBecause("bootblock checksum wrong: Kickstart would not run it");
        return NotRunBecause("no 68000 sandbox in this build");
    }

    /// <summary>The run failed with <paramref name="message"/>.</summary>
    public static BootBehaviour Failed(string message) => NotRunBecause("the run failed: " + message);

    private static BootBehaviour NotRunBecause(string reason) => new("Not run: " + reason, reason);

    /// <summary>The label of a kind of finding.</summary>
    public static string KindName(BootBehaviourKind kind) => kind switch
    {
        BootBehaviourKind.StaysInMemory => "Stays in memory",
        BootBehaviourKind.SurvivesReset => "Survives a reset",
        BootBehaviourKind.TakesOverFunctions => "Takes over system functions",
        BootBehaviourKind.TakesOverInterrupts => "Takes over interrupts",
        BootBehaviourKind.WritesToDisk => "Writes to disk",
        BootBehaviourKind.CopiesItself => "Copies itself",
        BootBehaviourKind.UsesHardware => "Uses the hardware",
        _ => kind.ToString()
    };
}
