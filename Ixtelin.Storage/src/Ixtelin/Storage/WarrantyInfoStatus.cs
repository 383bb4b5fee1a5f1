/*
 * Warranty info outcomes run from 1001 (Undefined) to 1011 (OfflineMode), so the default value of
 * zero matches no member.
 */
namespace Ixtelin.Storage
{
    public enum WarrantyInfoStatus
    {
        Undefined = 1001,
        LoadSuccess,
        SaveSuccess,
        NotLoggedIn,
        FileNotFound,
        InvalidXML,
        LoadError,
        SaveError,
        ParseError,
        UnexpectedError,
        OfflineMode
    }
}
