namespace BSL_Tools.FrameGenerator
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Linq;
    using static BasicFrame;

    /// <summary>
    /// Represent a single LIN frame
    /// </summary>
    public class LinFrame : BasicFrame
    {
        /// <summary>
        /// LIN frame constructor
        /// </summary>
        /// <param name="dir">frame direction</param>
        public LinFrame(FrameType dir) : base(InterfaceType.Lin, dir)
        {
        }
    }

    /// <summary>
    /// LIN frame manager
    /// </summary>
    public class LinFrameGenerator : FrameGenerator
    {
        /// <summary>
        /// maximum number of entries allowed (7 or 8 frames can be loaded in a single USB command)
        /// </summary>
        public const byte MaxLinFrames = 8;

        /// <summary>
        /// device constructor
        /// </summary>
        public LinFrameGenerator()
            : base(InterfaceType.Lin)
        {
            LinFrames = new ObservableCollection<LinFrame>();
        }

        /// <summary>
        /// Add frame to the driver list of LIN frames
        /// </summary>
        /// <param name="dir">frame direction </param>
        /// <param name="data">frame data </param>
        /// <param name="delay">frame delay</param>
        /// <param name="check">Check for ACK (if subscriber)</param>
        /// <returns>total number of frames stored</returns>
        public override int AddFrame(FrameType dir, byte[] data, DelayTime delay, bool check = false)
        {
            LinFrame linFrame = new LinFrame(dir) { Data = data, Delay = delay, CheckAck = check };
            LinFrames.Add(linFrame);
            return LinFrames.Count;
        }

        /// <summary>
        /// create command stream for frame descriptor load 
        /// </summary>
        /// <returns>list of control bytes for frame descriptors to be loaded</returns>
        public byte[] GetFrameDescriptors()
        {
            byte[] frameDesc = new byte[LinFrames.Count];
            int index = 0;
            foreach (LinFrame item in LinFrames)
            {
                frameDesc[index] = (byte)item.Delay;
                switch (item.FType)
                {
                    case FrameType.Subscriber:
                        frameDesc[index++] |= 0x80;
                        break;
                    case FrameType.FastLinSwitch:
                        frameDesc[index++] |= 0x20;
                        break;
                    case FrameType.PublisherOnly:
                        frameDesc[index++] |= 0x40;
                        break;
                    case FrameType.Reset:
                        frameDesc[index++] |= 0x10;
                        break;
                    default:
                        index++;
                        break;
                }
            }

            return frameDesc;
        }

        /// <summary>
        /// Retrieves index of Subscriber frames
        /// </summary>
        /// <returns> list with all subscriber indexes from frame descriptor list</returns>
        public byte[] GetSubscribers()
        {
            int count = LinFrames.Count(linFrame => linFrame.FType == FrameType.Subscriber);
            byte[] subscribers = new byte[count];
            int index = 0;
            for (byte i = 0; i < LinFrames.Count; i ++)
            {
                if (LinFrames[i].FType == FrameType.Subscriber)
                {
                    subscribers[index++] = i;
                }
            }

            return subscribers;
        }

        /// <summary>
        /// Query list of frames data 
        /// </summary>
        /// <param name="start">index of first frame</param>
        /// <param name="count">number of frames in request</param>
        /// <returns>frames data</returns>
        public byte[] GetFrameData(int start, int count)
        {
            if ((count > LinFrameSize) || (start + count > LinFrames.Count))
            {
                throw new ArgumentException();
            }
            byte[] frames = new byte[count * LinFrameSize];

            for (int i = 0; i < count; i++)
            {
                LinFrames[start + i].Data.CopyTo(frames, (i * LinFrameSize));
            }
            return frames;
        }

        /// <summary>
        /// copies received data to frame data (overwrites initial values with results)
        /// </summary>
        /// <param name="start">start frame</param>
        /// <param name="answer">byte array with values</param>
        public void LoadGetFrameAnswer(int start, byte[] answer)
        {
            int i = 0;
            int missing = 0;
            int offset = 0;

            while (offset < answer.Length)
            {
                if (i == LinFrames.Count)
                {
                    Trace.WriteLine("LoadGetFrameAnswer()  " + offset + " frames loaded (" + answer[2] + ")");
                    return;
                }

                if (LinFrames[i].FType == FrameType.Subscriber)
                {
                    if (missing < start)    // skip initial frames
                    {
                        missing++;
                    }
                    else
                    {
                        for (int c = 0; c < LinFrames[i].Data.Length; c++)
                        {
                            LinFrames[i].Data[c] = answer[offset];
                            offset++;
                        }
                    }
                }
                i++;
            }
        }

        /// <summary> 
        /// Check for next non-ACK response in frame list
        /// </summary>
        /// <returns>0x55: all successful, else returns error code</returns>
        public override byte CheckSubscribers()
        {
            foreach (LinFrame frame in LinFrames)
            {
                if ((frame.FType == FrameType.Subscriber) && frame.CheckAck)
                {
                    byte ack = frame.Data[0];
                    if (ack != LinAck)
                    {
                        return ack;
                    }
                }
            }
            return LinAck;
        }
    }
}
