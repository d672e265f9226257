/*
 * Loads an Intel hex text file into an NvmContent memory image and writes binary data back out as
 * hex records. Load calls ReadFile to collect the record lines, ScanFile to find the address
 * range, then widens that range to the alignment, allocates the image and lets CreateImage write
 * the data records into it. The four-byte _nacNad array holds two value/complement pairs; for
 * NvmContentWithNacNad it is kept in sync with the last four bytes of NVM whenever the image
 * reaches that address. Changing Type discards the image, so Load or CreateFile must run again
 * before reading data.
 */
namespace BSL_Tools
{
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;

using static AppComponents;

	/// <summary>
	/// Contains contents from an Intel hex text file 
	/// </summary>
	/// <remarks>
	///	Class to store cotents from a Intel hex formatted text file and helpers to
	///	allow programming this data to an External Device.
	/// </remarks>
	public class HexFile 
	{
		/// <summary>
		/// Define the type of content to be loaded from file
		/// </summary>
        public enum ContentType
        {
            /// <summary>
            /// RamContent skips the RAM/NVM range check in Load, XmcContent uses 0x4000-byte
            /// allocation units and the flash start check, and NvmContentWithNacNad stretches the
            /// image to the end of NVM so the NAC/NAD bytes exist.
            /// </summary>
            RamContent = 0,
            XmcContent,
            NvmContent,
            NvmContentWithNacNad
        };

        /// <summary>
        /// memory image
        /// </summary>
        private NvmContent _nvm;

        /// <summary>
        /// true if image has been created from file
        /// </summary>
        private bool _loaded;

        /// <summary>
        /// record lines read from file
        /// </summary>
        private List<string> _hexLines;

        /// <summary>
        /// Set by ScanFile from start-segment or start-linear records; it stays UInt32.MaxValue
        /// when the file has neither.
        /// </summary>
        private UInt32 _startAddress;
        /// <summary>
        /// Both bounds are inclusive: ScanFile stores the last data byte's address, and Load then
        /// ORs in the alignment mask, so HighestAddress is the last address in range.
        /// </summary>
        private UInt32 _lowestAddress;
        private UInt32 _highestAddress;

        private ContentType _type = ContentType.NvmContentWithNacNad;
        private uint _alignment = 128;
        /// <summary>
        /// Bytes 0 and 2 hold the NAC and NAD values; bytes 1 and 3 always hold their bitwise
        /// complements, recomputed by UpdateNacNad, Load and CheckForNacNad.
        /// </summary>
        private byte[] _nacNad = new byte[] { 0x7F, 0x80, 0x7F, 0x80 };

		/// <summary>
		/// Contents type
		/// </summary>
		public ContentType Type
		{
			get { return _type; }
			set
			{
                // Setting the same type keeps the current image; any other value drops it, so
                // IsLoaded turns false and GetData returns null until the next Load.
                if (value != _type)
                {
                    _type = value;
                    _nvm = null;
                    _loaded = false;
                }
			}
		}

        /// <summary>
        /// Complete path and filename of hex file 
        /// </summary>
        public string Name{ get; set; }

        public byte PlaceHolder { get; set; }
        
        /// <summary>
        /// starting address for content
        /// </summary>
        public UInt32 LowestAddress
		{
			get { return _lowestAddress; }
		}

        /// <summary>
        /// last address, first address out of range
        /// </summary>
        public UInt32 HighestAddress
        {
            get { return _highestAddress; }
        }

		/// <summary>
		/// Error description from last operation
		/// </summary>
		public string LastErrorText {get; set;}

        /// <summary>
        /// True if file has been loaded and content available in image.
        /// </summary>
        public bool IsLoaded { get { return _loaded; } }

        /// <summary>
        /// Access to NAC value
        /// </summary>
        public byte Nac
        {
            get { return _nacNad[0]; }
            set
            {
                // The image is only updated for NvmContentWithNacNad; UpdateNacNad also refreshes
                // the complement byte and writes only when the range ends at the last NVM byte.
                _nacNad[0] = value;
                if (_type == ContentType.NvmContentWithNacNad)
                {
                    UpdateNacNad();
                }
            }
        }

