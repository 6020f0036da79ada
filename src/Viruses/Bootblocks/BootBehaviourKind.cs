/*
 * Seven kinds of boot code behaviour, from staying in memory to using hardware.
 */
namespace DiskAnalyzer.Viruses.Bootblocks;

public enum BootBehaviourKind
{
    StaysInMemory,
    SurvivesReset,
    TakesOverFunctions,
    TakesOverInterrupts,
    WritesToDisk,
    CopiesItself,
    UsesHardware
}
