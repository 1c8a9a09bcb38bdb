using System;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
	public class DVException : Exception
	{
		public DVException()
		{
		}

		public DVException(string message)
			: base(message)
		{
		}

		public DVException(string message, Exception ex)
			: base(message, ex)
		{
		}
	}

	/// <summary>
	/// Represents a runtime error when the user login fails
	/// </summary>
	public class DVAuthenticationException : DVException
	{
		public DVAuthenticationException(string message)
			: base(message)
		{
		}

		public DVAuthenticationException(string message, Exception ex)
			: base(message, ex)
		{
		}
	}

	/// <summary>
	/// Represents a runtime error when a request fails to reach or be handled by the server
	/// </summary>
	public class DVConnectionException : DVException
	{
		public enum ErrorCode
		{
			ServerUnreachable = 0,
			BadRequest = 1,
			BadGateway = 2,
			Conflict = 3,
			FailedToConnect = 4,
			ProxyAuthRequired = 5,
			PartialContent = 6,

			// Names the callers use, mapped onto the values above
			E_CON_SERVERCONNECTION = ServerUnreachable,
			UNREACHABLE = ServerUnreachable,
			NotConnected = ServerUnreachable,
			ConnectionFault = ServerUnreachable,
			E_CON_BADREQUEST = BadRequest,
			E_CON_BADGATEWAY = BadGateway,
			E_CON_PROXYAUTHENTICATIONREQUIRED = ProxyAuthRequired,
			ProxyAuthenticationRequired = ProxyAuthRequired,
			TariffSelection = PartialContent,
		}

		private ErrorCode _code;

		public DVConnectionException(ErrorCode code, string message)
			: base(message)
		{
			_code = code;
		}

		public DVConnectionException(ErrorCode code, string message, Exception ex)
			: base(message, ex)
		{
			_code = code;
		}

		public ErrorCode Code
		{
			get { return _code; }
			set { _code = value; }
		}
	}

	/// <summary>
	/// Represents a runtime error when a request returns a "gone" error
	/// </summary>
	public class DVResourceGoneException : DVException
	{
		public DVResourceGoneException(string message)
			: base(message)
		{
		}

		public DVResourceGoneException(string message, Exception ex)
			: base(message, ex)
		{
		}
	}

	/// <summary>
	/// Represents a runtime error when a request returns a "not found" error
	/// </summary>
	public class DVResourceNotFoundException : DVException
	{
		public DVResourceNotFoundException(string message)
			: base(message)
		{
		}

		public DVResourceNotFoundException(string message, Exception ex)
			: base(message, ex)
		{
		}
	}

	/// <summary>
	/// Represents a runtime error when a requests fails due to a suspended account
	/// </summary>
	public class DVSuspendedAccountException : DVException
	{
		public DVSuspendedAccountException(string message)
			: base(message)
		{
		}

		public DVSuspendedAccountException(string message, Exception ex)
			: base(message, ex)
		{
		}
	}

	/// <summary>
	/// Represents a runtime error when a request fails due to a timeout.
	/// </summary>
	public class DVTimeoutException : DVException
	{
		public DVTimeoutException()
		{
		}

		public DVTimeoutException(string message)
			: base(message)
		{
		}

		public DVTimeoutException(string message, Exception ex)
			: base(message, ex)
		{
		}
	}
}
