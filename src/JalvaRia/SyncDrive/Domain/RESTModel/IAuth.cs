using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
   /// <summary>
   /// The auth server's token endpoint: both grants are posted, form encoded, to the configured auth address.
   /// </summary>
   [ServiceContract]
   public interface IAuth
   {
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "", BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetAccessToken(Stream body);

      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "", BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetRefreshToken(Stream body);
   }
}
