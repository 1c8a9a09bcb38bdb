/*
 * Holds the shared literal values of the domain model: limits, sizes, intervals and fixed file and
 * event names.
 */
namespace JalvaRia.SyncDrive.Domain.DomainModel
{
	/**
	 * <summary>This class contains the constant literals for the Domain Model.</summary>
	 */
	public class DomainConstants
	{
		/// <summary>
		/// Unlike the const members, these two are static fields, so code can reassign them at
		/// runtime.
		/// </summary>
		public static int UsageUpdateInterval = 20;
		public static string QueryDosDevicePreamble = @"\??\";
		public const string VDRIVE_REPO_NAME = "V-Drive";
		public const char UnassignedDrive = '-';
		/// <summary>
		/// 1048576 equals 2^20.
		/// </summary>
		public const int DownloadBufferSize = 1048576;
		public const int DbBackoffTime = 15;
		public const string CrashReport = "CrashReport.txt";
		
		public const string BackupEvent = "Jalvaria.SyncDrive.BackupEvent";
		public const uint MaxPendingFiles = 65536; // 2^16
		public const string VAULT_NO_SPACE_EXCEPTION_STR = "VaultNoSpaceException";
		public const int MaxPathLength = 512;
	}
	
}
