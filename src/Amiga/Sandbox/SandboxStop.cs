/*
 * Names six ways a sandbox run can stop, including a plain Ended case.
 */
namespace DiskAnalyzer.Amiga.Sandbox
{
    public enum SandboxStop
    {
        UnsupportedCall,
        Alert,
        Fault,
        Timeout,
        OutOfMemory,
        Ended
    }
}
