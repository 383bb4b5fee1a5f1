/*
 * When a save reaches the server; LocalOnly is zero, the default value.
 */
namespace Ixtelin.Storage
{
    public enum Storage_SavePreference
    {
        LocalOnly,
        ServerImmediate,
        ServerASync,
        WhenForced
    }
}
