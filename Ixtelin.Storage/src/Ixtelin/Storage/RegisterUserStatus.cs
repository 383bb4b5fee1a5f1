/*
 * Outcome of registering a user; Undefined is zero, the default value.
 */
namespace Ixtelin.Storage
{
    public enum RegisterUserStatus
    {
        Undefined,
        Success,
        ServiceNotAvailable,
        InvalidData
    }
}