        /// <summary>
        /// Access to NAD Value
        /// </summary>
        public byte Nad
        {
            get { return _nacNad[2]; }
            set
            {
                _nacNad[2] = value;
                if (_type == ContentType.NvmContentWithNacNad)
                {
                    UpdateNacNad();
                }
            }
        }

        /// <summary>
        /// Check if address is aligned and correct if misformed alignment
        /// </summary>
        public uint Alignment
        {
            get { return _alignment; }
            set
            {
                // Counts set bits to accept only powers of two, because Load uses Alignment-1 as a
                // bit mask. For example 96 (two bits set) and 0 (no bits) are ignored and the
                // previous value stays.
                uint t = value;
                uint bitcount = 0;
                for (; t != 0; t >>= 1)
                {
                    bitcount += (t & 1);
                }
                if (bitcount == 1)
                {
                    _alignment = value;
                }
            }
        }

        /// <summary>
        /// class constructor
        /// </summary>
        public HexFile()
        {
            Name = null;
            PlaceHolder = 0x00;
            _loaded = false;
            // Goes through the setter, so the value is checked like any later assignment.
            Alignment = 128;
        }

        /// <summary>
        /// create a new image based on given size
        /// </summary>
        /// <param name="start">start address of new image</param>
        /// <param name="size">length of new image</param>
        public void CreateFile(UInt32 start, UInt32 size)
        {
            _nvm = new NvmContent();
            UInt32 lowAddr, highAddr;
            
            // Rounds the range out to 256-byte boundaries and counts 0x4000-byte units, rounded up
            // (64 × 256 = 0x4000). Example: start 0x10000100, size 0x300 gives high 0x100003FF and
            // (0x2FF + 0x3FFF) / 0x4000 = 1 unit.
            if (_type == ContentType.XmcContent)
            {
                lowAddr  = start & 0xFFFFFF00;
                highAddr = (start + size - 1) | 0xFF;
                _nvm.Allocate(lowAddr, (highAddr - lowAddr + 0x4000 - 1) / 0x4000, 64, 256, PlaceHolder); 
            }
            else
            {
                // Same rounding with 4 KiB units (32 × 128 = 0x1000). Example: start 0x11001234,
                // size 0x10 gives low 0x11001000, high 0x11001FFF and (0xFFF + 0xFFF) / 0x1000 = 1
                // unit.
                lowAddr  = start & 0xFFFFF000;
                highAddr = (start + size - 1) | 0xFFF;
                _nvm.Allocate(lowAddr, (highAddr - lowAddr + 0x1000 - 1) / 0x1000, 32, 128, PlaceHolder); 
            }
        }

        /// <summary>
        /// update image with given data bytes
        /// </summary>
        /// <param name="address">start address</param>
        /// <param name="data">byte stream for image update</param>
        /// <returns>true if content has been updated</returns>
        public bool SetData(UInt32 address, byte[] data)
        {
            // _nvm is null until CreateFile or Load has run, and after a Type change, so calling
            // this earlier throws a NullReferenceException.
            return _nvm.Write(address, data); 
        }

        /// <summary>
        /// Query requested bytes
        /// </summary>
        public byte[] GetData(UInt32 address, UInt32 length)
        {
            // Only Load sets _loaded, so an image built with CreateFile and SetData returns null
            // here.
            if (_loaded)
            {
                return _nvm.Read(address, length);
            }
            return null;
        }

