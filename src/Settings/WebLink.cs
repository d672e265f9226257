/*
 * Reads one link's ID, display Name and Address attributes from an XML element; XmlSettings builds
 * one per Link element.
 */
using System;
using System.Xml.Linq;

namespace BSL_Tools.Settings
{
    public class WebLink
    {
        public string id { get; set; }
        public string text { get; set; }
        public string link { get; set; }

        public WebLink(XElement weblink)
        {
            id = weblink.Attribute("ID").Value;
            link = weblink.Attribute("Address").Value;
            text = weblink.Attribute("Name").Value;
        }
    };
}
