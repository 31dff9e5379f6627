using System.Linq;

namespace Intel.Cysafen.Dppa.Service
{
    // define global variable
    static class AppData
    {
        /// <summary>
        /// Bare file names with no directory part, so the folder they end up in is set wherever
        /// they are opened. All members here are get-only and keep their initial values for the
        /// life of the process.
        /// </summary>
        public static string DatabaseFileName { get; } = "dppa.db";
        public static string KeyFileName { get; } = "dppa.key";
        /// <summary>
        /// Must stay within 1 to 65535 to be usable as a port number.
        /// </summary>
        public static int ServicePort { get; } = 58888;

        /// <summary>
        /// Fixed names used to tell the two temperature sources apart. Any text already stored or
        /// compared under these names stops matching if a value changes.
        /// </summary>
        public static string ParticipantNameTCPU { get; } = "TCPU";
        public static string ParticipantNameIETM { get; } = "IETM";

        // start with 0
        public static int TatSingleValueRowIndex { get; } = 5;


        // minimum interval near every workload measurement in second
        public static int WorkloadAverageWindow { get; } = 600;

        // maximum time from idle to start workload in second
        public static int WorkloadStartCheckThreshold { get; } = 60;

        // if the turboline is stable within +- the threshold in celsius degree for specifed window, we consider there is no ambient fluctuation around the workload
        public static double AmbientFluctuationThreshold { get; } = 3;


        // in second, TurboStats do affect platform thermal and we need to exclude the turbating period
        public static int ExcludeTurboPeriod { get; } = 120;

        // if a CPU has been tested with multiple platforms, when a platform hit Tcc due count threshold even the current one does not
        public static int HitTccTimesThreshold { get; } = 10;


        // interval to test if the idle temperature is stable in second
        public static int StableTemperatureWindow { get; } = 1800;

        // if the maximum to minimum of 30 minutes skin temperature is not greater than the threshold in celsius degree, we consider the idle temperature stable
        public static double StableSkinTemperatureThreshold { get; } = 0.5;

        // if the maximum to minimum of 30 minutes TCPU sensor is not greater than the threshold, we consider the idle temperature stable
        public static double StableSensorTemperatureThreshold { get; } = 2;


        // in the Cinebench test, when the difference of the 1st loop to the average score is more than the threshold, we consider the 1st loop power/performance bound
        public static double PowerPerformanceDifferenceThreshold { get; } = 0.15;


        // interval to check if the temperature is stable before workload starts in second
        public static int PreworkloadTemperatureWindow { get; } = 60;

        // if the maximum to miminal skin temperature before workload is not less than the threshold in celsius degree, we consider the prelimarily workload thermal steady state
        public static double PreworkloadSkinTemperatureDifferenceThreshold { get; } = 1.5;

        // if the maximum to miminal TCPU sensor before workload is not less than the threshold, we consider the prelimarily workload thermal steady state
        public static double PreworkloadSensorTemperatureDifferenceThreshold { get; } = 3;


        // standard test procedure (even if they failed afterward) must be idle no fewer than the time in second
        public static int StandardThermalTestIdleSecond { get; } = 90 * 60;

        // standard test procedure (even if they failed afterward) must be workload no fewer than the time in second
        public static int StandardThermalTestWorkloadSecond { get; } = 120 * 60;
    }
}
