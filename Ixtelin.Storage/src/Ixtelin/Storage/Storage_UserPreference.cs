/*
 * Scope of stored data: per user, which is zero and the default, or all users.
 */
namespace Ixtelin.Storage
{
    public enum Storage_UserPreference
    {
        PerUser,
        AllUsers
    }
}
