/*
 * Callback type with no parameters and no return value, for a failed token refresh.
 */
namespace Ixtelin.Storage
{
    public delegate void RefreshTokenRefreshingFailed();
}