        /// <summary>
        /// Load and decode file
        /// </summary>
        /// <returns> true if successfull otherwise LastErrorText is set</returns>
        public bool Load()
        {
            // Each load starts from the default NAC/NAD pair with derived complements; CreateImage
            // may later replace them with the bytes found in the file.
            LastErrorText = "";
            _loaded = false;
            _nacNad[0] = 0x7F;
            _nacNad[1] = (byte)~_nacNad[0];
            _nacNad[2] = 0x7F;
            _nacNad[3] = (byte)~_nacNad[2];
            _hexLines  = new List<string>(5000);

            _nvm       = new NvmContent();
            // Steps must run in this order: ScanFile needs the lines from ReadFile, and Allocate
            // needs the range from ScanFile before CreateImage writes into the image.
            if (Name == null || !File.Exists(Name))
            {
                LastErrorText = "invalid file name";
                return false;
            }

            if (!ReadFile())
            {
                return false;
            }

            if (!ScanFile())
            {
                return false;
            }

            // Widens the range to whole alignment blocks. Example with 128: lowest 0x11000034
            // becomes 0x11000000 and highest 0x110000A0 becomes 0x110000FF.
            UInt32 mask = Alignment-1;
            _lowestAddress &= ~mask;
            _highestAddress |= mask;

            if (_type == ContentType.XmcContent)
            {
                // Rejects images that start below the flash start or have an empty or inverted
                // range after alignment.
                if ( _lowestAddress < XmcCommander.FLASH_START ||
                    ( _lowestAddress >= _highestAddress))
                {
                    LastErrorText = "invalid address range (outside of flash)";
                    return false;
                }

                UInt32 lowAddr  = _lowestAddress & 0xFFFFFF00;
                UInt32 highAddr = _highestAddress | 0xFF;
                _nvm.Allocate(lowAddr, (highAddr - lowAddr + 0x4000 - 1) / 0x4000, 64, 256, PlaceHolder); 
            }
            else
            {
                if (_type != ContentType.RamContent)
                {
                    // && binds tighter than ||, so the load fails when the range lies in neither
                    // NVM nor RAM, or when lowest is not below highest.
                    if (!BslConfiguration.IsInNvm(_lowestAddress, _highestAddress) && !BslConfiguration.IsInRam(_lowestAddress, _highestAddress) || ( _lowestAddress >= _highestAddress))
                    {
                        LastErrorText = "invalid address range (outside of RAM and NVM)";
                        return false;
                    }
                }

                UInt32 lowAddr  = _lowestAddress & 0xFFFFF000;
                // For NvmContentWithNacNad images that start in NVM, allocation runs to the last
                // NVM byte so the NAC/NAD bytes in the final four addresses are part of the image.
                UInt32 highAddr = (_type == ContentType.NvmContentWithNacNad && _lowestAddress >= BslConfiguration.NvmStart ? BslConfiguration.NvmStart + BslConfiguration.NvmSize - 1 : _highestAddress) | 0xFFF;
                _nvm.Allocate(lowAddr, (highAddr - lowAddr + 0x1000 - 1) / 0x1000, 32, 128, PlaceHolder); 
            }

            if (!CreateImage())
            {
                return false;
            }

            _loaded = true;
            return true;
        }

        /// <summary>
        /// Decide type of content and determine nac, nad 
        /// </summary>
        public void CheckForNacNad()
        {
            // Reads from _nvm, so the image must already exist; it sets _type directly instead of
            // using the Type setter, so the loaded image is kept.
            if (BslConfiguration.IsInNvm(_lowestAddress, _highestAddress))
            {
                if (_highestAddress >= BslConfiguration.NvmStart + BslConfiguration.NvmSize - 1)
                {
                    _type = ContentType.NvmContentWithNacNad;
                    // Takes NAC and NAD from the last four NVM bytes but overwrites the stored
                    // complement bytes with freshly computed ones.
                    _nacNad = _nvm.Read(BslConfiguration.NvmStart + BslConfiguration.NvmSize - 4, 4);
                    _nacNad[1] = (byte)~_nacNad[0];
                    _nacNad[3] = (byte)~_nacNad[2];
                }
                else
                {
                    _type = ContentType.NvmContent;
                }
            }
        }

