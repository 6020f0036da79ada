/*
 * Fourteen export formats, numbered implicitly from zero, so Adf is the default.
 */
namespace DiskAnalyzer.Disks;

public enum ExportFormat
{
    Adf,
    Adz,
    ExtendedAdf,
    Ipf,
    Dms,
    Img,
    Ima,
    St,
    Scp,
    KryoFlux,
    D64,
    G64,
    Nib,
    Nbz
}
