/*
 * Callback type with no parameters and no return value, for when user consent is needed.
 */
namespace Ixtelin.Storage
{
    public delegate void NeedUserConsentDelegate();
}
