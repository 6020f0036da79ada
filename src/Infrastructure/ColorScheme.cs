/*
 * Two colour schemes, with Light as the zero default and Dark as the other.
 */
namespace DiskAnalyzer.Infrastructure;

public enum ColorScheme
{
    Light,
    Dark
}
