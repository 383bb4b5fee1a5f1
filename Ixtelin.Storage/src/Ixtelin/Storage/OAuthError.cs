/*
 * Lowercase members matching OAuth 2.0 error codes, led by none (zero, the default) and
 * uknown_error.
 */
namespace Ixtelin.Storage
{
    public enum OAuthError
    {
        none,
        uknown_error,
        access_denied,
        invalid_grant,
        invalid_request,
        invalid_scope,
        server_error,
        temporarily_unavailable,
        unauthorized_client,
        unsupported_response_type,
        consent_required
    }
}
