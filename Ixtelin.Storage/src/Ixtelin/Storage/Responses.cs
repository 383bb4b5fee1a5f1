/*
 * Result objects that the storage layer hands to the program: login outcomes, search put results,
 * and the JSON answers of the consent and OAuth token services, mapped through Newtonsoft
 * JsonProperty names. The login and search constructors start with an empty message and a new
 * empty error list, so fresh objects can be read without null checks.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixtelin.Storage
{
    /// <summary>
    /// The outcome of a login as the program shows it.
    /// </summary>
    public class LoginResponse
    {
        public string UserName { get; set; }
        public string NickName { get; set; }
        public int ResponseCode { get; set; }
        public string ResponseMessage { get; set; }
        public List<string> ErrorCodes { get; set; }
        public LoginStatus Status { get; set; }
        /// <summary>
        /// The terms-of-service scope to accept when Status is NeedUserConsent.
        /// </summary>
        public string Scope { get; set; }

        /// <summary>
        /// Status stays Undefined until a builder or a login path sets it.
        /// </summary>
        public LoginResponse()
        {
            ResponseMessage = string.Empty;
            ErrorCodes = new List<string>();
            Status = LoginStatus.Undefined;
        }
    }

    public class SearchPutResponse
    {
        public bool Success { get; set; }
        public int ResponseCode { get; set; }
        public string ResponseMessage { get; set; }
        public List<string> ErrorCodes { get; set; }

        /// <summary>
        /// Success starts false.
        /// </summary>
        public SearchPutResponse()
        {
            ResponseMessage = string.Empty;
            ErrorCodes = new List<string>();
        }
    }

    public class TosConsentResponse
    {
        /// <summary>
        /// The JSON field names of the consent service's answer.
        /// </summary>
        [JsonProperty("has_consent")]
        public bool HasConsent { get; set; }

        [JsonProperty("consent_url")]
        public string ConsentUrl { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }
    }

    public class NewsletterConsentResponse
    {
        [JsonProperty("has_consent")]
        public bool HasConsent { get; set; }

        [JsonProperty("consent_url")]
        public string ConsentUrl { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("error_type")]
        public string ErrorType { get; set; }
    }

    /// <summary>
    /// The OAuth token service's answer: tokens, or an error and its description.
    /// </summary>
    public class AccessTokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// In seconds; 0 when the answer has none.
        /// </summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        /// <summary>
        /// Compared with OAuthError.none to decide whether a token call succeeded.
        /// </summary>
        [JsonProperty("error")]
        public OAuthError Error { get; set; }

        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }

        /// <summary>
        /// Not read from JSON; RequestToken computes it from ExpiresIn.
        /// </summary>
        [JsonIgnore]
        public DateTime ExpirationDate { get; set; }
    }
}
