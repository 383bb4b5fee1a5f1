/*
 * How a setting's value is encoded: as Text, which is zero and the default, or as Binary.
 */
namespace Ixtelin.Storage
{
    public enum SettingEncoding
    {
        Text,
        Binary
    }
}
