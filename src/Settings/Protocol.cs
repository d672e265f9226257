/*
 * Builds a protocol description from an XML element's ID, NAME and TYPE attributes, plus one
 * Baudrate for each Baudrate element anywhere beneath it, in document order; missing attributes
 * throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BSL_Tools.Settings
{
    public class Protocol
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Typ { get; set; }
        public List<Baudrate> Bauds { get; set; }

        public Protocol(XElement protocol)
        {
            ID = protocol.Attribute("ID").Value;
            Name = protocol.Attribute("NAME").Value;
            Typ = protocol.Attribute("TYPE").Value;
            var query = from lnk in protocol.Descendants("Baudrate") select new Baudrate(lnk);
            Bauds = new List<Baudrate>(query);
        }
    };
}
