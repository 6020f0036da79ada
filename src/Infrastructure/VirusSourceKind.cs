/*
 * Two sources for virus data, Xvs and AdfWorkshop, with Xvs as the default.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Viruses.Xvs;

namespace DiskAnalyzer.Infrastructure;

public enum VirusSourceKind
{
    Xvs,
    AdfWorkshop
}
