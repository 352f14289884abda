/*
 * Appends each batch of timing records as a Recording element to an XML file named after the entry
 * assembly. The constructor prefers the configured directory and otherwise uses a Logs folder
 * under the application base. It keeps one writer open on the file until Close. StoreTimingRecords
 * walks the record tree with writeNode, so the file grows as a sequence of top-level elements
 * rather than one rooted document.
 */
using System;
using System.Text;
using System.Configuration;
using System.IO;
using System.Xml;
using System.Reflection;

namespace RalmeNex.Diagnostics.Timing
{
    /// <summary>
    /// Appends timing information to an XML file for the application.
    /// </summary>
    public class TimingRecordsXmlFileWriter : ITimingRecordsWriter
    {
        private XmlTextWriter _writer = null;

        public TimingRecordsXmlFileWriter()
        {
            // first look for a path
            string path = ConfigurationManager.AppSettings["jaguar.timings.path"];
            bool pathExists = false;
            if(!string.IsNullOrEmpty(path))
            {
                // Environment variables such as %TEMP% in the setting are expanded before the
                // directory is checked.
                path = Environment.ExpandEnvironmentVariables(path);
                pathExists = ensureDirectoryExists(path);
            }

            if(!pathExists)
            {
                // if not there, or not "getable", then use the current apps
                path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                path = Path.Combine(path, "Logs");
                pathExists = ensureDirectoryExists(path);
            }

            // combine the application name with timings dot
            string fileName = Path.Combine(path, string.Format("{0}-timings.xml", getAppName()));
            // Append mode keeps earlier recordings, and FileShare.ReadWrite lets other handles
            // read or write the file while it stays open.
            Stream s = File.Open(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _writer = new XmlTextWriter(s, Encoding.ASCII);
            _writer.Formatting = Formatting.Indented;
            _writer.IndentChar = ' ';
            _writer.Indentation = 2;
        }

        private string getAppName()
        {
            Assembly a = Assembly.GetEntryAssembly();
            if(a != null)
            {
                // GetFileNameWithoutExtension drops the last dotted part of the name, so an
                // assembly named My.App gives My-timings.xml.
                return Path.GetFileNameWithoutExtension(a.GetName().Name);
            }
            else
            {
                return "Unknown";
            }
        }

        private bool ensureDirectoryExists(string path)
        {
            bool has = true;
            if(!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch
                {
                    // Any failure while creating the directory counts as unavailable.
                    has = false;
                }
            }

            return has;
        }

        /// <summary>
        /// Static, so all writer instances in the process serialize their writes through one lock.
        /// </summary>
        private static object _lock = new object();

        public void StoreTimingRecords(string context, TimingRecords records)
        {
            lock(_lock)
            {
                TimingRecords outer = records;

                // Moves to the stream's current end before each recording, so writes land at the
                // end even if the file grew through another handle.
                _writer.BaseStream.Position = _writer.BaseStream.Length;
                _writer.WriteStartElement("Recording");
                _writer.WriteAttributeString("context", context);
                _writer.WriteAttributeString("timestamp", DateTime.Now.ToString("o"));
                writeNode(outer);
                _writer.WriteEndElement();
                _writer.WriteWhitespace(Environment.NewLine);
                _writer.Flush();
            }
        }

        private void writeNode(TimingRecords node)
        {
            if(node == null)
                return;

            _writer.WriteStartElement("Scope");
            // A null name is written as an empty attribute; durations use TimeSpan's default
            // format, such as 00:00:00.0150000.
            _writer.WriteAttributeString("name", node.Name == null ? string.Empty : node.Name.ToString());
            _writer.WriteAttributeString("overallDuration", node.OverallDuration.ToString());

            foreach(TimingRecord record in node)
            {
                _writer.WriteStartElement("Mark");
                _writer.WriteAttributeString("label", record.Label);
                _writer.WriteAttributeString("duration", record.Duration.ToString());
                _writer.WriteEndElement();
            }

            // Children are written inside the parent Scope element, so the XML nesting mirrors the
            // record tree.
            foreach(TimingRecords child in node.Children)
            {
                writeNode(child);
            }

            _writer.WriteEndElement();
        }

        public void Close()
        {
            if(_writer != null)
                _writer.Close();
        }
    }
}
