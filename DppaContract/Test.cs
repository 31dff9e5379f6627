/*
 * Serializable records for thermal tests. ThermalTestSetting holds the inputs for a run: a Pl1
 * value, a test temperature, idle and workload durations in seconds, and optional CPU and GPU
 * workload values. ThermalTest holds a run's stored outcome, tied to a session and to the
 * SystemSetting it used.
 */
using System.Runtime.Serialization;

namespace Intel.Cysafen.Dppa.Contract
{
    [DataContract]
    public class ThermalTestSetting
    {
        [DataMember]
        public double Pl1 { get; set; }
        [DataMember]
        public double TestTemperature { get; set; }
        [DataMember]
        public int IdleSecond { get; set; }
        [DataMember]
        public int WorkloadSecond { get; set; }
        /// <summary>
        /// CPUWorkload and GPUWorkload are nullable, so either can be left unset independently of
        /// the other.
        /// </summary>
        [DataMember]
        public int? CPUWorkload { get; set; }
        [DataMember]
        public int? GPUWorkload { get; set; }
    }

    [DataContract]
    public class ThermalTest
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public int SessionId { get; set; }
        [DataMember]
        public SystemSetting SystemSetting { get; set; }
        [DataMember]
        public double TestTemperature { get; set; }
        [DataMember]
        public bool AmbientIsStable { get; set; }
        [DataMember]
        public int WorkloadStartIndex { get; set; }
        [DataMember]
        public bool HitTcc { get; set; }
        [DataMember]
        public double WorkloadAveragePower { get; set; }
        [DataMember]
        public int WorkloadSkinBalanceIndex { get; set; }
        [DataMember]
        public double WorkloadSkinTemperature { get; set; }
        [DataMember]
        public double PreworkloadSkinTemperature { get; set; }
    }
}
