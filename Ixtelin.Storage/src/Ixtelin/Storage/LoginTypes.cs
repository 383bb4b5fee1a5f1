/*
 * Login identifier kinds stored as uint: Undefined is 0, Email 1 and Phone 2.
 */
namespace Ixtelin.Storage
{
    public enum LoginTypes : uint
    {
        Undefined,
        Email,
        Phone
    }
}
