namespace DiskAnalyzer.Viruses.Xfd;

/// <summary>xfdmaster.library could not be opened or stopped.</summary>
public sealed class XfdException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// One step on the way into a file: the packer that was unpacked (Part 0, the whole file) or the
/// linker a part was taken from (Part 1, 2 … of the linked file).
/// </summary>
public sealed record XfdStep(string Name, int Part)
{
    public override string ToString() => Part == 0 ? Name : $"{Name} part {Part}";
}

/// <summary>What came out of a file: its data and the steps that led to it, outermost first (never empty).</summary>
public sealed record XfdPart(byte[] Data, IReadOnlyList<XfdStep> Steps)
{
    /// <summary>Where the part was found, for a verdict on it.</summary>
    public string? Inside => Within(Steps);

    /// <summary>The steps said innermost first: "inside PowerPacker, inside Linker part 2".</summary>
    public static string Within(IReadOnlyList<XfdStep> steps) =>
        string.Join(", ", steps.Reverse().Select(s => "inside " + s));
}

/// <summary>
/// Where unpacking stopped: the packer or linker (Name; empty when nothing recognised the data),
/// the steps before it and xfd's reason.
/// </summary>
public sealed record XfdFailure(string Name, bool Linker, IReadOnlyList<XfdStep> Steps, string Reason);

/// <summary>Everything unpacked from one file and everything that would not unpack.</summary>
public sealed record XfdExpansion(IReadOnlyList<XfdPart> Parts, IReadOnlyList<XfdFailure> Failures);
