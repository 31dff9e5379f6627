/*
 * Declares the data-contract records exchanged about test sessions: a Session with its start and
 * finish times, the SystemInformation describing the machine, per-run result records holding score
 * lists, and lighter overview records that summarise a session's runs. Result records carry a
 * SessionId and a SystemSetting, which tie each run to its session and to the configuration it ran
 * under. SessionInformation pairs a session with its system description and derives its id from
 * the session. Only members marked DataMember are serialized; computed properties such as IsOpen
 * and SessionInformation.SessionId are recomputed from the transmitted fields on each side.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Intel.Cysafen.Dppa.Contract
{
    [DataContract]
    public class CinebenchResult
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public int SessionId { get; set; }
        [DataMember]
        public SystemSetting SystemSetting { get; set; }
        [DataMember]
        public List<Score> Scores { get; private set; } = new List<Score>();

        [DataContract]
        public class Score
        {
            [DataMember]
            public double Value { get; set; }
        }
    }

    [DataContract]
    public class Result3DMark11
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public int SessionId { get; set; }
        [DataMember]
        public SystemSetting SystemSetting { get; set; }
        [DataMember]
        public List<Score> Scores { get; private set; } = new List<Score>();

        [DataContract]
        public class Score
        {
            //
            // Total score
            //
            [DataMember]
            public Int32? TotalScore { get; set; }

            //
            // Graphics score
            //
            [DataMember]
            public Int32? GraphicsScore { get; set; }

            //
            // Graphics test 1 FPS
            //
            [DataMember]
            public double? GraphicsTest1Fps { get; set; }

            //
            // Graphics test 2 FPS
            //
            [DataMember]
            public double? GraphicsTest2Fps { get; set; }

            //
            // Graphics test 3 FPS
            //
            [DataMember]
            public double? GraphicsTest3Fps { get; set; }

            //
            // Graphics test 4 FPS
            //
            [DataMember]
            public double? GraphicsTest4Fps { get; set; }

            //
            // Physics score
            //
            [DataMember]
            public Int32? PhysicsScore { get; set; }

            //
            // Physics test FPS
            //
            [DataMember]
            public double? PhysicsTestFps { get; set; }

            //
            // Combined score
            //
            [DataMember]
            public Int32? CombinedScore { get; set; }

            //
            // Combined test FPS
            //
            [DataMember]
            public double? CombinedTestFps { get; set; }
        }
    }

    [DataContract]
    public class SessionInformation
    {
        /// <summary>
        /// Not a DataMember: it reads Session.SessionId when a Session is attached and returns 0
        /// otherwise, so a record without a Session reports 0.
        /// </summary>
        public int SessionId {
            get {
                if (Session != null)
                    return Session.SessionId;
                else
                    return 0;
            }
        }
        [DataMember]
        public Session Session { get; set; }
        [DataMember]
        public SystemInformation SystemInformation { get; set; }
    }

    [DataContract]
    public class Session
    {
        [DataMember]
        public int SessionId { get; set; }
        [DataMember]
        public string MachineId { get; set; }
        [DataMember]
        public DateTime StartTime { get; set; }
        /// <summary>
        /// MinValue is the sentinel IsOpen checks; storing a real finish time closes the session,
        /// and writing MinValue back reopens it.
        /// </summary>
        [DataMember]
        public DateTime FinishTime { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Not serialized; the receiver recomputes it from FinishTime, and if FinishTime is absent
        /// from a message its default is also DateTime.MinValue, so the session reads as open.
        /// </summary>
        public bool IsOpen { get { return FinishTime == DateTime.MinValue; } }
    }

    [DataContract]
    public class SystemInformation
    {
        [DataMember]
        public int SessionId { get; set; }
        [DataMember]
        public string CpuId { get; set; }
        [DataMember]
        public string Customer { get; set; }
        [DataMember]
        public string Project { get; set; }
        [DataMember]
        public string FormFactor { get; set; }
        [DataMember]
        public string SampleStage { get; set; }
        [DataMember]
        public string Processor { get; set; }
        [DataMember]
        public string Memory { get; set; }
        [DataMember]
        public string Panel { get; set; }
        [DataMember]
        public string Storage { get; set; }
        [DataMember]
        public string BIOS { get; set; }
        [DataMember]
        public string ME { get; set; }
        [DataMember]
        public string MCU { get; set; }
        [DataMember]
        public string IGfxVersion { get; set; }
        [DataMember]
        public string ChipsetVersion { get; set; }
        [DataMember]
        public string DptfVersion { get; set; }
        [DataMember]
        public string OS { get; set; }
        [DataMember]
        public SystemSetting DefaultSystemSetting { get; set; }
        [DataMember]
        public double ThermalCoolingCapability { get; set; }
    }

    [DataContract]
    public class SystemData
    {
        [DataMember]
        public string Processor { get; set; }
        [DataMember]
        public string Memory { get; set; }
        [DataMember]
        public string Panel { get; set; }
        [DataMember]
        public string Storage { get; set; }
        [DataMember]
        public string BIOS { get; set; }
        [DataMember]
        public string ME { get; set; }
        [DataMember]
        public string MCU { get; set; }
        [DataMember]
        public string IGfxVersion { get; set; }
        [DataMember]
        public string ChipsetVersion { get; set; }
        [DataMember]
        public string DptfVersion { get; set; }
        [DataMember]
        public string OS { get; set; }
    }

    [DataContract]
    public class SystemSettingOverview
    {
        [DataMember]
        public double Pl1 { get; set; }
        [DataMember]
        public bool DptfIsEffective { get; set; }
    }

    [DataContract]
    public class CinebenchOverview
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public int Loop { get; set; }
        [DataMember]
        public SystemSettingOverview Setting { get; set; }
    }

    [DataContract]
    public class Overview3DMark11
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public int Loop { get; set; }
        [DataMember]
        public SystemSettingOverview Setting { get; set; }
    }

    [DataContract]
    public class ThermalTestOverview
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public double TestTemperature { get; set; }
        [DataMember]
        public bool AmbientIsStable { get; set; }
        [DataMember]
        public bool HitTcc { get; set; }
        [DataMember]
        public bool Valid { get; set; }
        [DataMember]
        public SystemSettingOverview Setting { get; set; }
    }

    [DataContract]
    public class SessionOverview
    {
        [DataMember]
        public int SessionId { get; set; }
        [DataMember]
        public string MachineId { get; set; }
        [DataMember]
        public string Customer { get; set; }
        [DataMember]
        public string Project { get; set; }
        [DataMember]
        public string SampleStage { get; set; }
        [DataMember]
        public double ThermalCoolingCapability { get; set; }
        [DataMember]
        public double MaxOperablePl1 { get; set; }
        [DataMember]
        public CinebenchOverview[] CinebenchOverviews { get; set; }
        [DataMember]
        public Overview3DMark11[] Overview3DMark11s { get; set; }
        [DataMember]
        public ThermalTestOverview[] ThermalTestOverviews { get; set; }
    }
}
