namespace BSL_Tools.FrameGenerator
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using static BasicFrame;

    /// <summary>
    /// Represent a single UART frame
    /// </summary>
    public class UartFrame : BasicFrame
    {
        /// <summary>
        /// number of bytes expected  as response
        /// </summary>
        public uint ResponseLength{ get; set; }

        /// <summary>
        /// frame generator constructor
        /// </summary>
        /// <param name="dir">direction to target</param>
        public UartFrame(FrameType dir) : base(InterfaceType.Uart, dir)
        {
            ResponseLength = 0;
        }
    }

    /// <summary>
    /// UART frame manager
    /// </summary>
    public class UartFrameGenerator : FrameGenerator
    {
        /// <summary>
        /// device constructor
        /// </summary>
        public UartFrameGenerator()
            : base(InterfaceType.Uart)
        {
            UartFrames = new ObservableCollection<UartFrame>();
        }

        /// <summary>
        /// Add a frame at the end of the driver list of UART frames (Publisher/PublisherOnly/Reset type only)
        /// </summary>
        /// <param name="dir">Publisher, PublisherOnly or Reset</param>
        /// <param name="data">frame data</param>
        /// <param name="delay">frame delay</param>
        /// <param name="check">True if checking the response</param>
        /// <returns>total number of frames so far</returns>
        public override int AddFrame(FrameType dir, byte[] data, DelayTime delay, bool check = false)
        {
            UartFrame uartFrame = new UartFrame(dir) { Data = data, Delay = delay, CheckAck = check };

            UartFrames.Add(uartFrame);
            return UartFrames.Count;
        }

        /// <summary>
        /// Add frame to frame list (Publisher type only)
        /// </summary>
        /// <param name="dir">publisher only</param>
        /// <param name="data">command bytes</param>
        /// <param name="delay">frame delay</param>
        /// <param name="responseLength">expected response length from target</param>
        /// <param name="check">Check result if successful</param>
        /// <returns>number of frames defined so far</returns>
        public int AddFrame(FrameType dir, byte[] data, DelayTime delay, byte responseLength, bool check = false)
        {
            UartFrame uartFrame = new UartFrame(dir)
                                      {
                                          Data               = data,
                                          Delay              = delay,
                                          ResponseLength     = responseLength,
                                          CheckAck           = check
                                      };
            UartFrames.Add(uartFrame);
            return UartFrames.Count;
        }

        /// <summary>
        /// Add frame to frame list (Subscriber type only)
        /// </summary>
        /// <param name="delay">data response delay</param>
        /// <param name="responseLength">expected response length</param>
        /// <param name="check">Check result if successful</param>
        /// <returns>total number of frames defined so far</returns>
        public int AddResponseFrame(DelayTime delay, byte responseLength, bool check = true)
        {
            UartFrame uartFrame = new UartFrame(FrameType.Subscriber)
                                      {
                                         Delay              = delay,
                                         ResponseLength     = responseLength,
                                         CheckAck           = check
                                     };
            uartFrame.Data = new byte[responseLength];
            for (int i = 0; i < responseLength; i++ )
            {
                uartFrame.Data[i] = 0xCC;
            }
            UartFrames.Add(uartFrame);
            return UartFrames.Count;
        }

        /// <summary>
        /// create command stream for frame descriptor load
        /// </summary>
        /// <param name="startIndex">start frame index</param>
        /// <param name="count">number of frames to be loaded</param>
        /// <returns>list of control bytes for frame descriptors to be loaded</returns>
        public byte[] GetFrameDescriptors(int startIndex, int count)
        {
            byte[] frameDesc = new byte[3 * count];
            bool responseExpected = false;
            int offset = 0;

            for (int i = 0; i < count; i ++)
            {
                frameDesc[offset] = (byte) UartFrames[startIndex + i].Delay;

                switch (UartFrames[startIndex + i].FType)
                {
                    case FrameType.Subscriber:
                        frameDesc[offset] |= 0x80;
                        if (responseExpected)
                        {
                            frameDesc[offset] |= 0x40;
                        }
                        responseExpected = false;
                        break;

                    case FrameType.PublisherOnly:
                        frameDesc[offset] |= 0x30;
                        responseExpected = false;
                        break;

                    case FrameType.Reset:
                        frameDesc[offset] |= 0x10;
                        responseExpected = false;
                        break;

                    case FrameType.RepeatControl:
                        frameDesc[offset] |= 0x50;
                        responseExpected = false;
                        break;
                }

                offset++;
                if (UartFrames[startIndex + i].FType == FrameType.Subscriber)
                {
                    frameDesc[offset++] = 0;
                    frameDesc[offset++] = (byte)UartFrames[startIndex + i].Data.Length;
                }
                else
                {
                    frameDesc[offset++] = (byte)UartFrames[startIndex + i].Data.Length;
                    frameDesc[offset++] = (byte)UartFrames[startIndex + i].ResponseLength;
                    if (UartFrames[startIndex + i].ResponseLength != 0)
                    {
                        responseExpected = true;
                    }
                }
            }

            return frameDesc;
        }

        /// <summary>
        /// Query list of frames data (concatenate frames of same type)
        /// </summary>
        /// <param name="start">index of first frame</param>
        /// <param name="count">number of frames in request</param>
        /// <returns>frames data</returns>
        public byte[] GetFrameData(int start, int count)
        {
            if (start + count > UartFrames.Count)
            {
                throw new ArgumentException();
            }

            int txSize = 0;
            for (int i = 0; i < count; i++)
            {
                txSize += UartFrames[start + i].Data.Length;
            }
            byte[] txDat = new byte[txSize];

            int offset = 0;
            for (int i = 0; i < count; i ++)
            {
                UartFrames[start + i].Data.CopyTo(txDat, offset);
                offset += UartFrames[start + i].Data.Length;
            }

            return txDat;
        }

        /// <summary>
        /// Retrieves index of Subscriber frames
        /// </summary>
        /// <returns> list with all subscriber indexes from frame descriptor list</returns>
        public byte[] GetSubscribers()
        {
            int count = UartFrames.Count(uartFrame => uartFrame.FType == FrameType.Subscriber);
            byte[] subscribers = new byte[count];
            int index = 0;
            for (byte i = 0; i < UartFrames.Count; i++)
            {
                if (UartFrames[i].FType == FrameType.Subscriber)
                {
                    subscribers[index++] = i;
                }
            }

            return subscribers;
        }

        /// <summary>
        /// Query frame length 
        /// </summary>
        /// <param name="index">of frame to be queried</param>
        /// <returns>data length</returns>
        public int GetFrameLength(int index)
        {
            if (index < UartFrames.Count)
            {
                return UartFrames[index].Data.Length;
            }

            return -1;
        }

        /// <summary>
        /// Copies received data to frame data (overwrites initial values with results)
        /// </summary>
        /// <param name="startIndex">start frame</param>
        /// <param name="answer">byte array with values</param>
        public void LoadGetFrameAnswer(int startIndex, byte[] answer)
        {
            int offset = 0;

            while (offset < answer.Length)
            {
                if (UartFrames[startIndex].FType == FrameType.Subscriber)
                {
                    for (int i = 0; i < UartFrames[startIndex].Data.Length; i++ )
                    {
                        if (offset < answer.Length)
                        {
                            UartFrames[startIndex].Data[i] = answer[offset];
                        }
                        else
                        {
                            UartFrames[startIndex].Data[i] = 0xCC;
                        }
                        offset++;
                    }
                }
                startIndex++;

                if (startIndex >= UartFrames.Count)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Load complete response 
        /// </summary>
        /// <param name="startIndex">pointer to response frame</param>
        /// <param name="answer">response bytes</param>
        public void LoadFrameAnswer(int startIndex, byte[] answer)
        {
            UartFrames[startIndex].Data = (byte[])answer.Clone();
        }

        /// <summary> 
        /// Check for next non-ACK response in frame list, among the responses added with check
        /// </summary>
        /// <returns>0x55: all successful, else result of first response not equal to ACK</returns>
        public override byte CheckSubscribers()
        {
            foreach (UartFrame frame in UartFrames)
            {
                if (frame.FType == FrameType.Subscriber && frame.CheckAck)
                {
                    if (frame.Data == null)
                    {
                        return 0;
                    }
                    if (!IsAck(frame.Data[0]))
                    {
                        return frame.Data[0];
                    }
                }
            }

            return LinAck;
        }

        /// <summary>
        /// Check if next response is an ACK
        /// </summary>
        /// <param name="b">byte to check</param>
        /// <returns>true if acknowledge</returns>
        static bool IsAck(byte b)
        {
            return (b == LinAck);
        }

    }
}
