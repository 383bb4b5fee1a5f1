/*
 * Outcome of a user info request; Undefined is zero, the default value.
 */
namespace Ixtelin.Storage
{
    public enum UserInfoStatus
    {
        Undefined,
        Success,
        ServiceNotAvailable,
        InvalidData,
        NotLoggedIn
    }
}
