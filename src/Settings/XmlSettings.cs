/*
 * Loads the application's target, protocol and web link lists from a fixed relative XML file after
 * validating it against a schema. The constructor validates first and, only on success, parses the
 * same file three more times, once per list. A callback collects validation problems, which are
 * shown in a message box or on the console depending on GuiMode. Any exception during loading
 * stops the application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml;
using System.Windows;
using System.Windows.Threading;
using System.IO;

namespace BSL_Tools.Settings
{
    public class XmlSettings
    {
        internal const string XmlPath = "Settings/TargetConfiguration.xml"; // use ./Settings for release versions

        public List<TargetConfig> Targets;
        public List<Protocol> Protocols;
        public List<WebLink> WebLinks { get; set; }
        private List<string> ValidationMessages { get; set; }
        
        public bool GuiMode { get; set; }

        /// <summary>
        /// On an exception, GUI mode shows the message and calls Application.Current.Shutdown with
        /// 112; console mode prints it and exits with 200.
        /// </summary>
        public XmlSettings(bool guiMode)
        {
            GuiMode = guiMode;
            try
            {

                LoadXmlSettings(XmlPath);

            }
            catch (Exception e)
            {
                if (guiMode)
                {
                    MessageBox.Show("XML error: " + e.Message, "BSL_Tool - XML settings error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Application.Current.Shutdown(112);
                }
                else
                {
                    Console.WriteLine("XML error: " + e.Message);
                    Environment.Exit(200);
                }
            }
        }

        /// <summary>
        /// Null means VerifyXmlFile has not run; any collected message counts as invalid, warnings
        /// included.
        /// </summary>
        bool IsXmlValid()
        {
            return (ValidationMessages != null && ValidationMessages.Count == 0);
        }

        void LoadWebLinks(string xmlPath)
        {
            XDocument doc = XDocument.Load(xmlPath);

            var query = from lnk in doc.Descendants("Link")
                        select new WebLink(lnk);

            WebLinks = new List<WebLink>(query);

        }

        void LoadXmlSettings(String xmlPath)
        {
            VerifyXmlFile(xmlPath);
            // On validation failure the lists are not loaded and stay null; no exception is
            // raised, so the constructor returns normally.
            if (!IsXmlValid())
            {
                DisplayValidationErrors(xmlPath);
                return; // invalid settings
            }

            LoadWebLinks(xmlPath);
            LoadTargets(xmlPath);
            LoadProtocols(xmlPath);
        }

        void LoadProtocols(string xmlPath)
        {
            XDocument doc = XDocument.Load(xmlPath);

            var query = from lnk in doc.Descendants("Protocol")
                        select new Protocol(lnk);

            Protocols = new List<Protocol>(query);
        }

        void LoadTargets(string xmlPath)
        {
            XDocument doc = XDocument.Load(xmlPath);

            var query = from lnk in doc.Descendants("Target")
                        select new TargetConfig(lnk);

            Targets = new List<TargetConfig>(query);
        }

        void DisplayValidationErrors(string xmlPath)
        {
            // Example: messages "a" and "b" give "-a" and "-b" on separate lines below the file
            // path.
            string message = string.Format("XML validation failed ({0}):\r\n\r\n-{1}", xmlPath, string.Join("\r\n-", ValidationMessages));
            if (!GuiMode)
            {
                Console.WriteLine(message);
                return;
            }
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                MessageBox.Show(Application.Current.MainWindow, message, "BSL-Tool", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }));
        }

        /// <summary>
        /// Reads the whole file once with a schema-validating reader, so every validation error and
        /// warning reaches XmlValidationCallBack instead of stopping at the first. The schema path
        /// is relative to the working directory, like XmlPath. A file that is not well-formed, or a
        /// missing XML or schema file, throws instead and ends in the constructor's catch.
        /// </summary>
        public void VerifyXmlFile(string path)
        {
            ValidationMessages = new List<string>();

            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.ValidationType = ValidationType.Schema;
            readerSettings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
            readerSettings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessInlineSchema;
            readerSettings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessSchemaLocation;

            readerSettings.ValidationEventHandler += XmlValidationCallBack;

            readerSettings.Schemas.Add("", "Settings/TargetConfiguration.xsd");

            using XmlReader checker = XmlReader.Create(path, readerSettings);

            do { } while (checker.Read());
        }

        private void XmlValidationCallBack(object sender, ValidationEventArgs vea)
        {
            if (vea.Exception != null)
                ValidationMessages.Add(string.Format("Line {0}: {1}", vea.Exception.LineNumber, vea.Exception.Message));
            else
                ValidationMessages.Add(vea.Message);
        }
        
    }
}
