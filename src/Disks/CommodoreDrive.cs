/*
 * None is the zero default, and the other three members name drive models.
 */
namespace DiskAnalyzer.Disks;

public enum CommodoreDrive
{
    None,
    C1541,
    C1571,
    C1581
}
