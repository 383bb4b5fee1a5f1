/*
 * Updater actions numbered 0 to 6, from None, the default, through New.
 */
namespace Ixtelin.Storage
{
    public enum UpdaterWorkAction
    {
        None,
        Skip,
        Install,
        Update,
        Download,
        UpdateCached,
        New
    }
}
