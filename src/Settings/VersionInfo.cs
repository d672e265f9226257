/*
 * Parses version-information XML text into an array of VersionEntry records, one per Parameter
 * element, splitting each version string into four numbers and building a normalized display text.
 * Load reports failures in a message box owned by the given window. It shows the box through that
 * window's Dispatcher, so it can be called from a non-UI thread. It returns false instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Threading;


namespace BSL_Tools.Settings
{
    public class VersionInfo
    {
        /// <summary>
        /// Raw attribute strings of one Parameter element; a missing ID, Name, Version or Date
        /// attribute throws, and Load's catch turns that into an error message.
        /// </summary>
        private class Parameter
        {
            public string Id{ get; set; }
            public string Name { get; set; }
            public string Version { get; set; }
            public string Date { get; set; }

            public Parameter(XElement p)
            {
                Id = p.Attribute("ID").Value;
                Name = p.Attribute("Name").Value;
                Version = p.Attribute("Version").Value;
                Date = p.Attribute("Date").Value;
            }
        };
        
        

        public VersionEntry[] Versions { get; private set; }

        public VersionInfo()
        {
            Versions = null;
        }


        public bool Load(string xmlContent, Window parent)
        {
            
            // Rejects the text before parsing if it lacks an XML declaration or contains an html
            // tag.
            if ((!xmlContent.Contains("<?xml")) || (xmlContent.Contains("<html")))
            {
                parent.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(parent, "The XML file contains no valid version information.\n", "XML error");
                }));

                return false;
            }

            try
            {
                XDocument doc = XDocument.Parse(xmlContent);

                var query = from lnk in doc.Descendants("Parameter")
                            select new Parameter(lnk);

                // The query runs here, so Parameter constructor failures throw at this point.
                // Versions is assigned before the loop, so an exception inside the loop leaves a
                // partly filled array.
                List<Parameter> paraList = new List<Parameter>(query);
                Versions = new VersionEntry[paraList.Count];

                int cnt = 0;
                foreach (Parameter p in paraList)
                {
                    Versions[cnt] = new VersionEntry();

                    Versions[cnt].id = p.Id;
                    Versions[cnt].name = p.Name;
                    // Unparseable dates become DateTime.MinValue.
                    if (!DateTime.TryParse(p.Date, out Versions[cnt].date))
                        Versions[cnt].date = DateTime.MinValue;

                    Versions[cnt].vtext = p.Version;

                    string sversion = p.Version;
                    // Example: "1.0 build 393" becomes "1.0.393" and splits into major 1, minor 0,
                    // sub1 393 and sub2 0. Parts after the fourth are ignored, and non-numeric
                    // parts give 0.
                    sversion = sversion.Replace(" build ", ".");
                    String[] sparts = sversion.Split('.');

                    Versions[cnt].v_major = 0;
                    Versions[cnt].v_minor = 0;
                    Versions[cnt].v_sub1 = 0;
                    Versions[cnt].v_sub2 = 0;

                    // X.XX.XXX.XXX
                    for (int d = 0; d < sparts.Length; d++)
                    {
                        int ival;
                        if (!Int32.TryParse(sparts[d], out ival))
                            ival = 0;

                        switch (d)
                        {
                            case 0: Versions[cnt].v_major = ival; break;
                            case 1: Versions[cnt].v_minor = ival; break;
                            case 2: Versions[cnt].v_sub1 = ival; break;
                            case 3: Versions[cnt].v_sub2 = ival; break;
                        }
                    }

                    Versions[cnt].vtextBuild = Versions[cnt].v_major + "." + Versions[cnt].v_minor.ToString("D2") + " build " + Versions[cnt].v_sub1;

                    if (Versions[cnt].v_sub2 != 0)
                        Versions[cnt].vtextBuild += "." + Versions[cnt].v_sub2.ToString("D2");
                    
                    cnt++;
                }
            }
            catch (Exception e)
            {
                parent.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(parent, "An error occurred during parsing the version information:\n" + xmlContent + "...\n" + e.Message, "XML error");
                }));

                return (false);
            }
           
            return true;
        }
    };
}
