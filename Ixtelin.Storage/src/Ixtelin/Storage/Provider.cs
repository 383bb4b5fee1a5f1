/*
 * External account providers; Undefiend is zero, so an unset value reads as Undefiend.
 */
namespace Ixtelin.Storage
{
    public enum Provider
    {
        Undefiend,
        Facebook,
        Skype,
        Steam,
        LoL
    }
}
