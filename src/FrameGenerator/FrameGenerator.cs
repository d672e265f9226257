namespace BSL_Tools.FrameGenerator
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// Base class for frame groups
    /// </summary>
    public class FrameGenerator
    {
        /// <summary>
        /// list of LIN frames
        /// </summary>
        protected ObservableCollection<LinFrame> LinFrames;
        /// <summary>
        /// list of UART frames
        /// </summary>
        protected ObservableCollection<UartFrame> UartFrames;

        /// <summary>
        /// interface type
        /// </summary>
        private BasicFrame.InterfaceType _type;

        /// <summary>
        /// Query number of frames defined so far.
        /// </summary>
        public int FrameCount { get { return _type == BasicFrame.InterfaceType.Lin ? LinFrames.Count : UartFrames.Count; } }

        /// <summary>
        /// device constructor
        /// </summary>
        /// <param name="type">LIN|UART</param>
        public FrameGenerator(BasicFrame.InterfaceType type)
        {
            _type = type;
            LinFrames = null;
            UartFrames = null;
        }

        /// <summary>
        /// clean up frame list
        /// </summary>
        public void Reset()
        {
            if (LinFrames != null)
            {
                LinFrames.Clear();
            }

            if (UartFrames != null)
            {
                UartFrames.Clear();
            }
        }

        /// <summary>
        /// Add frame to list
        /// </summary>
        /// <param name="dir">frame direction (Publisher/Subscriber)</param>
        /// <param name="data">frame data</param>
        /// <param name="delay">delay before next frame</param>
        /// <param name="check">Check for ACK if this is a subscriber frame</param>
        /// <returns>number of frames so far</returns>
        public virtual int AddFrame(BasicFrame.FrameType dir, byte[] data, BasicFrame.DelayTime delay, bool check = false)
        {
            return 0;
        }

        /// <summary>
        /// check for receipt of all responses
        /// </summary>
        public virtual byte CheckSubscribers()
        {
            return 0xFF;
        }
    }
}
