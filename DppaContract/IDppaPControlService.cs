/*
 * Declares WCF operations that compute thermal test settings, overall test progress and a
 * DptfSetting for a session from the target temperature, precision, step and power limits.
 * Failures come back as DppaServiceError faults.
 */
using System.ServiceModel;

namespace Intel.Cysafen.Dppa.Contract
{
    [ServiceContract]
    public interface IDppaPControlService
    {
        /// <summary>
        /// fastMode defaults to false only for callers compiled against this interface.
        /// </summary>
        [OperationContract, FaultContract(typeof(DppaServiceError))]
        ThermalTestSetting GetThermalTestSuggestion(int sessionId, string machineId, string participant, double testTemperature, double tuningPrecision, double maxSearchPower, bool fastMode = false);

        [OperationContract, FaultContract(typeof(DppaServiceError))]
        double GetTotalThermalTestProgress(int sessionId, string machineId, double testTemperature, double tuningPrecision, double maxSearchPower);
        [OperationContract, FaultContract(typeof(DppaServiceError))]
        DptfSetting CalculateDptfParameters(int sessionId, string machineId, string participant, double testTemperature, double stepSize, bool ignoreWarning);
    }
}
