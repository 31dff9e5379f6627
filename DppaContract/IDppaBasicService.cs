/*
 * Declares the WCF operations clients call to register a machine, which returns a Session. Clients
 * also list and close sessions, upload raw benchmark and thermal test data, and read back
 * overviews and single results. Every operation declares a fault contract of DppaServiceError, so
 * a failure reaches the client as a FaultException<DppaServiceError> whose detail carries the
 * error bits instead of a return value.
 */
using System.ServiceModel;

namespace Intel.Cysafen.Dppa.Contract
{
    [ServiceContract]
    public interface IDppaBasicService
    {
        [OperationContract, FaultContract(typeof(DppaServiceError))]
        DppaServiceStatus QueryServiceStatus();

        /// <summary>
        /// The compiler applies the default of true at the call site, so it holds only for callers
        /// compiled against this interface; a proxy generated from service metadata need not carry
        /// it.
        /// </summary>
        [OperationContract, FaultContract(typeof(DppaServiceError))]
        Session[] QuerySessions(string machineId, bool ongoing = true);

        [OperationContract, FaultContract(typeof(DppaServiceError))]
        Session RegisterMachine(SystemData sysData, string cpuId, string machineId, string customer, string project, string formFactor, string sampleStage, SystemSetting defaultSetting, double thermalCoolingCapability);

        [OperationContract, FaultContract(typeof(DppaServiceError))]
        void ForceCloseOldestSession();

        [OperationContract, FaultContract(typeof(DppaServiceError))]
        void CloseSession(int sessionId, string machineId);

        /// <summary>
        /// Session-level queries take the session id and a machineId together.
        /// </summary>
        [OperationContract, FaultContract(typeof(DppaServiceError))]
        SessionOverview QuerySessionOverview(int sessionId, string machineId);

        [OperationContract, FaultContract(typeof(DppaServiceError))]
        ThermalTestOverview[] QueryThermalTestOverview(int sessionId, string machineId);

        [OperationContract, FaultContract(typeof(DppaServiceError))]
        CinebenchOverview[] QueryCinebenchOverview(int sessionId, string machineId);

        [OperationContract, FaultContract(typeof(DppaServiceError))]
        SystemInformation QuerySystemInformation(int sessionId, string machineId);

        [OperationContract, FaultContract(typeof(DppaServiceError))]
        Overview3DMark11[] QueryOverview3DMark11(int sessionId, string machineId);

        /// <summary>
        /// Single-result queries are keyed by the result's own id rather than a session id, but
        /// still take machineId.
        /// </summary>
        [OperationContract, FaultContract(typeof(DppaServiceError))]
        ThermalTest QueryThermalTest(int thermalTestId, string machineId);

        [OperationContract, FaultContract(typeof(DppaServiceError))]
        CinebenchResult QueryCinebenchResult(int cinebenchResultId, string machineId);

        [OperationContract, FaultContract(typeof(DppaServiceError))]
        Result3DMark11 Query3DMark11Result(int result3DMark11Id, string machineId);

        /// <summary>
        /// The raw file travels as one byte array, so the whole file must fit within the binding's
        /// maximum received message size.
        /// </summary>
        [OperationContract, FaultContract(typeof(DppaServiceError))]
        ThermalTest UploadThermalTest(byte[] rawData, int sessionId, string machineId, SystemSetting systemSetting, int phidgetSkinChannel, int phidgetAmbientChannel, double testTemperature, int idleSecond, int workloadSecond);

        [OperationContract, FaultContract(typeof(DppaServiceError))]
        CinebenchResult UploadCinebenchResult(byte[] rawData, int sessionId, string machineId, SystemSetting systemSetting);

        [OperationContract, FaultContract(typeof(DppaServiceError))]
        Result3DMark11 Upload3DMark11Result(byte[] rawData, int sessionId, string machineId, SystemSetting systemSetting);
    }
}
