/*
 * Callback type with no parameters and no return value, for logout completion.
 */
namespace Ixtelin.Storage
{
    public delegate void LogoutComplete();
}
