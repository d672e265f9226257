/*
 * Console entry point of the firmware update tool: parses NAME=value options, checks the firmware
 * file and hands it to a Loader configured with the USB VID and PID. Every failure returns its own
 * exit code, and the loader's result maps to 0 on success or 20 on failure. Option names are
 * matched case-insensitively, and a repeated option overrides the earlier one.
 */
using System;
using BSL_Tools;
using System.IO;
using SVN_INFO;

namespace XMCLoader
{
    class Program
    {
        /// <summary>
        /// Exit codes: 1 help, 2 no arguments or unknown option, 10 missing firmware value or file,
        /// 11 bad -POS, 12 bad -VID or -PID, 13 no -FW given, 14 firmware file missing at load
        /// time, 20 loader failure.
        /// </summary>
        static int Main(string[] args)
        {
            String fwName = "";
            uint crcPosition = 0xC000401C;
            uint pid = 0x81;
            uint vid = XmcCommander.EvtelorVid;
            bool quietMode = false;
            bool noZip = false;

            PrintHeader();

            if (args.Length == 0)
            {
                PrintHelp();
                return 2;
            }

            foreach (string arg in args)
            {
                // Splitting on every '=' means a value that itself contains '=' gives more than
                // two parts and fails the length checks; options without a value, like -Q, give
                // one part.
                String [] argv = arg.Split('=');

                switch (argv[0].ToUpperInvariant())
                {
                    case "-FW":
                        if ((argv.Length != 2) || !File.Exists(argv[1]))
                        {
                            Console.WriteLine("ERROR: hex file missing or not exist!");
                            PrintHelp();
                            return 10;
                        }
                        fwName = argv[1];
                        break;

                    case "-?":
                        PrintHelp();
                        return 1;
                    case "-POS":
                        if (argv.Length != 2)
                        {
                            Console.WriteLine("ERROR: position of CRC32 table is wrong!");
                            PrintHelp();
                            return 11;
                        }
                        // Without -POS, the built-in CRC table position is passed to the loader.
                        crcPosition = Utils.ConvertHex(argv[1]);
                        break;

                    case "-VID":
                    case "-PID":
                        if (argv.Length != 2)
                        {
                            Console.WriteLine("ERROR: USB VID or PID is wrong!");
                            PrintHelp();
                            return 12;
                        }
                        uint para = Utils.ConvertHex(argv[1]);
                        // -VID and -PID share validation and parsing; only the variable that
                        // receives the value differs.
                        if (argv[0].ToUpperInvariant() == "-VID")
                        {
                            vid = para;
                            break;
                        }

                        pid = para;
                        break;

                    case "-Q":
                        quietMode = true;
                        break;

                    case "-NOZIP":
                        noZip = true;
                        break;
                    default:
                        Console.WriteLine("ERROR: unknown option '" + arg + "'");
                        Console.WriteLine("");
                        PrintHelp();
                        return 2;
                }
            }

            // check non optional command line arguments
            if (fwName == "")
            {
                Console.WriteLine("ERROR: missing firmware file name!");
                Console.WriteLine("");
                PrintHelp();
                return 13;
            }

            // The file is tested again right before loading, after all options have been read.
            if (File.Exists(fwName) == false)
            {
                Console.WriteLine("ERROR: hex file does not exist!");
                PrintHelp();
                return 14;
            }

            Loader l = new Loader();
            // Values are cast to 16 bits, so higher bits are dropped: 0x10081 becomes 0x0081.
            l.PID = (ushort)pid;
            l.VID = (ushort)vid;

            bool ret;

            // By default the firmware goes through LoadZip, and -NOZIP selects Load; both receive
            // the CRC position and the quiet flag.
            if(noZip)
                ret = l.Load(fwName, crcPosition, quietMode);
            else
                ret = l.LoadZip(fwName, crcPosition, quietMode);

            // Quiet mode suppresses this success line; on failure this method prints nothing and
            // only returns 20.
            if(ret && !quietMode)
                Console.WriteLine("SUCCESS!");

            return ret?0:20;
        }

        static void PrintHeader()
        {
            Console.WriteLine("");
            Console.WriteLine("----------------------------------------------");
            Console.WriteLine("Firmware Update Tool v" + SVN_Info.SVN_REVISION_BUILD);
            Console.WriteLine("----------------------------------------------");
        }

        static void PrintHelp()
        {
            Console.WriteLine("Valid commands line arguments:");
            Console.WriteLine("");
            Console.WriteLine("-FW=\"hex_file_name\"      firmware file name");
            Console.WriteLine("");
            Console.WriteLine("Optional command line arguments:");
            Console.WriteLine("");
            Console.WriteLine("-PID=pid                 target device PID");
            Console.WriteLine("-VID=vid                 target device VID");
            Console.WriteLine("-Q                       quite mode");
            Console.WriteLine("");
            Console.WriteLine("hex_file_name  : defines the hex file for the download");
            Console.WriteLine("pid            : USB PID as hex number (default 0081)");
            Console.WriteLine("vid            : USB VID as hex number (default 0640)");
            Console.WriteLine("");
            Console.WriteLine("-------------------------------------------------------------------------------");
        }
    }
}
