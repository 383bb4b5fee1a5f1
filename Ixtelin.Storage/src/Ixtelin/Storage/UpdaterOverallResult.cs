/*
 * Overall updater result: Unknown (zero, the default), Succeeded or Failed.
 */
namespace Ixtelin.Storage
{
    public enum UpdaterOverallResult
    {
        Unknown,
        Succeeded,
        Failed
    }
}
