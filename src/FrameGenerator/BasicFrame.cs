namespace BSL_Tools.FrameGenerator
{
    /// <summary>
    /// Defines frames for either LIN or UART
    /// </summary>
    public class BasicFrame
    {
        /// <summary>
        /// Defines frame types
        /// </summary>
        public enum FrameType: int
        {
            /// <summary>
            /// Default type of frames
            /// </summary>
            Publisher = 0,
            /// <summary>
            /// i.e. sent by target
            /// </summary>
            Subscriber,
            /// <summary>
            /// FastLinSwitch instruction (LIN only)
            /// </summary>
            FastLinSwitch,
            /// <summary>
            /// only valid for UART
            /// </summary>
            PublisherOnly,
            /// <summary>
            /// only valid for UART
            /// </summary>
            Reset,
            /// <summary>
            /// Repeat control commands only
            /// </summary>
            RepeatControl,
            /// <summary>
            /// the stick's own instruction frames (LIN only)
            /// </summary>
            Special
        }

        /// <summary>
        /// LIN/UART delay
        /// </summary>
        public enum DelayTime: int
        {
            /// <summary>
            /// standard delay, minimum
            /// </summary>
            NoDelay = 0,
            /// <summary>
            /// Delay 100 usec - 1 msec
            /// </summary>
            Max1Ms,
            /// <summary>
            /// Delay 1-10 msec
            /// </summary>
            Max10Ms,
            /// <summary>
            /// Delay 10-20 msec
            /// </summary>
            Max20Ms,
            /// <summary>
            /// Delay 20-30 msec
            /// </summary>
            Max30Ms,
            /// <summary>
            /// Delay 30-50 msec
            /// </summary>
            Max50Ms,
            /// <summary>
            /// Delay 50-200 msec
            /// </summary>
            Max200Ms,
            /// <summary>
            /// 100 msec, i.e. the 50-200 msec slot
            /// </summary>
            Max100Ms = Max200Ms,
            /// <summary>
            /// Delay up to max. 300 msec
            /// </summary>
            Max300Ms
        }
        
        /// <summary>
        /// Interface types
        /// </summary>
        public enum InterfaceType: int
        {
            /// <summary>
            /// LIN interface
            /// </summary>
            Lin = 0,
            /// <summary>
            /// UART interface
            /// </summary>
            Uart
        }
        #region // LIN specifics
        /// <summary>
        /// Define Ack, Header, Data and Eot for LIN use
        /// </summary>
        public const byte LinHeader = 0;
        public const byte LinData = 1;
        public const byte LinEot = 2;
        public const byte LinAck = 0x55;
        public const byte LinBlockTypeError = 0xFF;
        public const byte LinChecksumError = 0xFE;
        public const byte LinProtectionError = 0xFD;
        public const byte LinTimeout = 0xF7;
        public const byte LinGenericError = 0xEF;
        public const byte LinVerifyError = 0xC0;

        public const byte LinFrameSize = 7;
        #endregion
        #region // generic definitions

        public const byte PlaceHolder = 0xFF;

        /// <summary>
        /// This property is set to true when frame is sent by subscriber 
        /// and its result (i.e. value or error code) is checked to be ACK ot not.
        /// </summary>
        public bool CheckAck { get; set; }
#endregion
#region // external interface
        public InterfaceType Type { get {return Typ; } }
        public FrameType FType { get { return FrameTypeFlag; } }
        public DelayTime Delay { get { return DelayFlag; } set { DelayFlag = value; } }
#endregion
        protected readonly InterfaceType Typ;
        protected readonly FrameType FrameTypeFlag;
        protected DelayTime DelayFlag;
        /// <summary>
        /// byte array with values
        /// </summary>
        public byte[] Data;

        /// <summary>
        /// Base class for LIN and UART frames
        /// </summary>
        /// <param name="typ">communication interface</param>
        /// <param name="dir">frame direction (subscriber/publisher/...)</param>
        protected BasicFrame(InterfaceType typ, FrameType dir)
        {
            Typ = typ;
            FrameTypeFlag = dir;
            Data = null;
            DelayFlag = DelayTime.NoDelay;
            CheckAck = false;
        }

        /// <summary>
        /// return string for performed operation
        /// </summary>
        public static string GetAnswer(byte ans)
        {
            switch (ans)
            {
                case LinAck:
                    return "success";
                case LinBlockTypeError:
                    return "Block Type Error";
                case LinChecksumError:
                    return "checksum error";
                case LinProtectionError:
                    return "protection error";
                case 0xFC:      // not yet in LIN
                    return "address error";
                case 0xFB:      // not yet in LIN
                    return "erase error";
                case 0xFA:     //  not yet in LIN
                    return "programming error";
                case 0xF9:      // not yet in LIN
                    return "verification error";
                case 0xF8:      // not yet in LIN
                    return "protection error";
                case 0xF6:      // not yet in LIN
                    return "data block error";
                case 0xF5:      // not yet in LIN
                    return "CRC error";
                case LinGenericError:
                    return "generic fault";
                case LinTimeout:
                    return "missing target answer";
                case 0xCC:          // not yet in LIN
                    return "timeout";
                case LinVerifyError:
                    return "hex file verify error";
                default:
                    return "unknown error (0x" + ans.ToString("X2") + ")";
            }
        }
    }
}
