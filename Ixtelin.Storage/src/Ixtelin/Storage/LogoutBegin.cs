/*
 * Callback type that is handed the current IxtelinUser as logout starts.
 */
namespace Ixtelin.Storage
{
    public delegate void LogoutBegin(IxtelinUser currentUser);
}
