using System.Runtime.Serialization;

namespace JalvaRia.Common
{
    /// <summary>
    /// The auth server's answer to a login: the user's id, refresh token and tenant.
    /// </summary>
    [DataContract]
    public class UserAuth
    {
        [DataMember(Name = "lcid")]
        public string lcid { get; set; }

        [DataMember(Name = "refresh_token")]
        public string refresh_token { get; set; }

        [DataMember(Name = "tenant_id")]
        public string tenant_id { get; set; }

        public override string ToString()
        {
            return "lcid=" + lcid + ", tenant_id=" + tenant_id;
        }
    }

    /// <summary>
    /// The JSON error body of the servers.
    /// </summary>
    [DataContract]
    public class VaultErrors
    {
        [DataMember(Name = "errors")]
        public VaultError[] errors { get; set; }
    }

    /// <summary>
    /// One error of <see cref="VaultErrors"/>.
    /// </summary>
    [DataContract]
    public class VaultError
    {
        [DataMember(Name = "code")]
        public int code { get; set; }
    }
}