        /// <summary>
        /// Save occupied programming regions in hex file
        /// </summary>
        public bool Save(UInt32 start, byte[] binary)
        {
            LastErrorText = "";
            try
            {
                using StreamWriter sw = new StreamWriter(Name);
                // An extended linear address record is needed only when the upper 16 address bits
                // are non-zero; data records themselves carry just the low 16 bits.
                if (start > 0xFFFF)
                {
                    WriteExtAddressRecord(sw, start);
                }

                uint addr = start & 0xFFFF;
                int  i    = 0;
                while (i < binary.Length)
                {
                    // Records hold at most 16 data bytes and never cross a 64 KiB boundary,
                    // because the 16-bit record address cannot wrap.
                    uint length = (uint)(binary.Length - i);
                    if (length > 16)
                    {
                        length = 16;
                    }
                    if (addr + length > 0x10000)
                    {
                        length = 0x10000 - addr;
                    }

                    byte[] record = new byte[length + 4];
                    record[0] = (byte)length;
                    record[1] = (byte)(addr >> 8);
                    record[2] = (byte)(addr & 0xFF);
                    record[3] = 0;
                    for (int j = 0; j < length; j++)
                    {
                        record[j + 4] = binary[i++];
                    }
                    WriteRecord(sw, record);
                    addr += length;
                    // After a boundary, a new extended address record carries the next upper word.
                    // Example: start 0x1000FFF8 and 20 bytes give an 8-byte record at 0xFFF8, then
                    // record 0x1001, then the 12 remaining bytes from address 0.
                    if (addr >= 0x10000)
                    {
                        start += 0x10000;
                        addr -= 0x10000;
                        WriteExtAddressRecord(sw, start);
                    }
                }
                WriteEof(sw);
                sw.Close();
            }
            catch (Exception e)
            {
                // Any I/O failure is reported through LastErrorText and the return value instead
                // of being thrown.
                Trace.WriteLine("ERROR: cannot write hex file\n" + e.Message);
                LastErrorText = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Query requested bytes
        /// </summary>
        public NvmContent.NvmState GetPageState(UInt32 address)
        {
                // Depends on an image from Load or CreateFile; the state is whatever NvmContent
                // reports for that address.
                return _nvm.PageState(address);
        }


        /// <summary>
        /// Query requested bytes
        /// </summary>
        public NvmContent.NvmState GetSectorState(UInt32 address)
        {
            return _nvm.SectorState(address);
        }

        /// <summary>
        /// Write Eof to text stream
        /// </summary>
        void WriteEof(StreamWriter sw)
        {
            // Builds the standard end-of-file record; WriteRecord adds checksum FF, giving
            // ":00000001FF".
            byte[] record = new byte[4];
            record[0] = 0x00;
            record[1] = 0x00;
            record[2] = 0x00;
            record[3] = 0x01;
            WriteRecord(sw, record);
        }

        /// <summary>
        /// Write absolute address string to text stream
        /// </summary>
        void WriteExtAddressRecord(StreamWriter sw, uint addr)
        {
            // Length 2, address 0, type 04; the two data bytes are the upper 16 bits of the
            // address.
            byte[] record = new byte[6];
            record[0] = 0x02;
            record[1] = 0x00;
            record[2] = 0x00;
            record[3] = 0x04;
            record[4] = (byte)(addr >> 24);
            record[5] = (byte)(addr >> 16);
            WriteRecord(sw, record);
        }

        /// <summary>
        /// Write one hex text stream
        /// </summary>
        void WriteRecord(StreamWriter sw, byte[] record)
        {
            // The checksum is the two's complement of the byte sum. Example: EOF bytes sum to
            // 0x01, ~0x01 = 0xFE, plus 1 gives 0xFF.
            sw.Write(":");
            byte chksum = 0;
            foreach (byte b in record)
            {
                sw.Write(b.ToString("X2"));
                chksum += b;
            }
            chksum = (byte)~chksum;
            chksum += 1;
            sw.WriteLine(chksum.ToString("X2"));
        }

        /// <summary>
        /// convert data into image
        /// </summary>
        bool CreateImage()
        {
            // Moves _highestAddress to the NVM end first, so UpdateNacNad writes the default
            // NAC/NAD into the image before the data records; file data at those addresses then
            // overwrites them.
            if (_type == ContentType.NvmContentWithNacNad)
            {
                if (_lowestAddress >= BslConfiguration.NvmStart)
                {
                    _highestAddress = BslConfiguration.NvmStart + BslConfiguration.NvmSize - 1;
                }

                UpdateNacNad();
            }

            UInt32 addressHighWord = 0;
            try
            {
                foreach (string s in _hexLines)
                {
                    // Fixed field positions after the colon: count at index 1, address at 3, type
                    // at 7 and data from 9, two hex characters per byte.
                    UInt32 recordType        = CharToU8 (s, 7);
                    UInt32 addressLowWord    = CharToU16(s, 3);
                    UInt32 numDataBytes      = CharToU8(s, 1);

                    switch (recordType)
                    {
                        case 0: // data      
                            byte[] data = new byte[numDataBytes];
                            for (UInt32 i = 0; i < numDataBytes; i++)
                            {
                                data[i] = (byte) CharToU8(s, 9 + 2 * (int) i);
                            }
                            _nvm.Write(addressHighWord + addressLowWord, data);
                            break;

                        case 1:   // end of file
                            break;

                        case 2:   // ext  segment addr 
                            // A segment record's base is its value times 16; an extended linear
                            // record's base is its value shifted into the upper 16 bits. The base
                            // applies to all later data records.
                            addressHighWord = CharToU16(s, 9) << 4;
                            break;

                        case 3:  // start seg
                            break;

                        case 4:  // ext linear
                            addressHighWord = CharToU16(s, 9) << 16;
                            break;

                        case 5:  // start linear
                            break;

                    }
                }

                // Reads the last four NVM bytes back into _nacNad, so values written by the file
                // win over the defaults, including the stored complement bytes.
                if (_type == ContentType.NvmContentWithNacNad)
                {
                    if (_highestAddress == BslConfiguration.NvmStart + BslConfiguration.NvmSize - 1)
                    {
                        byte[] nacNad = _nvm.Read(BslConfiguration.NvmStart + BslConfiguration.NvmSize - 4, 4);
                        if (nacNad != null)
                        {
                            nacNad.CopyTo(_nacNad, 0);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: invalid hex record at address 0x" + addressHighWord.ToString("X8") + "\n" + e.Message);
                LastErrorText = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Update NAC NAD strings based on values contained in local variables
        /// </summary>
        void UpdateNacNad()
        {
            _nacNad[1] = (byte)~_nacNad[0];
            _nacNad[3] = (byte)~_nacNad[2];
            if (_nvm != null && _highestAddress == BslConfiguration.NvmStart + BslConfiguration.NvmSize - 1)
            {
                _nvm.Write(BslConfiguration.NvmStart + BslConfiguration.NvmSize - 4, _nacNad);
            }
        }

        /// <summary>
        /// Scan text stream and determine address range whithin hex file
        /// </summary>
        bool ScanFile()
        {
            // Runs once over the lines before any allocation; it only computes bounds and does not
            // touch the image.
            UInt32 addressHighWord = 0;
            _startAddress          = UInt32.MaxValue;
            _lowestAddress         = UInt32.MaxValue;
            _highestAddress        = 0;

            try
            {
                foreach (string s in _hexLines)
                {
                    UInt32 recordType = CharToU8(s, 7);
                    UInt32 addressLowWord = CharToU16(s, 3);
                    UInt32 numDataBytes = CharToU8(s, 1);
                    // Both ends start at the current base; non-data records leave the loop
                    // iteration through continue, so they never change the range.
                    UInt32 startSegmentAddr = addressHighWord;
                    UInt32 endSegmentAddr = addressHighWord;

                    switch (recordType)
                    {
                        case 0: // data      
                            startSegmentAddr += addressLowWord;
                            endSegmentAddr += addressLowWord + numDataBytes - 1;
                            break;

                        case 1:
                            continue;

                        case 2:   // ext  segment addr 
                            addressHighWord = CharToU16(s, 9) << 4;
                            continue;

                        case 3:  // start seg
                            // A start-segment address is segment × 16 plus offset.
                            _startAddress = (CharToU16(s, 9) << 4) + CharToU16(s, 13);
                            continue;

                        case 4:  // ext linear
                            addressHighWord = CharToU16(s, 9) << 16;
                            continue;

                        case 5:  // start linear
                            _startAddress = CharToU16(s, 9) << 16;
                            continue;

                        // Any record type above 5 makes the whole load fail.
                        default:
                            LastErrorText = "ERROR: invalid hex record " + s;
                            Trace.WriteLine(LastErrorText);
                            return false;
                    }

                    if (startSegmentAddr < _lowestAddress)
                    {
                        _lowestAddress = startSegmentAddr;
                    }
                    if (endSegmentAddr > _highestAddress)
                    {
                        _highestAddress = endSegmentAddr;
                    }
                }
                Trace.WriteLine("Scan result 0x" + _lowestAddress.ToString("X8") + " - 0x" + HighestAddress.ToString("X8"));
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: invalid hex record at address 0x" + addressHighWord.ToString("X8") + "\n" + e.Message);
                LastErrorText = e.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read all text lines from file
        /// </summary>
        bool ReadFile()
        {
            try
            {
                using StreamReader sr = new StreamReader(Name);
                string s = sr.ReadLine();
                while (s != null)
                {
                    // Lines that are empty or do not begin with ':' are skipped without error.
                    if (!string.IsNullOrEmpty(s) && s[0] == ':')
                    {
                        _hexLines.Add(s);                                                        
                    }
                    s = sr.ReadLine();
                }
                sr.Close();
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: reading hex file " + Name + "\n" + e.Message);
                LastErrorText = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// De-code hex character
        /// </summary>
        UInt32  CharToUint(char c)
        {
            // Lowercase letters are folded by clearing bit 0x20. Example: 'f' (0x66) has low
            // nibble 6, and 9 + 6 = 15. Characters that are not hex digits decode as 0 rather than
            // failing.
            if (c >= '0' && c <= '9')
            {
                return (UInt32)(c - '0');
            }
            else

            {
                char u     = (char) (c & 0xDF);   // lower case to upper case
                if ( u >= 'A' & u <= 'F')
                {
                    return 9 + (uint) (c & 0xF);
                }
            }

            return 0;
        }

        /// <summary>
        /// decode 2 hex charcater into 8 bit value
        /// </summary>
        /// <param name="s">hex text stream</param>
        /// <param name="index">start index</param>
        UInt32 CharToU8(string s, int index)
        {
            // A line too short for the requested field throws IndexOutOfRangeException, which the
            // catch blocks in ScanFile and CreateImage turn into a failed load.
            return (CharToUint(s[index]) << 4) + CharToUint(s[index + 1]);
        }

        /// <summary>
        /// decode 4 hex character into 16 bit value
        /// </summary>
        /// <param name="s">hex text stream</param>
        /// <param name="index">start index</param>
        UInt32 CharToU16(string s, int index)
        {
            return (CharToU8(s, index) << 8) + CharToU8(s, index + 2);
        }

        /// <summary>
        /// decode 8 hex characters into 32 bit value
        /// </summary>
        /// <param name="s">hex text stream</param>
        /// <param name="index">start index</param>
        UInt32 CharToU32(string s, int index)
        {
            // The first four characters form the upper 16 bits and the next four the lower 16
            // bits.
            return (CharToU16(s, index) << 16) + CharToU16(s, index + 4);
        }
  
    }
}
