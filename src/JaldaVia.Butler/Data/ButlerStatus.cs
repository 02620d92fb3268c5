/*
 * An immutable snapshot of one butler's identity and state, filled entirely by the constructor.
 * Every property is get-only, so a changed status needs a new instance.
 */
using System;
using System.Runtime.Serialization;

namespace PriroRia.Data
{
    public class ButlerStatus : IButlerStatus
    {
        /// <summary>
        /// Parameters come in a different order from the property assignments, and LastContact
        /// keeps the string exactly as passed.
        /// </summary>
        public ButlerStatus(Guid id, string computername, string installation, string ip4Address, string lastcontact, string terminalType, string version, bool watchdogIsActive)
        {
            ComputerName = computername;
            Installation = installation;
            IP4Address = ip4Address;
            TerminalType = terminalType;
            LastContact = lastcontact;
            Version = version;
            WatchdogIsActive = watchdogIsActive;
            ID = id;
        }

        [DataMember]
        public Guid ID { get; }
        [DataMember]
        public string ComputerName { get; }
        [DataMember]
        public string Installation { get; }
        [DataMember]
        public string IP4Address { get; }

        [DataMember]
        public string LastContact { get; }

        [DataMember]
        public string TerminalType { get; }
        [DataMember]
        public string Version { get; }
        [DataMember]
        public bool WatchdogIsActive { get; }
    }
}
