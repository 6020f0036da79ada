/*
 * Three dialog answers: confirm, choose an alternative, or cancel.
 */
namespace DiskAnalyzer.Dialogs;

public enum Answer
{
    Confirm,
    Alternative,
    Cancel
}
