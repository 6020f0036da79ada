/*
 * Two pane sources, Disk by default or Windows.
 */
namespace DiskAnalyzer.Views;

public enum PaneSource { Disk, Windows }
