// Stand-in for the WCF web client runtime (WebChannelFactory) under Mono: Mono 6.8's own one cannot send or read raw Stream bodies.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using System.Xml;

namespace Stubs.WebChannel
{
    /// <summary>
    /// Transparent proxy behind a channel: contract operations become HTTP requests, channel members are no-ops.
    /// </summary>
    internal sealed class WebChannelProxy : RealProxy, IRemotingTypeInfo
    {
        #region Fields

        /// <summary>Response bodies up to this size are read into memory so the connection is freed at once.</summary>
        private const int BufferLimit = 16 * 1024 * 1024;

        private static readonly PropertyInfo _incomingMessage =
            typeof(OperationContext).GetProperty("IncomingMessage", BindingFlags.Instance | BindingFlags.NonPublic);

        private readonly Type _contract;
        private readonly WebHttpBinding _binding;
        private readonly Uri _address;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the proxy for a contract interface.
        /// </summary>
        public WebChannelProxy(Type contract, WebHttpBinding binding, Uri address) : base(contract)
        {
            _contract = contract;
            _binding = binding;
            _address = address;
        }

        #endregion

        #region IRemotingTypeInfo

        /// <summary>Name of the proxied type.</summary>
        public string TypeName
        {
            get { return _contract.FullName; }
            set { }
        }

        /// <summary>The proxy casts to the contract and to the client channel interfaces.</summary>
        public bool CanCastTo(Type fromType, object o)
        {
            return fromType.IsAssignableFrom(_contract) || fromType.IsAssignableFrom(typeof(IClientChannel));
        }

        #endregion

        #region RealProxy

        /// <summary>
        /// Runs one call made on the transparent proxy.
        /// </summary>
        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            MethodInfo method = (MethodInfo)call.MethodBase;
            try
            {
                object result;
                if (method.IsDefined(typeof(OperationContractAttribute), false))
                {
                    result = Send(method, call.Args);
                }
                else if (method.Name == "get_State")
                {
                    result = CommunicationState.Opened;
                }
                else if (method.Name == "get_OperationTimeout")
                {
                    result = _binding.SendTimeout;
                }
                else
                {
                    // Open, Close, Abort, Dispose and the rest of the channel: nothing to do.
                    result = method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
            catch (Exception ex)
            {
                return new ReturnMessage(ex, call);
            }
        }

        #endregion

        #region Request

        /// <summary>
        /// Sends one operation and returns its response body (or null for void).
        /// </summary>
        private object Send(MethodInfo method, object[] args)
        {
            WebGetAttribute get = (WebGetAttribute)Attribute.GetCustomAttribute(method, typeof(WebGetAttribute));
            WebInvokeAttribute invoke = (WebInvokeAttribute)Attribute.GetCustomAttribute(method, typeof(WebInvokeAttribute));
            string verb = get != null ? "GET" : (invoke != null && invoke.Method != null ? invoke.Method : "POST");
            ParameterInfo[] parameters = method.GetParameters();
            string text = get != null ? get.UriTemplate : (invoke != null ? invoke.UriTemplate : null);
            if (text == null)
            {
                text = method.Name;
                for (int i = 0; get != null && i < parameters.Length; i++)
                {
                    text += (i == 0 ? "?" : "&") + parameters[i].Name + "={" + parameters[i].Name + "}";
                }
            }

            int query = text.IndexOf('?');
            if (query >= 0)
            {
                // As WCF does, a query variable bound to null is left out.
                List<string> kept = new List<string>();
                foreach (string part in text.Substring(query + 1).Split('&'))
                {
                    int open = part.IndexOf('{');
                    string name = open < 0 ? null : part.Substring(open + 1, part.IndexOf('}') - open - 1);
                    int index = Array.FindIndex(parameters, p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (index < 0 || args[index] != null)
                    {
                        kept.Add(part);
                    }
                }
                text = text.Substring(0, query) + (kept.Count > 0 ? "?" + string.Join("&", kept) : string.Empty);
            }
            UriTemplate template = new UriTemplate(text);
            HashSet<string> variables = new HashSet<string>(template.PathSegmentVariableNames, StringComparer.OrdinalIgnoreCase);
            variables.UnionWith(template.QueryValueVariableNames);
            NameValueCollection values = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            Stream body = null;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (variables.Contains(parameters[i].Name))
                {
                    values.Add(parameters[i].Name, ToQueryString(args[i]));
                }
                else if (args[i] is Stream)
                {
                    body = (Stream)args[i];
                }
                else if (args[i] != null)
                {
                    throw new NotSupportedException("Only Stream bodies are supported: " + method.Name + "(" + parameters[i].Name + ")");
                }
            }
            Uri uri = template.BindByName(_address, values);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = verb;
            request.Timeout = request.ReadWriteTimeout = (int)Math.Min(int.MaxValue, _binding.SendTimeout.TotalMilliseconds);
            request.AllowWriteStreamBuffering = false;
            if (_binding.ProxyAddress != null)
            {
                request.Proxy = new WebProxy(_binding.ProxyAddress, _binding.BypassProxyOnLocal);
            }
            else if (!_binding.UseDefaultWebProxy)
            {
                request.Proxy = null;
            }
            ApplyOutgoingRequest(request);

            HttpWebResponse response;
            try
            {
                if (body != null)
                {
                    if (body.CanSeek)
                    {
                        request.ContentLength = body.Length - body.Position;
                    }
                    else
                    {
                        request.SendChunked = true;
                    }
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        body.CopyTo(requestStream);
                    }
                }
                else if (verb != "GET" && verb != "HEAD")
                {
                    request.ContentLength = 0;
                }
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException we)
            {
                throw MapError(we, uri);
            }

            SetIncomingResponse(response);
            int status = (int)response.StatusCode;
            if (status < 200 || status > 299)
            {
                throw MapError(new WebException("The remote server returned an error: (" + status + ") " + response.StatusDescription + ".",
                    null, WebExceptionStatus.ProtocolError, response), uri);
            }
            if (method.ReturnType != typeof(Stream))
            {
                response.Close();
                return null;
            }
            return ReadBody(response);
        }

