namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
    public class InfrastructureConstants
    {
        /// <summary>
        /// Maximum path length
        /// </summary>
        public const int MaxPathLength = 512;

        /// <summary>
        /// Preamble that needs to be appended to drive letters to access physical drive volume
        /// </summary>
        public static string QueryDosDevicePreamble = @"\??\";
    }
}
