/*
 * Roles a Commodore disk block can hold, with None first and so the default value.
 */
namespace DiskAnalyzer.Disks.Cbm;

public enum CbmRole
{
    None, Bam, Directory, Data, SideSector, GeosInfo, VlirIndex, GeosBorder,
    Header, SuperSideSector, Partition,

    Reserved,
    VlirRecord
}
