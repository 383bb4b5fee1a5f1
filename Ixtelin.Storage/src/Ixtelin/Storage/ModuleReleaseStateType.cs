/*
 * Release state of a module: Beta, which is zero and the default, or Release.
 */
namespace Ixtelin.Storage
{
    public enum ModuleReleaseStateType
    {
        Beta,
        Release
    }
}
