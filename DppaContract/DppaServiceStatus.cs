/*
 * A serializable snapshot of service state: start and current times, a session number and the CPU
 * platforms it reports as supported.
 */
using System;
using System.Runtime.Serialization;

namespace Intel.Cysafen.Dppa.Contract
{
    [DataContract]
    public class DppaServiceStatus
    {
        [DataMember]
        public DateTime StartTime { get; set; }
        [DataMember]
        public DateTime CurrentTime { get; set; }
        [DataMember]
        public int CurrentSession { get; set; }
        [DataMember]
        public CpuPlatform[] SupportedPlatform { get; set; }
    }
}
