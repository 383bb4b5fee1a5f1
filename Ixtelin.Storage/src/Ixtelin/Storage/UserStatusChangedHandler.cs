/*
 * Handler type that receives the new AccountStatus and returns nothing.
 */
namespace Ixtelin.Storage
{
    public delegate void UserStatusChangedHandler(AccountStatus status);
}
