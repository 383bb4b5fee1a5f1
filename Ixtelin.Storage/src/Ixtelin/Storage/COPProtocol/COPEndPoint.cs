/*
 * Names each cloud request; COPRequest.Execute turns a member into its address through
 * COPManager's indexer.
 */
namespace Ixtelin.Storage.COPProtocol
{
    /// <summary>
    /// The cloud's request endpoints, in the order COPManager.InitializeServer registers them.
    /// </summary>
    public enum COPEndPoint
    {
        Login,
        Logout,
        RegisterUser,
        ChangePassword,
        UserInfoGet,
        UserInfoPut,
        UserInfoDelete,
        SyncGet,
        ProductGet,
        DeviceInfoGet,
        DevicePluginGet,
        DevicePluginDelete,
        SettingPut,
        SettingGet,
        SettingDelete,
        SettingList,
        SearchPut,
        SearchGet,
        RegisterWarrantyPut,
        RegisterWarrantyGet,
        RegisterWarrantyDelete,
        LicenseInfoGet,
        LicenseInfoPut,
        LicenseInfoPost,
        LoginPh,
        LogoutPh,
        RegisterUserPh,
        RegisterUserPhVerification,
        ResendVerificationPh,
        LoginAddPh,
        LoginDeletePh,
        /// <summary>
        /// The explicit 33 leaves 31 and 32 without a member, and the four members after it take 34
        /// to 37; moving it shifts all five values.
        /// </summary>
        TokenGet = 33,
        SyncGetWithHash,
        ProductGetWithHash,
        LoginEx,
        LogoutEx
    }
}
