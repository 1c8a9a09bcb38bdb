/*
 * Declares the HTTP interface of a file-storage service as a WCF service contract. Each operation
 * pairs a verb (GET through WebGet, POST or DELETE through WebInvoke) with a URI template whose
 * braces bind path segments and query values to the method's parameters by name. Most routes start
 * at user/{useruid}, so those calls carry the user identifier in the path; share/ routes carry a
 * share identifier instead, and test/ routes form their own group. Operations returning Stream use
 * Bare body style, so the implementation writes the response bytes itself instead of WCF
 * serializing an object; operations returning void send no response body. A small separate
 * interface lets a caller pass an exception and get a flag back.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.Xml;
using System.IO;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
   /// <summary>
   /// Stands apart from the service contract: it carries no WCF attributes, so it is not exposed as
   /// an HTTP route.
   /// </summary>
   public interface IRequestAuthentication
   {
      /// <summary>
      /// Receives an exception and answers with a flag; the interface fixes only this shape, not
      /// what true or false means.
      /// </summary>
      bool RequestAuthentication(Exception ex);
   }

   /// <summary>
   /// The Namespace value sets the XML namespace WCF uses for this contract's messages; changing it
   /// changes what clients must match.
   /// </summary>
   [ServiceContract(Namespace = "http://dv.jalvaria.com/ns/1.2")]
   public interface IVault
   {
      #region Test

      /// <summary>
      /// start and size arrive as strings; a query value missing from the request binds as null, so
      /// GET test/user?start=0 gives size null, and any paging default or number parsing belongs to
      /// the implementation.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "test/user?start={start}&size={size}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream TESTListUsers(string start, string size);

      /// <summary>
      /// Every account field comes from the query string of this POST; no body parameter is
      /// declared. Template names such as accountName bind to parameters such as accountname
      /// because WCF matches variable names without regard to case.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "test/user?accountName={accountname}&password={password}&phone={phone}&email={email}&firstName={firstname}&lastName={lastname}&notificationMethod={notificationmethod}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream TESTCreateUser(string accountname, string password, string phone, string email, string firstname, string lastname, string notificationmethod);

      /// <summary>
      /// {useruid} is a path segment, and WCF accepts only string parameters for path variables, so
      /// the identifier stays a string here and in every user/{useruid} route.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "test/user/{useruid}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream TESTGetUserDetails(string useruid);

      /// <summary>
      /// Same path as TESTGetUserDetails and TESTDeleteUser; WCF picks the operation by HTTP
      /// method. The void return means the client gets no response body, only the status.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "test/user/{useruid}?accountName={accountname}&password={password}&phone={phone}&email={email}&firstName={firstname}&lastName={lastname}&notificationMethod={notificationmethod}&accountStatus={accountstatus}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Wrapped)]
      void TESTUpdateUser(string useruid, string accountname, string password, string phone, string email, string firstname, string lastname, string notificationmethod, string accountstatus);

      /// <summary>
      /// Shares its template with TESTGetUserDetails and TESTUpdateUser; only the DELETE verb
      /// selects this operation.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "DELETE", UriTemplate = "test/user/{useruid}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Wrapped)]
      void TESTDeleteUser(string useruid);

      /// <summary>
      /// Account name and password are read from the query of a POST, and the outcome is whatever
      /// the implementation writes into the returned stream.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "test/auth/user?accountName={accountname}&password={password}",
         ResponseFormat = WebMessageFormat.Xml,
         BodyStyle = WebMessageBodyStyle.Bare)]
      Stream TESTAuthenticateUser(string accountname, string password);

      #endregion Test

      #region Users

      /// <summary>
      /// GET on user/{useruid}; UpdateUserProfile (POST) and DeleteUser (DELETE) use the same path
      /// and are told apart by verb.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetUserProfile(string useruid);

      /// <summary>
      /// The literal usage segment makes this a separate route from user/{useruid}, so both can be
      /// GET without clashing.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/usage",
       ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetUserUsage(string useruid);

      /// <summary>
      /// Unlike TESTUpdateUser this returns a Stream, so the client receives a response body;
      /// fields left out of the query bind as null.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}?email={email}&firstName={firstname}&lastName={lastname}&password={password}&notificationMethod={notificationmethod}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream UpdateUserProfile(string useruid, string email, string firstname, string lastname, string password, string notificationmethod);

      [OperationContract]
      [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}",
     ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream DeleteUser(string useruid);

      #endregion Users

      #region Content
      /// <summary>
      /// Uploads the contents of a given file/folder for the user.
      /// The response indicates whether the given content was accepted or denied.
      /// </summary>
      /// <param name="useruid"></param>
      /// <param name="checksum"></param>
      /// <param name="size"></param>
      /// <param name="filestream"></param>
      /// <returns></returns>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/content?checksum={checksum}&size={size}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream CreateContent(string useruid, string checksum, string size, Stream filestream);

      /// <summary>
      /// Takes only the checksum from the URI and declares no Stream parameter, so no request body
      /// is bound to the method.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/content/query?checksum={checksum}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream QueryContent(string useruid, string checksum);

      /// <summary>
      /// Shares the content/query prefix with QueryContent, but the literal response segment makes
      /// it a separate route; only the user id is bound from the URI.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/content/query/response",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream ChallengeResponse(string useruid);

      #endregion Content

      #region Repository

      /// <summary>
      /// The new repository's name comes from the name query value, whereas the routes below take
      /// an existing repository's name as the {repositoryname} path segment.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository?name={repositoryname}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Wrapped)]
      Stream CreateRepository(string useruid, string repositoryname);

      /// <summary>
      /// GET on user/{useruid}/repository lists repositories; CreateRepository uses the same path
      /// with POST.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/repository",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream ListRepositories(string useruid);

      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetRepositoryDetails(string useruid, string repositoryname);

      /// <summary>
      /// The current name is in the path and the new name in the name query value; for example POST
      /// user/u1/repository/docs?name=work binds repositoryname "docs" and newrepositoryname
      /// "work".
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}?name={newrepositoryname}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Wrapped)]
      void UpdateRepository(string useruid, string repositoryname, string newrepositoryname);

      /// <summary>
      /// Same template as GetRepositoryDetails and UpdateRepository without the query; the DELETE
      /// verb selects it.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}/repository/{repositoryname}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Wrapped)]
      void DeleteRepository(string useruid, string repositoryname);

      #endregion Repository

      #region Snapshot

      /// <summary>
      /// Snapshot name and the path it covers are query values, so either may be null if the client
      /// leaves it out.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/snapshot?name={name}&path={path}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream CreateSnapshot(string useruid, string repositoryname, string name, string path);

      /// <summary>
      /// The snapshot is addressed by {snapshotuid} as a path segment under the repository's
      /// snapshot collection.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}/repository/{repositoryname}/snapshot/{snapshotuid}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream DeleteSnapshot(string useruid, string repositoryname, string snapshotuid);

      /// <summary>
      /// No ResponseFormat is given, so WCF's default applies; with a Stream return the
      /// implementation's bytes are sent as is.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/snapshot",
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream ListSnapshots(string useruid, string repositoryname);

      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/snapshot/{snapshotuid}",
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetSnapshot(string useruid, string repositoryname, string snapshotuid);

      /// <summary>
      /// The content literal after {snapshotuid} separates this from GetSnapshot; the file inside
      /// the snapshot is chosen by the path query value.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/snapshot/{snapshotuid}/content?path={path}",
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetSnapshotFile(string useruid, string repositoryname, string snapshotuid, string path);

      #endregion Snapshot

      #region Folder

      /// <summary>
      /// Folder name and parent path come from the query of the POST, and the result is written to
      /// the returned stream.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/folder?name={name}&path={path}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream CreateFolder(string useruid, string repositoryname, string name, string path);

      /// <summary>
      /// All six query values are strings and bind as null when absent, so versionUid, showDeleted,
      /// sort, start and count are parsed and defaulted by the implementation.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/folder?path={path}&versionUid={versionuid}&showDeleted={showdeleted}&sort={sort}&start={start}&count={count}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetFolder(string useruid, string repositoryname, string path, string versionuid, string showdeleted, string sort, string start, string count);

      /// <summary>
      /// Addresses the folder by a repositoryPath query value instead of a {repositoryname} path
      /// segment, and adds a filter value that GetFolder lacks.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/folder?repositoryPath={repositorypath}&showDeleted={showdeleted}&sort={sort}&start={start}&count={count}&filter={filter}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetRepositoryFolder(string useruid, string repositorypath, string showdeleted, string sort, string start, string count, string filter);

      /// <summary>
      /// purge is a bool: WCF converts query variables that are not strings with its query-string
      /// converter, so ?purge=true binds true, an absent purge binds false, and a value that does
      /// not convert makes the request fail before the method runs.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}/repository/{repositoryname}/folder?path={path}&purge={purge}",
      BodyStyle = WebMessageBodyStyle.Bare)]
      void DeleteFolder(string useruid, string repositoryname, string path, bool purge);

      #endregion Folder

      #region File

        /// <summary>
        /// The Stream parameter is not named in the template, so it receives the raw request body;
        /// WCF allows this only with Bare body style and with the Stream as the only body
        /// parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/file",
        ResponseFormat = WebMessageFormat.Xml,
        BodyStyle = WebMessageBodyStyle.Bare)]
        Stream CreateFile(string useruid, string repositoryname, Stream filestream);

      /// <summary>
      /// showDeleted arrives as a string, not as a bool like purge in the delete routes, so its
      /// parsing is left to the implementation.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/file?path={path}&showDeleted={showdeleted}",
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetFileMetadata(string useruid, string repositoryname, string path, string showdeleted);

      /// <summary>
      /// Jobs sit directly under the user, not under a repository; the job is picked by the uid
      /// query value.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/job?uid={uid}",
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetJob(string useruid, string uid);

      /// <summary>
      /// versionUid binds as null when absent, so whether that means the current version is up to
      /// the implementation.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/file/content?path={path}&versionUid={versionuid}",
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetFileContent(string useruid, string repositoryname, string path, string versionuid);

      /// <summary>
      /// purge comes before path in the signature but after it in the template; WCF binds by name,
      /// so the order has no effect.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}/repository/{repositoryname}/file?path={path}&purge={purge}",
      BodyStyle = WebMessageBodyStyle.Wrapped)]
      void DeleteFile(string useruid, string repositoryname, bool purge, string path);

      #endregion File

      #region Trash

      /// <summary>
      /// The repository is a required path segment here, unlike GetTrashCan where it is an optional
      /// query value.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/trash?sort={sort}&start={start}&count={count}&deep={deep}&filter={filter}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetRepositoryTrashCan(string useruid, string repositoryname, string sort, string start, string count, string deep, string filter);

      /// <summary>
      /// repository is a query value, so a request without it binds repositoryname as null;
      /// GetRepositoryTrashCan requires it in the path.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/trash?repository={repositoryname}&sort={sort}&start={start}&count={count}&deep={deep}&filter={filter}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetTrashCan(string useruid, string repositoryname, string sort, string start, string count, string deep, string filter);

      #endregion Trash

      #region Delta

      /// <summary>
      /// Path and checksum both come from the query of a GET; the signature is returned as a raw
      /// stream.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/file/delta/signature?path={path}&checksum={checksum}",
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetFileDeltaSignature(string useruid, string repositoryname, string path, string checksum);

      /// <summary>
      /// Unlike GetFileDeltaSignature, no path or checksum is in the URI; apart from the two
      /// identifiers, the only input is the raw request body bound to the Stream.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/file/delta",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream UpdateFileDelta(string useruid, string repositoryname,Stream filestream);

      #endregion Delta

      #region Operations

      /// <summary>
      /// A GET whose Stream return carries the archive; the items are chosen by repositoryPath and
      /// name from the query.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/operations/zip?repositoryPath={repositorypath}&name={name}",
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream DownloadZip(string useruid, string repositorypath, string name);

      /// <summary>
      /// MoveFile and CopyFile share everything but the literal move or copy segment; the source
      /// and destination query names bind to sourcepath and destinationpath.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/operations/move?source={sourcepath}&destination={destinationpath}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream MoveFile(string useruid, string repositoryname, string sourcepath, string destinationpath);

      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/operations/copy?source={sourcepath}&destination={destinationpath}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream CopyFile(string useruid, string repositoryname, string sourcepath, string destinationpath);

      #endregion Operations

      #region Version

      /// <summary>
      /// The version to restore is chosen by versionUid; RestorePreviousVersion uses the same
      /// prefix without it.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/version/restore?path={path}&versionUid={versionuid}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream RestoreVersion(string useruid, string repositoryname, string path, string versionuid);

      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/version/restorePrevious?path={path}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream RestorePreviousVersion(string useruid, string repositoryname, string path);

      /// <summary>
      /// The route literal is spelled as written in the template and differs from the method name;
      /// clients must send that exact literal, and changing it changes the URL they call.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/version/restorePreviousRescursively?path={path}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream RestorePreviousVersionRecursively(string useruid, string repositoryname, string path);

      /// <summary>
      /// start and count page the version list and, like the other paging values, arrive as strings
      /// that are null when absent.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/version?path={path}&start={start}&count={count}",
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream ListVersions(string useruid, string repositoryname, string path, string start, string count);

      /// <summary>
      /// DELETE on the version collection, with the file picked by path and the version by
      /// versionUid from the query.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}/repository/{repositoryname}/version?path={path}&versionUid={versionuid}",
      BodyStyle = WebMessageBodyStyle.Wrapped)]
      void DeleteVersion(string useruid, string repositoryname, string path, string versionuid);

      #endregion Version

      #region Share

      /// <summary>
      /// hideExpired is a string, so the implementation decides how values such as true or 1 are
      /// read.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/share?start={start}&count={count}&hideExpired={hideexpired}",
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetShares(string useruid, string start, string count, string hideexpired);

      /// <summary>
      /// Each recipient field (email, msisdn) holds a single query value, and every share setting,
      /// expiration date included, arrives as a string.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/share?repositoryPath={repositorypath}&description={description}&expirationDate={expirationdate}&email={email}&msisdn={msisdn}&password={password}&message={message}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream CreateShare(string useruid, string repositorypath, string description, string expirationdate, string email, string msisdn, string password, string message);

      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/share/{shareuid}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetShare(string useruid, string shareuid);

      /// <summary>
      /// Recipients are changed through paired add and remove values, each null when absent, so a
      /// call can add, remove or leave unchanged each kind of recipient.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/share/{shareuid}?description={description}&path={path}&addEmail={addemail}&removeEmail={removeemail}&addMsisdn={addmsisdn}&removeMsisdn={removemsisdn}&expirationDate={expirationdate}&message={message}&password={password}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream UpdateShare(string useruid, string shareuid, string description, string path, string addemail, string removeemail, string addmsisdn, string removemsisdn, string expirationdate, string message, string password);

      /// <summary>
      /// Shares its path with GetShare; the DELETE verb selects this operation.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}/share/{shareuid}",
      BodyStyle = WebMessageBodyStyle.Wrapped)]
      void DeleteShare(string useruid, string shareuid);

      /// <summary>
      /// POST, DELETE and GET all use user/{useruid}/sharemembership: JoinShare joins, LeaveShare
      /// removes, and the two GET routes list or look up memberships by their query values.
      /// </summary>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/sharemembership?shareUid={shareuid}&inviteKey={invitekey}&password={password}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream JoinShare(string useruid, string shareuid, string invitekey, string password);

      [OperationContract]
      [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}/sharemembership?shareUid={shareuid}",
      BodyStyle = WebMessageBodyStyle.Wrapped)]
      void LeaveShare(string useruid, string shareuid);

      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/sharemembership?start={start}&count={count}&hideExpired={hideexpired}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream ListShareMemberships(string useruid, string start, string count, string hideexpired);

      /// <summary>
      /// Differs from ListShareMemberships only in its query variables; both are GET on the same
      /// path.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "user/{useruid}/sharemembership?shareUid={shareuid}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetShareMemberships(string useruid, string shareuid);

      #region SCALAR_SHARE
      /// <summary>
      /// share/ routes carry no user identifier; the share is addressed only by {shareuid}, and the
      /// file by the path query value.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "share/{shareuid}/file?path={path}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetShareMetadata(string shareuid, string path);

      /// <summary>
      /// Returns the file bytes as a raw stream; the Xml response format does not alter a Stream
      /// returned with Bare style.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "share/{shareuid}/file/content?path={path}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetShareContent(string shareuid, string path);

      /// <summary>
      /// Lists a folder inside the share, with sort, start and count as strings that are null when
      /// absent.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "share/{shareuid}/folder?path={path}&sort={sort}&start={start}&count={count}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetShareFolder(string shareuid, string path, string sort, string start, string count);

      /// <summary>
      /// Returns an archive of the path inside the share as a raw stream, like DownloadZip does for
      /// user repositories.
      /// </summary>
      [OperationContract]
      [WebGet(UriTemplate = "share/{shareuid}/zip?path={path}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream GetShareZip(string shareuid, string path);
      #endregion

      #region AUTH
      /// <summary>
      /// URI Query String Parameters
      /// shareuid required String documented
      /// invitekey required String documented
      /// password required String documented
      /// 
      /// returnType AuthenticationResponse
      /// 
      /// The authentication response is an indication the authentication was successful as well as provides a userUID to use in all subsequent requests.
      /// </summary>
      /// <param name="useruid"></param>
      /// <param name="shareuid"></param>
      /// <param name="invitekey"></param>
      /// <param name="password"></param>
      /// <returns></returns>
      [OperationContract]
      [WebInvoke(Method = "POST", UriTemplate = "/auth/share?shareUid={shareuid}&inviteKey={invitekey}&password={password}",
      ResponseFormat = WebMessageFormat.Xml,
      BodyStyle = WebMessageBodyStyle.Bare)]
      Stream AuthShare(string useruid, string shareuid, string invitekey, string password);
      #endregion

      #endregion Share
   }
}
