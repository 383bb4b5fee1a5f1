/*
 * Where a load reads from: local storage only, or the most recent copy.
 */
namespace Ixtelin.Storage
{
    public enum Storage_LoadPreference
    {
        LocalOnly,
        MostRecent
    }
}
