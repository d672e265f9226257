/*
 * Turns one Target XML element into a target description whose strings, flags, bootloader
 * protocol, protection level and passphrase BslConfiguration copies when that target is selected.
 * RAM and NVM stay as text here and are converted there. Every attribute read must exist, since a
 * missing one throws NullReferenceException.
 */
using System;
using System.Xml.Linq;

namespace BSL_Tools.Settings
{
    public class TargetConfig
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string RAM { get; set; }
        public string NVM { get; set; }

        public bool Is8Bit { get; set; }
        public bool IsFast { get; set; }
        public BslProtocol BslProtocol { get; set; }
        public uint Protection { get; set; }
        public string Passphrase { get; set; }

        public TargetConfig(XElement targetConfig)
        {
            uint value;

            ID = targetConfig.Attribute("ID").Value;
            Name = targetConfig.Attribute("NAME").Value;
            RAM = targetConfig.Attribute("RAM").Value;
            NVM = targetConfig.Attribute("NVM").Value;
            Is8Bit = targetConfig.Attribute("MC8BIT").Value == "1";
            IsFast = targetConfig.Attribute("FAST").Value == "1";

            // Non-numeric BSL text counts as 1; only 2 selects V2, and every other number selects
            // V1.
            if (!UInt32.TryParse(targetConfig.Attribute("BSL").Value, out value))
                value = 1;

            switch(value)
            {
                case 2:
                    BslProtocol = BslProtocol.V2;
                    break;
                default:
                    BslProtocol = BslProtocol.V1;
                    break;
            }

            // Keeps PROTECT within 0 to 7: unparseable text or a value above 7 becomes 0.
            if (!UInt32.TryParse(targetConfig.Attribute("PROTECT").Value, out value))
                value = 0;

            if (value > 7)
                value = 0;

            Protection = value;
            Passphrase = targetConfig.Attribute("PASS").Value;
        }
    };
}
