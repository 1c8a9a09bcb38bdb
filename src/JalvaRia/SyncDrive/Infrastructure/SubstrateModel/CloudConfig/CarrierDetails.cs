/*
 * Serializable data holder for one carrier's settings: ten string properties, each a plain get and
 * set over its own private field, with no validation or defaults, so any of them may be null.
 */
using System;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
	/// <summary>
	/// With [Serializable], runtime binary serialization stores the private fields by name, so
	/// renaming a backing field such as cntry changes the stored form even when its public property
	/// stays the same.
	/// </summary>
	[Serializable]
	public class CarrierDetails
	{
		private string name;

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		private string opCo;

		public string OpCo
		{
			get { return opCo; }
			set { opCo = value; }
		}

		private string cntry;

		public string country
		{
			get { return cntry; }
			set { cntry = value; }
		}

		private string mcc;

		public string MCC
		{
			get { return mcc; }
			set { mcc = value; }
		}

		private string registrationUrl;

		public string registrationURL
		{
			get { return registrationUrl; }
			set { registrationUrl = value; }
		}

		private string browseRegistrationurl;

		public string browseRegistration
		{
			get { return browseRegistrationurl; }
			set { browseRegistrationurl = value; }
		}

		private string serviceName;

		public string service
		{
			get { return serviceName; }
			set { serviceName = value; }
		}

		private string serviceUrl;

		public string serviceURL
		{
			get { return serviceUrl; }
			set { serviceUrl = value; }
		}

		private string helpUrl;

		public string helpURL
		{
			get { return helpUrl; }
			set { helpUrl = value; }
		}

		private string tandcUrl;

		public string tandcURL
		{
			get { return tandcUrl; }
			set { tandcUrl = value; }
		}
	}
}
