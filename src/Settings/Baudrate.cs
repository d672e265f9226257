/*
 * Reads one baud rate entry's ID and Value attributes from an XML element; a missing attribute
 * throws NullReferenceException.
 */
using System;
using System.Xml.Linq;

namespace BSL_Tools.Settings
{
    public class Baudrate
    {
        public string id { get; set; }
        public string val { get; set; }

        public Baudrate(XElement baudrate)
        {
            id = baudrate.Attribute("ID").Value;
            val = baudrate.Attribute("Value").Value;
        }
    };
}