        /// <summary>
        /// Copies what the caller set on WebOperationContext.Current.OutgoingRequest inside its OperationContextScope.
        /// </summary>
        private static void ApplyOutgoingRequest(HttpWebRequest request)
        {
            if (OperationContext.Current == null)
            {
                return;
            }
            OutgoingWebRequestContext outgoing = WebOperationContext.Current.OutgoingRequest;
            if (outgoing.Headers != null)
            {
                foreach (string key in outgoing.Headers.AllKeys)
                {
                    SetHeader(request, key, outgoing.Headers[key]);
                }
            }
            if (outgoing.Accept != null)
            {
                request.Accept = outgoing.Accept;
            }
            if (outgoing.UserAgent != null)
            {
                request.UserAgent = outgoing.UserAgent;
            }
            if (outgoing.ContentType != null && request.Method != "GET")
            {
                request.ContentType = outgoing.ContentType;
            }
        }

        /// <summary>
        /// Sets one header, using the HttpWebRequest property for the restricted ones.
        /// </summary>
        private static void SetHeader(HttpWebRequest request, string name, string value)
        {
            switch (name.ToLowerInvariant())
            {
                case "accept": request.Accept = value; break;
                case "user-agent": request.UserAgent = value; break;
                case "content-type": request.ContentType = value; break;
                case "content-length": break;
                default: request.Headers[name] = value; break;
            }
        }

        /// <summary>
        /// Writes a template value as WCF's QueryStringConverter does (bools in lower case, invariant culture).
        /// </summary>
        private static string ToQueryString(object value)
        {
            if (value is bool)
            {
                return XmlConvert.ToString((bool)value);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        #endregion

        #region Response

        /// <summary>
        /// Makes status and headers readable through OperationContext.Current.IncomingMessageProperties
        /// and WebOperationContext.Current.IncomingResponse, as WCF does inside a caller's scope.
        /// </summary>
        private static void SetIncomingResponse(HttpWebResponse response)
        {
            if (OperationContext.Current == null || _incomingMessage == null)
            {
                return;
            }
            HttpResponseMessageProperty property = new HttpResponseMessageProperty();
            property.StatusCode = response.StatusCode;
            property.StatusDescription = response.StatusDescription;
            foreach (string key in response.Headers.AllKeys)
            {
                property.Headers[key] = response.Headers[key];
            }
            Message message = Message.CreateMessage(MessageVersion.None, string.Empty);
            message.Properties[HttpResponseMessageProperty.Name] = property;
            _incomingMessage.SetValue(OperationContext.Current, message, null);
        }

        /// <summary>
        /// Returns the body; small bodies are buffered and the response closed, larger ones stay streamed.
        /// </summary>
        private static Stream ReadBody(HttpWebResponse response)
        {
            Stream body = response.GetResponseStream();
            MemoryStream head = new MemoryStream();
            byte[] buffer = new byte[81920];
            int read = 1;
            while (head.Length < BufferLimit && (read = body.Read(buffer, 0, buffer.Length)) > 0)
            {
                head.Write(buffer, 0, read);
            }
            head.Position = 0;
            if (read == 0)
            {
                response.Close();
                return head;
            }
            return new ResponseStream(head, body, response);
        }

        /// <summary>
        /// Turns a failed request into the exception .NET's WCF raises for it.
        /// </summary>
        private static Exception MapError(WebException we, Uri uri)
        {
            HttpWebResponse response = we.Response as HttpWebResponse;
            if (response == null)
            {
                if (we.Status == WebExceptionStatus.Timeout)
                {
                    return new TimeoutException("The HTTP request to '" + uri + "' has exceeded the allotted timeout.", we);
                }
                if (we.Status == WebExceptionStatus.ConnectFailure || we.Status == WebExceptionStatus.NameResolutionFailure
                    || we.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                {
                    return new EndpointNotFoundException("There was no endpoint listening at " + uri + " that could accept the message.", we);
                }
                return new CommunicationException(we.Message, we);
            }
            switch (response.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                    return new MessageSecurityException("The HTTP request is unauthorized with client authentication scheme 'Anonymous'. The authentication header received from the server was '"
                        + response.Headers["WWW-Authenticate"] + "'.", we);
                case HttpStatusCode.Forbidden:
                    return new MessageSecurityException("The HTTP request was forbidden with client authentication scheme 'Anonymous'.", we);
                case HttpStatusCode.NotFound:
                    return new EndpointNotFoundException("There was no endpoint listening at " + uri + " that could accept the message.", we);
                case HttpStatusCode.InternalServerError:
                    response.Close();
                    return new CommunicationException("Internal Server Error");
                case HttpStatusCode.ServiceUnavailable:
                    return new ServerTooBusyException("The HTTP service located at " + uri + " is unavailable.", we);
                case HttpStatusCode.GatewayTimeout:
                    return new TimeoutException("The HTTP request to '" + uri + "' has exceeded the allotted timeout.", we);
                default:
                    return new ProtocolException("The remote server returned an unexpected response: (" + (int)response.StatusCode + ") "
                        + response.StatusDescription + ".", we);
            }
        }

        #endregion
    }
}
