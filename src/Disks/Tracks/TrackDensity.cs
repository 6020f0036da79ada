/*
 * Four track densities, with Double first and therefore the default value.
 */
using System;

namespace DiskAnalyzer.Disks.Tracks;

public enum TrackDensity
{
    Double,
    High,
    Single,
    Extra
}
