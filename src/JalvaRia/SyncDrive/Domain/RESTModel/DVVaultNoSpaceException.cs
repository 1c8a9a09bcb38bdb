using System;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
	/// <summary>
	/// user vault has no space left amongst their allocation
	/// </summary>
	public class DVVaultNoSpaceException : Exception
	{
		public DVVaultNoSpaceException( ) {}
	}
}
