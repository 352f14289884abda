/*
 * Models one ATM application event as a type, a state, a timestamp and a free-text data string.
 * Parse turns the XML text of a WMI instance into an event, and the factory methods build
 * synthetic heartbeat and status events for the simulator. The private constructor means instances
 * come only from Parse or the factories. ToString gives a one-line form for logging.
 */
using System;

using log4net;
using System.Xml;

namespace RalmeNex.Administration.NcrAtm
{
    /// <summary>
    /// Its public settable properties are what travels inside the NotifyAptraEvent request sent to
    /// the master.
    /// </summary>
    public class AptraEvent
    {
        private static ILog _log = LogManager.GetLogger(typeof(AptraEvent));

        private AptraEvent() { }

        public AptraEventType EventType { get; set; }
        public AptraState State { get; set; }
        public DateTime Timestamp { get; set; }
        public string Data { get; set; }
        public override string ToString()
        {
            // Prints the fields in the order type, timestamp, state, data, which differs from
            // their declaration order.
            return string.Format("APTRA {0} @ [{1}]: State = [{2}], Data = [{3}]",
                EventType, Timestamp, State, Data);
        }
        // This avoids the need to wait for consecutive heartbeats to discern a missed event; we basically fake receipt 
        // of a heartbeat.
        public static AptraEvent CreateMissedHeartbeatEvent(bool critical)
        {
            // Builds a heartbeat with a MinValue timestamp, empty data and no state, so it can be
            // told apart from a real heartbeat, which always carries the current time.
            AptraEvent e = new AptraEvent();
            e.Timestamp = DateTime.MinValue;
            e.Data = string.Empty;
            e.EventType = AptraEventType.Heartbeat;
            e.State = AptraState.None;
            
            return e;
        }
        public static AptraEvent CreateHeartbeatEvent()
        {
            AptraEvent e = new AptraEvent();
            // The timestamp is local time, and Data repeats it as day/month/year text, matching
            // the date-like value a real heartbeat carries in its State array.
            e.Timestamp = DateTime.Now;
            e.Data = e.Timestamp.ToString("dd/MM/yyyy hh:mm:ss");
            e.EventType = AptraEventType.Heartbeat;
            e.State = AptraState.None;

            return e;
        }
        public static AptraEvent CreateStatusEvent(AptraState state)
        {
            AptraEvent e = new AptraEvent();
            e.Timestamp = DateTime.Now;
            // Data holds the tick count of the timestamp rather than a WMI TIME_CREATED string, so
            // simulated status events are recognisable by their all-digit data.
            e.Data = e.Timestamp.Ticks.ToString();
            e.EventType = AptraEventType.StateChange;
            e.State = state;

            return e;
        }
        // typical heartbeat event:
        // <INSTANCE CLASSNAME="NCR_UA_ApplicationStateChange">
        //   <PROPERTY NAME="Name" TYPE="string">
        //     <VALUE>APTRA WEBATM HEARTBEAT</VALUE>
        //   </PROPERTY>
        //   <PROPERTY.ARRAY NAME="State" TYPE="string" ARRAYSIZE="1">
        //     <VALUE.ARRAY>
        //       <VALUE>29-Feb-2016 17:31:06</VALUE>
        //     </VALUE.ARRAY>
        //   </PROPERTY.ARRAY>
        //   <PROPERTY NAME="TIME_CREATED" TYPE="datetime">
        //     <VALUE>20160229231105.479199+000</VALUE>
        //   </PROPERTY>
        // </INSTANCE>
        // typical status event:
        // <INSTANCE CLASSNAME="NCR_UA_ApplicationStateChange">
        //   <PROPERTY NAME="Name" TYPE="string">
        //     <VALUE>APTRA WEBATM STATUS</VALUE>
        //   </PROPERTY>
        //   <PROPERTY.ARRAY NAME="State" TYPE="string" ARRAYSIZE="1">
        //     <VALUE.ARRAY>
        //       <VALUE>0</VALUE>
        //     </VALUE.ARRAY>
        //   </PROPERTY.ARRAY>
        //   <PROPERTY NAME="TIME_CREATED" TYPE="datetime">
        //     <VALUE>20130311154941.815834+000</VALUE>
        //   </PROPERTY>
        // </INSTANCE>
        public static AptraEvent Parse(string xml)
        {
            // Three outcomes are possible: null when the XML fails to load, lacks a __CLASS value
            // or names another class; a partly filled event when a later lookup fails; and a
            // filled event otherwise.
            AptraEvent e = null;
            XmlDocument d = new XmlDocument();
            try
            {
                // Malformed XML throws here, and the catch below turns that into a logged null
                // result.
                d.LoadXml(xml);
                string xp = "//INSTANCE/PROPERTY[@NAME='__CLASS']/VALUE";
                XmlNode node = d.SelectSingleNode(xp);
                if ((node == null) || string.IsNullOrEmpty(node.InnerText))
                {
                    _log.ErrorFormat("Suspect XML; cannot determine __CLASS with xpath [{0}]!", xp);
                    return e;
                }
                if (node.InnerText.Equals("NCR_UA_ApplicationStateChange", StringComparison.OrdinalIgnoreCase))
                {
                    e = new AptraEvent();
                    // Timestamp is the time of parsing, not the TIME_CREATED value in the XML;
                    // that value goes only into Data.
                    e.Timestamp = DateTime.Now;
                    xp = "//INSTANCE/PROPERTY[@NAME='Name']/VALUE";
                    XmlNode ev = d.SelectSingleNode(xp);
                    if ((ev == null) || string.IsNullOrEmpty(ev.InnerText))
                    {
                        _log.ErrorFormat("Unable to determine event type using xpath [{0}]!", xp);
                        // This returns an event with no event type or data set, not null, so
                        // callers still forward it.
                        return e;
                    }
                    if (ev.InnerText.Equals("APTRA WEBATM HEARTBEAT", StringComparison.OrdinalIgnoreCase))
                    {
                        e.EventType = AptraEventType.Heartbeat;
                        xp = "//INSTANCE/PROPERTY.ARRAY[@NAME='State']/VALUE.ARRAY/VALUE";
                        XmlNode hb = d.SelectSingleNode(xp);
                        if ((hb == null) || string.IsNullOrEmpty(hb.InnerText))
                        {
                            _log.ErrorFormat("Unable to determine heartbeat time using xpath [{0}]!", xp);
                            return e;
                        }
                        // For a heartbeat the State array holds a date string, not a state code,
                        // so the state is fixed and the date text is kept as Data.
                        e.State = AptraState.InService;
                        e.Data = hb.InnerText;
                    }
                    else if (ev.InnerText.Equals("APTRA WEBATM STATUS", StringComparison.OrdinalIgnoreCase))
                    {
                        e.EventType = AptraEventType.StateChange;
                        xp = "//INSTANCE/PROPERTY.ARRAY[@NAME='State']/VALUE.ARRAY/VALUE";
                        XmlNode st = d.SelectSingleNode(xp);
                        if ((st == null) || string.IsNullOrEmpty(st.InnerText))
                        {
                            _log.ErrorFormat("Unable to determine heartbeat time using xpath [{0}]!", xp);
                        }
                        else
                        {
                            AptraState state = AptraState.None;
                            // The text may be a member name (matched case-insensitively) or a
                            // number such as "0", which maps to the enum member with that value.
                            // If parsing fails, the out parameter receives the enum's default
                            // value, which replaces the None set just above.
                            Enum.TryParse<AptraState>(st.InnerText, true, out state);
                            e.State = state;
                        }
                        xp = "//INSTANCE/PROPERTY[@NAME='TIME_CREATED']/VALUE";
                        XmlNode tt = d.SelectSingleNode(xp);
                        if ((tt == null) || string.IsNullOrEmpty(tt.InnerText))
                        {
                            _log.ErrorFormat("Unable to determine TIME_CREATED using xpath [{0}]!", xp);
                        }
                        else
                        {
                            // A missing TIME_CREATED is only logged and leaves Data null; the
                            // event is still returned.
                            e.Data = tt.InnerText;
                        }
                    }
                    else
                    {
                        // it's some other event type that we don't support...yet...
                        e.EventType = AptraEventType.Unknown;
                    }
                }
                else
                {
                    // Events of other WMI classes give a null result without any error being
                    // logged.
                    if (_log.IsDebugEnabled) _log.DebugFormat("Ignored APTRA event with class [{0}]", node.InnerText);
                }
            }
            catch (Exception ex)
            {
                // Any exception yields null, so callers need only check for null to skip the
                // event.
                e = null;
                _log.ErrorFormat("Failed to parse event data: [{0}]", ex);
            }
            return e;
        }
    }
}
