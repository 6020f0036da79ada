/*
 * Four check outcomes, with Pass as the default and Unknown kept separate from the others.
 */
namespace DiskAnalyzer.Analysis;

public enum CheckResult
{
    Pass,
    Warn,
    Fail,
    Unknown,
}
