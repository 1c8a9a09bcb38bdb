using System;
using System.Collections.Generic;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
	/// <summary>
	///     Base class for config items, retaining original Dictionary
	/// </summary>
	[Serializable]
	public abstract class ConfigItem
	{
		public Dictionary<string, object> Raw
		{
			get { return _data; }
		}

		protected Dictionary<string, object> _data = new Dictionary<string, object>();

		protected ConfigItem()
		{
		}
	}
}
