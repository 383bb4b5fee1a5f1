/*
 * Login outcomes; Undefined is zero, so an unset value reads as Undefined.
 */
namespace Ixtelin.Storage
{
    public enum LoginStatus
    {
        Undefined,
        Success,
        ServiceNotAvailable,
        InvalidData,
        NotLoggedIn,
        NoCredentials,
        NeedUserConsent
    }
}
