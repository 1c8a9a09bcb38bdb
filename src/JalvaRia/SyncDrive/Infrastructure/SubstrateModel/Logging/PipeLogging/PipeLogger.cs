using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging.PipeLogging
{
    /// <summary>
    /// The PipeLogger provides the same API as the tracelog.dll Over a pipe to the Tracelog.exe 
    /// if the TraceLog.exe is missing it fails silently.
    /// </summary>
    public class PipeLogger : IDisposable
    {
        /// <summary>
        /// Holds the event ID which is auto incremented
        /// </summary>
        protected int _iID = 0;

        /// <summary>
        /// Default component ID name
        /// </summary>
        public const string DEFAULT_COMPONENT = "DV";

        /// <summary>
        /// To enable override default component ID
        /// </summary>
        protected string _sComponent;


        /// <summary>
        /// To override the current Component ID
        /// </summary>
        public string Component
        {
            get { return _sComponent; }
            set { _sComponent = value; }
        }

        /// <summary>
        /// Holds the currently opened pipe
        /// </summary>
        public NamedPipeClientStream _oPipe;

        /// <summary>
        /// Holds the events to be sent if the TraceLog.exe isn't connected
        /// </summary>
        public List <CPipeLogEvent> _Events;


        public PipeLogger(string sComponentName)
        {
			_iHighWatermark = 10;
			_Events = new List<CPipeLogEvent>();
            _sComponent = sComponentName;
        }

        public PipeLogger()
        {
			_iHighWatermark = 10;
			_Events = new List<CPipeLogEvent>();
            _sComponent = "DV";
        }


		protected int _iHighWatermark;

		public int HighWatermark
		{
			get { return _iHighWatermark; }
			set { _iHighWatermark = value; }
		}


        /// <summary>
        /// Holds the current Connected state
        /// </summary>
        private bool _fConnected;


        public int Flush()
        {
            int iCount = 0;
            try
            {
                while (_Events.Count > 0)
                {
                    _oPipe.Write(_Events[0].Buffer, 0, _Events[0].Buffer.GetLength(0));
                    _Events.RemoveAt(0);
                    iCount++;
                }
            }
            catch (IOException e)
            {
                Disconnect();
                System.Diagnostics.Debug.Print(e.Message);
            }

            return iCount;
        }

        public void LogEvent(Severity eSeverity, string sText)
        {
            CPipeLogEvent oEvent = new CPipeLogEvent( _iID++, _sComponent, eSeverity, sText);
            try
            {
                if (Connect(_sName, _sServer))
                {
                    _oPipe.Write(oEvent.Buffer, 0, oEvent.Buffer.GetLength(0));
                    Flush();
                }
                else
                {
                    this.BufferEvent(oEvent);
                }
            }
            catch (IOException e)
            {
                System.Diagnostics.Debug.WriteLine(e.ToString());
                Disconnect();
                this.BufferEvent(oEvent);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.ToString());
                Disconnect();
                this.BufferEvent(oEvent);
            }
        }

        protected void BufferEvent(CPipeLogEvent oEvent)
        {
            if (_Events.Count > 1000)
            {
                _Events.RemoveAt(0);
            }

            _Events.Add(oEvent);
        }



        /// <summary>
        /// Holds the pipe name and server
        /// These are required for reconnection attempts
        /// </summary>
        protected string _sName;
        protected string _sServer;


        public string Name
        {
            get { return _sName; }
        }

        public string Server
        {
            get { return _sServer; }
        }

        public bool Connect(string sName, string sServer)
        {
            try
            {
                if (!_fConnected)
                {
                    _sName = sName;
                    _sServer = sServer;
                    _oPipe = new NamedPipeClientStream(sServer, sName, PipeDirection.Out, PipeOptions.WriteThrough);
                    _oPipe.Connect(10);
                    _fConnected = _oPipe.IsConnected;
                }
            }
            catch (Exception e)
            {
                if (!(e is TimeoutException))
                {
                    System.Diagnostics.Debug.Print(e.Message);
                }
            }

            return _fConnected;
        }

        public void Disconnect()
        {
            if (_fConnected)
            {
                _oPipe.Close();
                _fConnected = false;
            }
        }


        public void Dispose()
        {
            if (_fConnected)
                Flush();
            Disconnect();
        }

        public bool Connected
        {
            get { return _fConnected; }
        }

    }
}
