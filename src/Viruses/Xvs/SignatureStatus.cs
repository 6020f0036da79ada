/*
 * Five signature check outcomes, with Valid as the zero default.
 */
namespace DiskAnalyzer.Viruses.Xvs;

public enum SignatureStatus
{
    Valid,
    Invalid,
    NoSignature,
    UnknownKey,
    Unreadable
}
