namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging
{
    /// <summary>
    /// s_$(SEVERITY_SYMBOL) from logapi.h
    /// </summary>
    public enum Severity
    {
        /// <summary>
        /// s_$(SEVERITY_SYMBOL) from logapi.h
        /// </summary>
        LOG_SEVERITY_DEBUG = 0,
        /// <summary>
        /// s_$(SEVERITY_SYMBOL) from logapi.h
        /// </summary>
        LOG_SEVERITY_DEBUG1 = 1,
        /// <summary>
        /// s_$(SEVERITY_SYMBOL) from logapi.h
        /// </summary>
        LOG_SEVERITY_DEBUG2 = 2,
        /// <summary>
        /// s_$(SEVERITY_SYMBOL) from logapi.h
        /// </summary>
        LOG_SEVERITY_INFO = 3,
        /// <summary>
        /// s_$(SEVERITY_SYMBOL) from logapi.h
        /// </summary>
        LOG_SEVERITY_WARNING = 4,
        /// <summary>
        /// s_$(SEVERITY_SYMBOL) from logapi.h
        /// </summary>
        LOG_SEVERITY_ERROR = 5,
        /// <summary>
        /// s_$(SEVERITY_SYMBOL) from logapi.h
        /// </summary>
        LOG_SEVERITY_FATAL = 6,
        /// <summary>
        /// s_$(SEVERITY_SYMBOL) from logapi.h
        /// </summary>
        LOG_SEVERITY_EXTERN = 7
    }
}
