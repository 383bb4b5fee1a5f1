/*
 * Property bags that carry the inputs of cloud requests. None of their setters check anything, so
 * null or empty values reach whatever reads them. Only userInfo builds XML itself. Several login
 * and registration bags add a LoginTypes Type beside the older forms.
 */
using System;
using System.Xml.Linq;

namespace Ixtelin.Storage
{
    // The request property bags that COPManager's builders read.

    public class LoginRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Like LoginRequest, plus Type to say which kind of login the name is.
    /// </summary>
    public class LoginRequestEx
    {
        public LoginTypes Type { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class LoginRequestExt
    {
        public LoginTypes Type { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Figerprint { get; set; }
    }

    public class RegisterUserRequest
    {
        public string ID { get; set; }
        public string Password1 { get; set; }
        /// <summary>
        /// Both passwords are carried as given; nothing here compares them.
        /// </summary>
        public string Password2 { get; set; }
        public string Nickname { get; set; }
        public string IxtelinID { get; set; }
    }

    public class RegisterUserRequestEx
    {
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Password { get; set; }
        public bool TransferPhone { get; set; }
        public string Nickname { get; set; }
        public string Razerid { get; set; }
    }

    public class RegisterUserVerificationRequest
    {
        /// <summary>
        /// Type says what kind of login LoginID is.
        /// </summary>
        public LoginTypes Type { get; set; }
        public string LoginID { get; set; }
        public string VerificationCode { get; set; }
    }

    public class ResendVerificationRequest
    {
        public LoginTypes Type { get; set; }
        public string LoginID { get; set; }
        public string RegistrationKey { get; set; }
    }

    public class AddRemoveLoginRequest
    {
        public LoginTypes Type { get; set; }
        public string ServerID { get; set; }
        /// <summary>
        /// The session pair of an already logged-in user, the same two values CreatePluginRequest
        /// sends.
        /// </summary>
        public string ServerToken { get; set; }
        public string LoginID { get; set; }
    }

    public class ChangePasswordRequest
    {
        public string ID { get; set; }
        public string Token { get; set; }
        public string OldPassword { get; set; }
        /// <summary>
        /// Both new passwords are passed on unchecked.
        /// </summary>
        public string NewPassword1 { get; set; }
        public string NewPassword2 { get; set; }
    }

    public class GetSettingRequest
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }

    public class PutSettingRequest
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Data { get; set; }
        /// <summary>
        /// Says how Data is encoded.
        /// </summary>
        public SettingEncoding Encoding { get; set; }
    }

    public class ProviderInfo
    {
        public Provider Provider { get; set; }
        public string ProviderId { get; set; }
    }

    public class WarrantySystem
    {
        public string OS { get; set; }
        public string OSVer { get; set; }
        public string Locale { get; set; }
        public string Architecture { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string SKU { get; set; }
        public string SerialNumber { get; set; }
        public string PurchaseLocation { get; set; }
        public string PurchaseCountry { get; set; }
        /// <summary>
        /// A DateTime that is never set stays DateTime.MinValue.
        /// </summary>
        public DateTime PurchaseDate { get; set; }
        public string WarrantyCode { get; set; }
    }

    public class WarrantyDevice
    {
        public uint PID { get; set; }
        public uint VID { get; set; }
        public string SerialNumber { get; set; }
        public string PurchaseLocation { get; set; }
        public string PurchaseCountry { get; set; }
        public DateTime PurchaseDate { get; set; }
        public string WarrantyCode { get; set; }
    }

    public class WarrantyItem
    {
        public string ProductCode { get; set; }
        public string SerialNumber { get; set; }
        public string PurchaseLocation { get; set; }
        public string PurchaseCountry { get; set; }
        public DateTime PurchaseDate { get; set; }
        public string WarrantyCode { get; set; }
    }

    /// <summary>
    /// The owner details sent with a warranty registration.
    /// </summary>
    public class userInfo
    {
        /// <summary>
        /// Fixed at construction; there are no setters.
        /// </summary>
        private readonly string name;
        private readonly string email;

        public userInfo(string name, string email)
        {
            this.name = name;
            this.email = email;
        }

        public XElement COPElement()
        {
            // A null name or email gives an empty element, because XElement ignores null content.
            return new XElement("user_info", new XElement("name", name), new XElement("email", email));
        }
    }

    /// <summary>
    /// Ready-made blocks of a warranty request; any of them may be null.
    /// </summary>
    public class WarrantyFileRequest
    {
        /// <summary>
        /// Each holds a finished element; a null one adds nothing when placed into an XElement.
        /// </summary>
        public XElement UserInfo { get; set; }
        public XElement PlatformList { get; set; }
        public XElement DeviceList { get; set; }
        public XElement ItemList { get; set; }
    }

    public class RzVidPid
    {
        public uint VID { get; set; }
        public uint PID { get; set; }
    }
}
