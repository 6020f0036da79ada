/*
 * Eleven sector states, where Good is zero and therefore the default value.
 */
namespace DiskAnalyzer.Disks;

public enum SectorState
{
    Good, Unchecked, Missing, HeaderChecksum, DataChecksum, Unstable,
    NotInImage, NoSync, DataMissing, IdMismatch, RecordedError
}
