/*
 * Three grid display modes, with Status as the zero default.
 */
namespace DiskAnalyzer.Views;

public enum GridMode
{
    Status,
    WriteSignature,
    ReadStability
}
