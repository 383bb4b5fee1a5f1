/*
 * Two installation modes, Forced and Normal; Forced is zero, the default value.
 */
namespace Ixtelin.Storage
{
    public enum InstallationFlagType
    {
        Forced,
        Normal
    }
}
