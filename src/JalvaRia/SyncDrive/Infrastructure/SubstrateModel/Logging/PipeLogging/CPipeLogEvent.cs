/*
 * Represents one trace event sent over a named pipe and encodes it into a fixed-size byte block
 * laid out like StEvent. The constructor records the id, component, severity, text and current
 * local time. Buffer builds the bytes on first read and caches them, so PipeLogger can write the
 * same event, or resend it after buffering, without encoding it again. Strings go in as UTF-16
 * characters with no length prefix, in a zero-filled array, so unused space stays zero.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging.PipeLogging
{
    public class CPipeLogEvent
    {
        public const int COMPONENT_LENGTH = 10;
        public const int TRACE_TEXT_LENGTH = 2000;
        /// <summary>
        /// StEvent fixes the offsets: ID at 0, the 11-character component at 4, then, after padding
        /// to a 4-byte boundary, iSeverity at 28, Time at 32 and the 2001-character text at 48.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        unsafe public struct StEvent
        {
            public int ID;
            
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr,
                       SizeConst = CPipeLogEvent.COMPONENT_LENGTH * 2 + 2)] 
                unsafe public fixed char szComponent[CPipeLogEvent.COMPONENT_LENGTH + 1];

            public int iSeverity;
            public SystemTime Time;

            // the + 2 is a length field of 2 WCHAR's
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr,
                SizeConst = CPipeLogEvent.TRACE_TEXT_LENGTH*2+2)] 
                unsafe public fixed Char szText[CPipeLogEvent.TRACE_TEXT_LENGTH + 1];

            
        }

        /// <summary>
        /// Same field order as the Win32 SYSTEMTIME: eight 16-bit values, 16 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SystemTime
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        };




        protected int _ID;

        protected string _sComponent;

        protected Severity _eSeverity;

        protected DateTime _oTime;


        protected string _sText;

        public int ID
        {
            get { return this._ID; }
        }

        public CPipeLogEvent(int iID, string sComponent, Severity eSeverity, string sText)
        {
            this._ID = iID;
            this._sComponent = sComponent;
            this._eSeverity = eSeverity;
            this._sText = sText;
            // The time is taken here, not when Buffer is first read, so an event queued for later
            // sending keeps its original timestamp.
            this._oTime = DateTime.Now;
        }

        public string Component
        {
            get { return this._sComponent; }
        }
        public Severity Severity
        {
            get { return this._eSeverity; }
        }
        public DateTime Time
        {
            get { return this._oTime; }
        }
        public string Text
        {
            get { return this._sText; }
        }

        protected byte[] _Buffer;

        unsafe public byte[] Buffer
        {

            get
            {
                if (_Buffer == null)
                {
                    // The block length comes from the struct size, so every event is the same size
                    // however short its text.
                    _Buffer = new byte[sizeof(CPipeLogEvent.StEvent)];
                    System.IO.MemoryStream stream = new System.IO.MemoryStream(_Buffer);

                    System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.Unicode);

                    writer.Write(this._ID);
                    writer.Write(this._sComponent.ToCharArray());
                    // Seeking to 28 skips unused component space; with component DV, 4 bytes of ID
                    // and 4 bytes of characters leave the writer at 8, and bytes 8 to 27 stay
                    // zero.
                    writer.Seek(28, System.IO.SeekOrigin.Begin);
                    writer.Write((int)this._eSeverity);
                    writer.Write((UInt16)this._oTime.Year);
                    writer.Write((UInt16)this._oTime.Month);
                    // DayOfWeek converts to 0 for Sunday through 6 for Saturday.
                    writer.Write((UInt16)this._oTime.DayOfWeek);
                    writer.Write((UInt16)this._oTime.Day);
                    writer.Write((UInt16)this._oTime.Hour);
                    writer.Write((UInt16)this._oTime.Minute);
                    writer.Write((UInt16)this._oTime.Second);
                    writer.Write((UInt16)this._oTime.Millisecond);


                    // Text over 2000 characters is cut to its first 2000, so the last of the 2001
                    // slots stays zero; for example, 2500 characters write 4000 bytes.
                    if (this._sText.Length > CPipeLogEvent.TRACE_TEXT_LENGTH)
                    {

                        writer.Write(this._sText.Substring(0, CPipeLogEvent.TRACE_TEXT_LENGTH).ToCharArray());
                    }
                    else
                    {
                        writer.Write(this._sText.ToCharArray());
                    }
                }

                return _Buffer;
            }
        }
    }
}
