// Stand-in for the WCF web client runtime (WebChannelFactory) under Mono: Mono 6.8's own one cannot send or read raw Stream bodies.
using System;
using System.ServiceModel;

namespace Stubs.WebChannel
{
    /// <summary>
    /// Entry point replacing <c>new WebChannelFactory&lt;T&gt;(binding, address).CreateChannel()</c> when running on Mono.
    /// </summary>
    public static class MonoWebChannel
    {
        #region Public methods

        /// <summary>
        /// Creates a channel for the <c>[ServiceContract]</c> interface <typeparamref name="T"/> that sends each
        /// <c>[WebGet]</c>/<c>[WebInvoke]</c> operation with HttpWebRequest. The channel can also be cast to
        /// IContextChannel/IClientChannel, so <c>new OperationContextScope((IContextChannel)channel)</c> works.
        /// </summary>
        /// <param name="binding">The binding; its proxy settings and SendTimeout are used.</param>
        /// <param name="address">The base address the operation templates are bound to.</param>
        public static T CreateChannel<T>(WebHttpBinding binding, Uri address)
        {
            return (T)new WebChannelProxy(typeof(T), binding, address).GetTransparentProxy();
        }

        #endregion
    }
}
