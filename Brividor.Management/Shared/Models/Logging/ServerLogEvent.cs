/*
 * A server log entry with a data contract that fixes the serialized member order, and a
 * PropertiesXML getter that renders the Properties dictionary as a small XML fragment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Security;

namespace Brividor.Management.Shared.Models.Logging
{
    /// <summary>
    /// Under DataContract, only members marked DataMember are serialized, so PropertiesXML is
    /// computed and never sent.
    /// </summary>
    [DataContract]
    public class ServerLogEvent
    {
        public ServerLogEvent()
        {
            // Starting with an empty dictionary lets callers add properties without a null check.
            Properties = new Dictionary<string, string>();
        }
        [DataMember(Order = 1)]
        public int Id { get; set; }
        [DataMember(Order = 2)]
        public DateTimeOffset Timestamp { get; set; }
        [DataMember(Order = 3)]
        public string Level { get; set; }
        [DataMember(Order = 4)]
        public string MessageTemplate { get; set; }
        [DataMember(Order = 5)]
        public string Message { get; set; }
        [DataMember(Order = 6)]
        public string Exception { get; set; }
        [DataMember(Order = 7)]
        public string MachineName { get; set; }
        [DataMember(Order = 8)]
        public int ServiceId { get; set; }
        [DataMember(Order = 9)]
        public Guid UniqueId { get; set; }   
        /// <summary>
        /// Username has Order 11 and Properties has Order 10, so serialized output puts Properties
        /// before Username even though the declarations run the other way.
        /// </summary>
        [DataMember(Order = 11)]
        public string Username { get; set; }
        [DataMember(Order = 10)]
        public Dictionary<string,string> Properties { get; set; }

        public string PropertiesXML
        {
            get
            {
                // A null dictionary yields "", while an empty one yields
                // "<properties></properties>".
                if (Properties == null)
                    return "";

                var xml = new StringBuilder();
                xml.Append("<properties>");
                foreach (var prop in Properties)
                {
                    // Both key and value are escaped, so characters such as <, & and ' can't break
                    // the markup. For example, a key a'b becomes a&apos;b.
                    xml.AppendFormat("<property key='{0}'>{1}</property>", SecurityElement.Escape(prop.Key), SecurityElement.Escape(prop.Value));
                }
                xml.Append("</properties>");
                return xml.ToString();
            }
        }
    }
}
