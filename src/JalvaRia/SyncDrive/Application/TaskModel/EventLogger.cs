/*
 * Observer writing each feature event's ToString to the debug log, except USB modem state updates;
 * completion and errors log fixed messages without details.
 */
using System;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
	class EventLogger : IObserver<IFeatureEvent>
	{
		#region IObserver Members

		public void OnCompleted()
		{
			Log.LogDebug0("EventLogger: OnCompleted called");
		}

		public void OnError(Exception error)
		{
			Log.LogDebug0("EventLogger: OnError called");
		}

		public void OnNext(IFeatureEvent t)
		{
			if (t is USBModemManager.USBModemStateUpdateEvent)
			{
				return;
			}

			Log.LogDebug0(t.ToString());
		}

		#endregion
	}
}
