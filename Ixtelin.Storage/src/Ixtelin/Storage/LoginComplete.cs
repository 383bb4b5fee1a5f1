/*
 * Callback type that is handed the IxtelinUser once login finishes.
 */
namespace Ixtelin.Storage
{
    public delegate void LoginComplete(IxtelinUser currentUser);
}
