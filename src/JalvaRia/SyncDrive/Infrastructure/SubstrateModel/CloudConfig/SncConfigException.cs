/*
 * Thrown by SNCConfig when a required configuration value cannot be read, with the underlying
 * failure kept as the inner exception.
 */
using System;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
    public class SncConfigException : Exception
    {
        public SncConfigException(string message)
            : base(message)
        { }

        public SncConfigException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
