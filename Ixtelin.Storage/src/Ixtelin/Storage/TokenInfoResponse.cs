/*
 * Holds a token-info response read by Json.NET, mapping snake_case JSON fields onto properties.
 * Assigning Duration also stamps ExpirationDate from the local clock, and Scopes splits the scope
 * string each time it is read.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Ixtelin.Storage
{
  public class TokenInfoResponse
  {
    private string accessToken;
    private string uuid;
    private string clientId;
    private int duration;
    private DateTime expirationDate;
    private string scopeStr;

    [JsonProperty("access_token")]
    public string AccessToken
    {
      get
      {
        return this.accessToken;
      }
      set
      {
        this.accessToken = value;
      }
    }

    [JsonProperty("uuid")]
    public string Uuid
    {
      get
      {
        return this.uuid;
      }
      set
      {
        this.uuid = value;
      }
    }

    [JsonProperty("client_id")]
    public string ClientId
    {
      get
      {
        return this.clientId;
      }
      set
      {
        this.clientId = value;
      }
    }

    [JsonProperty(PropertyName = "expires_in")]
    public int Duration
    {
      get
      {
        return this.duration;
      }
      set
      {
        // Expiry counts from when the value is assigned, not from when the token was issued. For
        // example, expires_in 3600 assigned at 10:00 local time gives 11:00.
        this.ExpirationDate = DateTime.Now.AddSeconds(value);
        this.duration = value;
      }
    }

    /// <summary>
    /// Not serialized, so it is rebuilt only through the Duration setter.
    /// </summary>
    [JsonIgnore]
    public DateTime ExpirationDate
    {
      get
      {
        return this.expirationDate;
      }
      private set
      {
        this.expirationDate = value;
      }
    }

    [JsonProperty("scope")]
    public string ScopeStr
    {
      get
      {
        return this.scopeStr;
      }
      set
      {
        this.scopeStr = value;
      }
    }

    [JsonIgnore]
    public IEnumerable<string> Scopes
    {
      get
      {
        string scopes = this.ScopeStr;
        // A missing scope gives null rather than an empty sequence.
        if (scopes == null)
          return null;
        // Splits on single spaces, so "a  b" yields an empty entry between them.
        return this.ScopeStr.Split(' ');
      }
    }
  }
}
