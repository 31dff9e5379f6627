/*
 * Lists the fault codes the service operations report. Each member is a distinct single bit of a
 * long, so several codes can be combined with bitwise OR and tested with a mask or HasFlag. None
 * (zero) sets no bit. The DataContract and EnumMember attributes let WCF serialize the enum as
 * fault detail.
 */
using System;
using System.Runtime.Serialization;

namespace Intel.Cysafen.Dppa.Contract
{
    /// <summary>
    /// Flags makes ToString show a combined value as a comma-separated list of member names, e.g.
    /// 0x0401 formats as UnexpectedErrorOccurs, CpuTemperatureHitTcc.
    /// </summary>
    [Flags, DataContract]
    public enum DppaServiceError : long
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        UnexpectedErrorOccurs = 0x01L,
        [EnumMember]
        SessionAndMachineNotAligned = 0x02L,
        [EnumMember]
        MachineAlreadyHasOpenSession = 0x04L,
        [EnumMember]
        OpenSessionIsFulled = 0x08L,
        [EnumMember]
        NoRequestedSessionFound = 0x10L,
        [EnumMember]
        NoRequestedCinebenchResultFound = 0x20L,
        [EnumMember]
        NoRequested3DMark11ResultFound = 0x40L,
        [EnumMember]
        NoRequestedThermalTestFound = 0x80L,
        [EnumMember]
        SessionIsAlreadyClosed = 0x0100L,
        [EnumMember]
        TestTemperatureNotAligned = 0x0200L,
        [EnumMember]
        CpuTemperatureHitTcc = 0x0400L,
        [EnumMember]
        ThermalTestPowerSettingNotValid = 0x0800L,
        [EnumMember]
        ThermalTestMissingValidWorkload = 0x1000L,
        [EnumMember]
        ThermalTestPowerAndSettingNotAligned = 0x2000L,
        [EnumMember]
        ThermalTestPreworkloadSkinTemperatureNotAligned = 0x4000L,
        [EnumMember]
        ThermalTestPreworkloadSensorTemperatureNotAligned = 0x8000L,
        [EnumMember]
        ThermalTestAmbientIsNotStable = 0x010000L,
        [EnumMember]
        ThermalTestSkinTemperatureNotBalanced = 0x020000L,
        [EnumMember]
        ThermalTestSensorTemperatureNotBalanced = 0x040000L,
        [EnumMember]
        ThermalTestParticipantNotExist = 0x080000L,
        [EnumMember]
        ThermalTestFileNotValid = 0x100000L,
        [EnumMember]
        SystemScopeFileNotValid = 0x200000L,
        [EnumMember]
        File3DMark11NotValid = 0x400000L,
        [EnumMember]
        CpuPlatformNotSupported = 0x800000L,
        /// <summary>
        /// Highest bit in use (bit 24); a new code needs the next unused bit, 0x02000000L, so
        /// existing combinations keep their meaning.
        /// </summary>
        [EnumMember]
        UnexpectedSamplePeriod = 0x01000000L,
    }
}
