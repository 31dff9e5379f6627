/*
 * Implements the service contracts for a thermal-tuning workflow: a client registers a machine to
 * open a session, uploads compressed thermal test logs and benchmark score logs into it, and then
 * asks for the next power limit to test or for derived passive-cooling parameters. Each public
 * method hands a private worker to WrapperFunction, which times the call, stores an execution
 * record, logs it and turns any exception that is not already a typed fault into one. Workers that
 * touch a session first run CheckSessionMachineAligned, which requires the session to exist, be
 * open and belong to the caller's machine id, and then binds it as this instance's current
 * session. Uploads store the raw bytes before parsing them into derived records. The suggestion
 * and parameter calculations later re-read those raw logs from SQLite and reuse the signal helpers
 * near the end of the class.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;

using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Shared;
using Intel.Cysafen.Dppa.Service.Support;

namespace Intel.Cysafen.Dppa.Service.Core
{
    /// <summary>
    /// Holds one piece of mutable state, CurrentSession, which every successful session check
    /// overwrites and every execution record reads; the other fields are set once by the
    /// constructor and only read afterwards.
    /// </summary>
    internal class ServiceCore : IDppaService, IDppaBasicService, IDppaPControlService
    {
        /// <summary>
        /// Reported unchanged as the service start time in every status query.
        /// </summary>
        private DateTime StartTime;
        private Logger Logger;

        /// <summary>
        /// Zero until a session is first registered or checked. CheckAndSetCurrentSession treats
        /// only positive values as an already-bound session, and WrapperFunction stamps whatever
        /// value this holds at the end of a call onto the execution record.
        /// </summary>
        private int CurrentSession;

        // for machine verification
        private CpuPlatform[] AllSupportedPlatform;

        private Action ShutdownService;

        /// <summary>
        /// Smoothing gain for GetLowPassFiltered on skin channels and on participant sensors other
        /// than the CPU, which uses 0.4 instead.
        /// </summary>
        private const double defaultFilterRatio = 0.2;

        internal ServiceCore(Logger logger, DateTime startTime, CpuPlatform[] allSupportedPlatform, Action shutdownService)
        {
            this.StartTime = startTime;
            this.Logger = logger;
            this.AllSupportedPlatform = allSupportedPlatform;
            this.ShutdownService = shutdownService;
        }

        /// <summary>
        /// Builds a fault carrying only the error code, so the client can branch on Detail.
        /// </summary>
        private static FaultException<DppaServiceError> GetFaultException(DppaServiceError error)
        {
            return new FaultException<DppaServiceError>(error);
        }

        /// <summary>
        /// Wraps an arbitrary exception as UnexpectedErrorOccurs and keeps its type name and
        /// message in the fault reason, in the form "TypeName: message".
        /// </summary>
        private static FaultException<DppaServiceError> GetFaultException(Exception e)
        {
            return new FaultException<DppaServiceError>(DppaServiceError.UnexpectedErrorOccurs, String.Format("{0}: {1}", e.GetType().Name, e.Message));
        }

        /// <summary>
        /// None means there is nothing to report. Any other value, including several codes combined
        /// with |= by the parameter calculation, is thrown as one fault.
        /// </summary>
        private static void ThrowIfException(DppaServiceError error)
        {
            if (error != DppaServiceError.None)
            {
                throw GetFaultException(error);
            }
        }

        /// <summary>
        /// Warns, but still rebinds, when this instance already served a different positive session
        /// id; the incoming id always replaces the old one.
        /// </summary>
        private void CheckAndSetCurrentSession(int sessionId)
        {
            if (CurrentSession > 0 && CurrentSession != sessionId)
            {
                Logger.Warning("Unexpected session and service instance mis-aligned");
            }

            CurrentSession = sessionId;
        }

        /// <summary>
        /// The "ss\.ffff" format prints only the seconds component and four fractional digits, so a
        /// call lasting 75.5 seconds is logged as 15.5000. Unexpected errors show the captured
        /// exception's type and message; other failures show the error code.
        /// </summary>
        private string GenExecutionLogString(ExecutionRecord record, Exception e)    
        {
            return String.Format(
                "Session {0} execute '{1}', duration: {2}, result: {3}",
                record.SessionId,
                record.Function,
                record.Duration.ToString(@"ss\.ffff"),
                record.ResultCode == DppaServiceError.None ? "Success" :
                record.ResultCode == DppaServiceError.UnexpectedErrorOccurs && e != null ? String.Format("{0}: {1}", e.GetType().Name, e.Message) :
                String.Format("Error: {0}", record.ResultCode));
        }

        /// <summary>
        /// Runs a void worker under bookkeeping. The compiler fills caller with the calling
        /// member's name, so each public method is recorded under its own name. Typed faults keep
        /// their error code and are rethrown; any other exception is recorded as
        /// UnexpectedErrorOccurs and replaced by a fault. The finally block runs on success and
        /// failure alike, so every call, including a rejected one, inserts one execution record and
        /// writes one log line.
        /// </summary>
        private void WrapperFunction(Action action, [CallerMemberName] string caller = null)
        {
            var record = new ExecutionRecord();
            record.Function = caller;
            record.BeginTime = Utilities.GetCurrentTime();

            record.ResultCode = DppaServiceError.None;
            Exception exception = null;
            try
            {
                action();
            }
            catch (FaultException<DppaServiceError> fe)
            {
                record.ResultCode = fe.Detail;
                throw fe;
            }
            catch (Exception e)
            {
                record.ResultCode = DppaServiceError.UnexpectedErrorOccurs;
                exception = e;
                throw GetFaultException(e);
            }
            finally
            {
                // SessionId is read here rather than at the start, so a call that binds a session
                // during its run, such as registration, is recorded under the new id. Calls that
                // never check a session are recorded under whichever session this instance last
                // bound.
                record.Duration = new TimeSpan(Utilities.GetCurrentTime().Ticks - record.BeginTime.Ticks);
                record.SessionId = CurrentSession;
                record.InsertDatabase();
                
                Logger.Verbose(GenExecutionLogString(record, exception));
            }
        }

        /// <summary>
        /// Same bookkeeping as the void overload, for workers that return a value; the value passes
        /// through unchanged.
        /// </summary>
        private T WrapperFunction<T>(Func<T> action, [CallerMemberName] string caller = null)
        {
            var record = new ExecutionRecord();
            record.Function = caller;
            record.BeginTime = Utilities.GetCurrentTime();

            record.ResultCode = DppaServiceError.None;
            Exception exception = null;
            try
            {
                return action();
            }
            catch (FaultException<DppaServiceError> fe)
            {
                record.ResultCode = fe.Detail;
                throw fe;
            }
            catch (Exception e)
            {
                record.ResultCode = DppaServiceError.UnexpectedErrorOccurs;
                exception = e;
                throw GetFaultException(e);
            }
            finally
            {
                record.Duration = new TimeSpan(Utilities.GetCurrentTime().Ticks - record.BeginTime.Ticks);
                record.SessionId = CurrentSession;
                record.InsertDatabase();

                Logger.Verbose(GenExecutionLogString(record, exception));
            }
        }

        /// <summary>
        /// Re-parses the decompressed log and hands the test's power setting to the parser's
        /// OverridePowerSetting, whose effect the parser defines. It runs inside the upload's
        /// InvalidDataException handler, so a failure there rejects the file as
        /// ThermalTestFileNotValid.
        /// </summary>
        private void ValidateThermalTestSystemSetting(byte[] rawData, ThermalTest thermalTest)
        {
            using (var parser = new TatLogParser(Utilities.Decompressed(rawData)))
            {
                var powerSetting = thermalTest.SystemSetting.PowerSetting;
                parser.OverridePowerSetting(powerSetting);
            }
        }

        /// <summary>
        /// Until the assignment at the end, WorkloadStartIndex holds idleSecond, so the TCC check,
        /// the average power, the stable skin search and the pre-workload average all treat the
        /// idle length as the workload start. The detected start from GetWorkloadStart is stored
        /// only at the end. It is -1 when detection disagrees with idleSecond, and later code reads
        /// that -1 as "no valid workload".
        /// </summary>
        private ThermalTest GenThermalTest(byte[] rawData, int id, int sessionId, SystemSetting systemSetting, int phidgetSkinChannel, int phidgetAmbientChannel, double testTemperature, int idleSecond, int workloadSecond)
        {
            ThermalTest thermalTest = new ThermalTest();

            thermalTest.Id = id;
            thermalTest.SessionId = sessionId;
            thermalTest.SystemSetting = systemSetting;

            thermalTest.TestTemperature = testTemperature;

            using (var parser = new TatLogParser(Utilities.Decompressed(rawData)))
            {
                // Required columns are validated before any of the header lookups below.
                parser.ValidateRequiredColumn(true);
                
                // ambient is stable
                var ambientPhidget = parser.GetNumericFiltered(TatLogParserExt.HeaderPhidgetAmbient);
                // Ambient counts as stable only if the ambient probe's full range stays under the
                // fluctuation threshold and the ambient thermocouple channel also stays within
                // half that threshold of the requested test temperature.
                thermalTest.AmbientIsStable = CheckIfPhidgetAmbientSensorIsStable(ambientPhidget);

                var ambientSensor = parser.GetNumericFiltered(String.Format(TatLogParserExt.HeaderPhidgetChannel, phidgetAmbientChannel));
                thermalTest.AmbientIsStable &= CheckIfAmbientThermalCoupleIsStable(ambientSensor, testTemperature);

                // workload
                var cpuTemperature = parser.GetNumeric(TatLogParserExt.HeaderCpuTemperature);

                var workloadStart = GetWorkloadStart(cpuTemperature, phidgetSkinChannel, idleSecond);
                thermalTest.WorkloadStartIndex = idleSecond;

                // TCC hit
                var systemInformation = SystemInformationExt.InitFromDatabase(sessionId);
                // Tj max comes from the session's stored system information; without it the TCC
                // limit cannot be derived, so the upload fails.
                if (systemInformation == null)
                {
                    throw GetFaultException(DppaServiceError.UnexpectedErrorOccurs);
                }

                // The TCC limit is Tj max minus the logged offset, for example 100 − 5 = 95. A
                // single CPU sample at or above it after the turbo exclusion period sets HitTcc.
                var maxTemperature = systemInformation.GetTjMax() - parser.GetOneNumeric(TatLogParserExt.HeaderTccOffset);
                thermalTest.HitTcc = CheckTargetTemperatureHit(cpuTemperature, maxTemperature, thermalTest.WorkloadStartIndex + AppData.ExcludeTurboPeriod);

                // average package power
                var packagePower = parser.GetNumeric(TatLogParserExt.HeaderPackagePower);
                // Power is averaged from the end of the turbo exclusion window to the end of the
                // log. For example, idleSecond 120 and an exclusion of 30 average samples 150
                // onward.
                thermalTest.WorkloadAveragePower = GetWorkloadAveragePower(packagePower, thermalTest.WorkloadStartIndex + AppData.ExcludeTurboPeriod);

                // skin phidget filtered
                var skinPhidget = parser.GetNumericFiltered(String.Format(TatLogParserExt.HeaderPhidgetChannel, phidgetSkinChannel));
                // The skin channel arrives as nullable samples. GetLowPassFiltered also nulls
                // samples that jump away from its running estimate, so the stable search below
                // sees gaps rather than spikes.
                var skinPhidgetFiltered = GetLowPassFiltered(skinPhidget, defaultFilterRatio);

                // check stable skin phidget
                int skinIndex;
                double stableTemp;
                // When the window would run past the end of the log, the index and temperature
                // both stay -1, and the parameter calculation later rejects the negative skin
                // temperature. Otherwise the index is either the first window within the threshold
                // or the window with the smallest range.
                GetStableTemperature(skinPhidgetFiltered, thermalTest.WorkloadStartIndex, AppData.StableTemperatureWindow, AppData.StableSkinTemperatureThreshold, out skinIndex, out stableTemp);
                thermalTest.WorkloadSkinBalanceIndex = skinIndex;
                thermalTest.WorkloadSkinTemperature = stableTemp;
                
                // average prework skin temperature
                thermalTest.PreworkloadSkinTemperature = GetAverage(skinPhidgetFiltered, thermalTest.WorkloadStartIndex - AppData.PreworkloadTemperatureWindow, thermalTest.WorkloadStartIndex - 1);

                thermalTest.WorkloadStartIndex = workloadStart;
            }

            return thermalTest;
        }

        /// <summary>
        /// Combines the client's hardware and firmware fields with the session id, CPU id, project
        /// labels, default setting and cooling capability into one record.
        /// </summary>
        private SystemInformation GenSystemInformation(SystemData sysData, int sessionId, string cpuId, string customer, string project, string formFactor, string sampleStage, SystemSetting defaultSetting, double thermalCoolingCapability)
        {
            return new SystemInformation
            {
                CpuId = cpuId,

                SessionId = sessionId,
                Customer = customer,
                Project = project,
                FormFactor = formFactor,
                SampleStage = sampleStage,

                Processor = sysData.Processor,
                Memory = sysData.Memory,
                Panel = sysData.Panel,
                Storage = sysData.Storage,

                BIOS = sysData.BIOS,
                ME = sysData.ME,
                MCU = sysData.MCU,
                IGfxVersion = sysData.IGfxVersion,
                ChipsetVersion = sysData.ChipsetVersion,
                DptfVersion = sysData.DptfVersion,

                OS = sysData.OS,

                DefaultSystemSetting = defaultSetting,

                ThermalCoolingCapability = thermalCoolingCapability
            };
        }

        /// <summary>
        /// Each parsed result block becomes one score entry, and a block in which not one field
        /// parses is skipped, so Scores may end up empty.
        /// </summary>
        private Result3DMark11 GenResult3DMark11(byte[] rawData, int id, int sessionId, SystemSetting systemSetting)
        {
            Result3DMark11 result = new Result3DMark11();
            result.Id = id;

            result.SessionId = sessionId;
            result.SystemSetting = systemSetting;

            // The whole log is lowercased and round-tripped through the system default code page
            // before parsing, which is why every key lookup below uses lowercase names.
            string decompressed = Encoding.Default.GetString(Utilities.Decompressed(rawData)).ToLower();
            Log3DMark11Parser m3d = new Log3DMark11Parser(Encoding.Default.GetBytes(decompressed));
            for (int j = 0; j < m3d.Content.Count; j++)
            {
                Result3DMark11.Score score = new Result3DMark11.Score();

                score.TotalScore = GetTotalScore(m3d, j);

                score.GraphicsScore = GetGraphicsScore(m3d, j);
                score.PhysicsScore = GetPhysicsScore(m3d, j);
                score.CombinedScore = GetCombinedScore(m3d, j);

                score.GraphicsTest1Fps = GetGraphicsTest1Fps(m3d, j);
                score.GraphicsTest2Fps = GetGraphicsTest2Fps(m3d, j);
                score.GraphicsTest3Fps = GetGraphicsTest3Fps(m3d, j);
                score.GraphicsTest4Fps = GetGraphicsTest4Fps(m3d, j);

                score.PhysicsTestFps = GetPhysicsTestFps(m3d, j);
                score.CombinedTestFps = GetCombinedTestFps(m3d, j);

                // All ten fields are null only when none of the block's keys were present or
                // parsable.
                if (!score.TotalScore.HasValue && !score.GraphicsScore.HasValue && !score.PhysicsScore.HasValue && !score.CombinedScore.HasValue && !score.GraphicsTest1Fps.HasValue
                    && !score.GraphicsTest2Fps.HasValue && !score.GraphicsTest3Fps.HasValue && !score.GraphicsTest4Fps.HasValue && !score.PhysicsTestFps.HasValue && !score.CombinedTestFps.HasValue)
                {
                    continue;
                }

                result.Scores.Add(score);
            }

            return result;
        }

        /// <summary>
        /// Each value the parser yields becomes one score, in log order, with no filtering.
        /// </summary>
        private CinebenchResult GenCinebenchResult(byte[] rawData, int id, int sessionId, SystemSetting systemSetting)
        {
            CinebenchResult result = new CinebenchResult();
            result.Id = id;

            result.SessionId = sessionId;
            result.SystemSetting = systemSetting;

            CinebenchLogParser parser = new CinebenchLogParser(Utilities.Decompressed(rawData));
            for (int i = 0; i < parser.Content.Count; i++)
            {
                result.Scores.Add(new CinebenchResult.Score { Value = parser.Content[i] });
            }
            return result;
        }

        /// <summary>
        /// CurrentSession in the status is the number of open sessions across all machines, not
        /// this instance's bound session id.
        /// </summary>
        private DppaServiceStatus _queryServiceStatus()
        {
            return new DppaServiceStatus
            {
                StartTime = this.StartTime,
                CurrentTime = Utilities.GetCurrentTime(),
                CurrentSession = SessionExt.QuerySession(true).Length,
                SupportedPlatform = this.AllSupportedPlatform
            };
        }

        /// <summary>
        /// Matches the machine id exactly and case-sensitively; ongoing is passed through to the
        /// session query.
        /// </summary>
        private Session[] _querySessions(string machineId, bool ongoing = true)
        {
            var sessions = new List<Session>();
            foreach (var session in SessionExt.QuerySession(ongoing))
            {
                if (session.MachineId == machineId)
                {
                    sessions.Add(session);
                }
            }

            return sessions.ToArray();
        }

        /// <summary>
        /// Order matters here. A machine with an open session is rejected before the platform
        /// check. The session row is inserted first because its generated id is needed to bind the
        /// instance and to tag the system information. defaultSetting is modified in place so that
        /// it carries the new session id.
        /// </summary>
        private Session _registerMachine(SystemData sysData, string cpuId, string machineId, string customer, string project, string formFactor, string sampleStage, SystemSetting defaultSetting, double thermalCoolingCapability)
        {
            foreach (var existing in SessionExt.QuerySession(true))
            {
                if (existing.MachineId == machineId)
                {
                    throw GetFaultException(DppaServiceError.MachineAlreadyHasOpenSession);
                }
            }

            if (!Utilities.IsSupportedPlatform(cpuId, this.AllSupportedPlatform))
            {
                throw GetFaultException(DppaServiceError.CpuPlatformNotSupported);
            }

            var session = new Session();
            session.MachineId = machineId;
            session.StartTime = Utilities.GetCurrentTime();

            // The id returned by the insert becomes the session id used by every later call for
            // this machine.
            session.SessionId = session.InsertDatabase();

            CheckAndSetCurrentSession(session.SessionId);

            defaultSetting.SessionId = session.SessionId;
            GenSystemInformation(sysData, session.SessionId, cpuId, customer, project, formFactor, sampleStage, defaultSetting, thermalCoolingCapability).InsertDatabase();

            return session;
        }

        /// <summary>
        /// Gatekeeper for every session-scoped call. A missing session, a closed session and a
        /// foreign machine are reported as distinct faults, checked in that order. Only a check
        /// that passes rebinds CurrentSession.
        /// </summary>
        private void CheckSessionMachineAligned(int sessionId, string machineId)
        {
            var session = SessionExt.InitFromDatabase(sessionId);
            if (session == null)
            {
                throw GetFaultException(DppaServiceError.NoRequestedSessionFound);
            }

            if (!session.IsOpen)
            {
                throw GetFaultException(DppaServiceError.SessionIsAlreadyClosed);
            }

            if (session.MachineId != machineId)
            {
                throw GetFaultException(DppaServiceError.SessionAndMachineNotAligned);
            }

            CheckAndSetCurrentSession(sessionId);
        }

        /// <summary>
        /// The session is loaded again after the check. A false return from CloseSession is
        /// reported as already closed, which covers a session that was closed between the check and
        /// this call.
        /// </summary>
        private void _closeSession(int sessionId, string machineId)
        {
            CheckSessionMachineAligned(sessionId, machineId);

            var session = SessionExt.InitFromDatabase(sessionId);
            if (session == null)
            {
                throw GetFaultException(DppaServiceError.UnexpectedErrorOccurs);
            }

            if (!session.CloseSession())
            {
                throw GetFaultException(DppaServiceError.SessionIsAlreadyClosed);
            }
        }

        /// <summary>
        /// Closes the open session with the earliest start time across all machines, with no
        /// machine check. Ties keep the first session in query order, an empty list does nothing,
        /// and the result of CloseSession is ignored.
        /// </summary>
        private void _forceCloseOldestSession()
        {
            var sessions = SessionExt.QuerySession(true);
            // DateTime.MaxValue as the seed makes any real start time older, so the first session
            // always becomes the initial candidate.
            var oldestTime = DateTime.MaxValue;
            var index = -1;

            for (int i = 0; i < sessions.Length; i++)
            {
                if (sessions[i].StartTime < oldestTime)
                {
                    index = i;
                    oldestTime = sessions[i].StartTime;
                }
            }

            if (index > -1)
            {
                var session = SessionExt.InitFromDatabase(sessions[index].SessionId);
                if (session == null)
                {
                    throw GetFaultException(DppaServiceError.UnexpectedErrorOccurs);
                }

                session.CloseSession();
            }
        }

        private SessionOverview _querySessionOverview(int sessionId, string machineId)
        {
            CheckSessionMachineAligned(sessionId, machineId);

            return SessionInformationExt.GetSessionOverview(sessionId);
        }

        private ThermalTestOverview[] _queryThermalTestOverview(int sessionId, string machineId)
        {
            CheckSessionMachineAligned(sessionId, machineId);

            return ThermalTestExt.QuerySessionOverview(sessionId);
        }

        private CinebenchOverview[] _queryCinebenchOverview(int sessionId, string machineId)
        {
            CheckSessionMachineAligned(sessionId, machineId);

            return CinebenchResultExt.QuerySessionOverview(sessionId);
        }

        private Overview3DMark11[] _queryOverview3DMark11(int sessionId, string machineId)
        {
            CheckSessionMachineAligned(sessionId, machineId);

            return Result3DMark11Ext.QuerySessionOverview(sessionId);
        }

        /// <summary>
        /// A session that passes the check but has no system information row is reported as
        /// NoRequestedSessionFound.
        /// </summary>
        private SystemInformation _querySystemInformation(int sessionId, string machineId)
        {
            CheckSessionMachineAligned(sessionId, machineId);

            var sysInfo = SystemInformationExt.InitFromDatabase(sessionId);
            if (sysInfo == null)
            {
                throw GetFaultException(DppaServiceError.NoRequestedSessionFound);
            }

            return sysInfo;
        }

        /// <summary>
        /// Result lookups load the record first and then check the record's own session against the
        /// machine. Results that belong to closed sessions or to other machines are therefore
        /// refused even though the row exists.
        /// </summary>
        private CinebenchResult _queryCinebenchResult(int cinebenchResultId, string machineId)
        {
            var result = CinebenchResultExt.InitFromDatabase(cinebenchResultId);
            if (result == null)
            {
                throw GetFaultException(DppaServiceError.NoRequestedCinebenchResultFound);
            }

            CheckSessionMachineAligned(result.SessionId, machineId);

            return result;
        }

        private Result3DMark11 _query3DMark11Result(int result3DMark11Id, string machineId)
        {
            var result = Result3DMark11Ext.InitFromDatabase(result3DMark11Id);
            if (result == null)
            {
                throw GetFaultException(DppaServiceError.NoRequested3DMark11ResultFound);
            }

            CheckSessionMachineAligned(result.SessionId, machineId);

            return result;
        }

        private ThermalTest _queryThermalTest(int thermalTestId, string machineId)
        {
            var test = ThermalTestExt.InitFromDatabase(thermalTestId);
            if (test == null)
            {
                throw GetFaultException(DppaServiceError.NoRequestedThermalTestFound);
            }

            CheckSessionMachineAligned(test.SessionId, machineId);
            return test;
        }

        /// <summary>
        /// The raw bytes are stored before parsing, and their row id becomes the result id. Parse
        /// errors are not caught here, so they reach the wrapper as UnexpectedErrorOccurs.
        /// </summary>
        private CinebenchResult _uploadCinebenchResult(byte[] rawData, int sessionId, string machineId, SystemSetting systemSetting)
        {
            CheckSessionMachineAligned(sessionId, machineId);

            var id = CinebenchResultExt.InsertRaw(rawData);

            var cinebenchResult = GenCinebenchResult(rawData, id, sessionId, systemSetting);
            cinebenchResult.InsertDatabase();
            return cinebenchResult;
        }

        /// <summary>
        /// Uses the same order as the other uploads: raw row first, then parse. Only
        /// InvalidDataException becomes the file-not-valid code for this log type; other parse
        /// exceptions reach the wrapper as unexpected errors. A rejected file leaves its raw row
        /// stored without a parsed record.
        /// </summary>
        private Result3DMark11 _upload3DMark11Result(byte[] rawData, int sessionId, string machineId, SystemSetting systemSetting)
        {
            CheckSessionMachineAligned(sessionId, machineId);

            var id = Result3DMark11Ext.InsertRaw(rawData);

            Result3DMark11 result3DMark11;
            try
            {
                result3DMark11 = GenResult3DMark11(rawData, id, sessionId, systemSetting);
            }
            catch (InvalidDataException)
            {
                throw GetFaultException(DppaServiceError.File3DMark11NotValid);
            }

            result3DMark11.InsertDatabase();
            
            return result3DMark11;
        }

        /// <summary>
        /// Stores the raw log together with its channel and timing parameters, then derives and
        /// checks the test. An InvalidDataException from either step becomes
        /// ThermalTestFileNotValid, and the raw row remains when that happens. The derived record
        /// is inserted only after both steps succeed.
        /// </summary>
        private ThermalTest _uploadThermalTest(byte[] rawData, int sessionId, string machineId, SystemSetting systemSetting, int phidgetSkinChannel, int phidgetAmbientChannel, double testTemperature, int idleSecond, int workloadSecond)
        {
            CheckSessionMachineAligned(sessionId, machineId);

            var id = ThermalTestExt.InsertRaw(rawData, phidgetSkinChannel, phidgetAmbientChannel, idleSecond, workloadSecond);

            ThermalTest thermalTest;
            try
            {
                thermalTest = GenThermalTest(rawData, id, sessionId, systemSetting, phidgetSkinChannel, phidgetAmbientChannel, testTemperature, idleSecond, workloadSecond);
                ValidateThermalTestSystemSetting(rawData, thermalTest);
            }
            catch (InvalidDataException)
            {
                throw GetFaultException(DppaServiceError.ThermalTestFileNotValid);
            }

            thermalTest.InsertDatabase();

            return thermalTest;
        }

        // for IDppaService
        public DppaServiceStatus QueryServiceStatus()
        {
            return WrapperFunction(() =>
                {
                    return _queryServiceStatus();
                });
        }

        // for IDppaBasicService
        public Session[] QuerySessions(string machineId, bool ongoing = true)
        {
            return WrapperFunction(() =>
                {
                    return _querySessions(machineId, ongoing);
                });
        }

        public Session RegisterMachine(SystemData sysData, string cpuId, string machineId, string customer, string project, string formFactor, string sampleStage, SystemSetting defaultSetting, double thermalCoolingCapability)
        {
            return WrapperFunction(() =>
                {
                    return _registerMachine(sysData, cpuId, machineId, customer, project, formFactor, sampleStage, defaultSetting, thermalCoolingCapability);
                });
        }

        public void CloseSession(int sessionId, string machineId)
        {
            WrapperFunction(() =>
                {
                    _closeSession(sessionId, machineId);
                });
        }

        public SessionOverview QuerySessionOverview(int sessionId, string machineId)
        {
            return WrapperFunction(() =>
                {
                    return _querySessionOverview(sessionId, machineId);
                });
        }

        public ThermalTestOverview[] QueryThermalTestOverview(int sessionId, string machineId)
        {
            return WrapperFunction(() =>
            {
                return _queryThermalTestOverview(sessionId, machineId);
            });
        }

        public CinebenchOverview[] QueryCinebenchOverview(int sessionId, string machineId)
        {
            return WrapperFunction(() =>
            {
                return _queryCinebenchOverview(sessionId, machineId);
            });
        }

        public Overview3DMark11[] QueryOverview3DMark11(int sessionId, string machineId)
        {
            return WrapperFunction(() =>
            {
                return _queryOverview3DMark11(sessionId, machineId);
            });
        }

        public SystemInformation QuerySystemInformation(int sessionId, string machineId)
        {
            return WrapperFunction(() =>
                {
                    return _querySystemInformation(sessionId, machineId);
                });
        }

        public ThermalTest QueryThermalTest(int thermalTestId, string machineId)
        {
            return WrapperFunction(() =>
                {
                    return _queryThermalTest(thermalTestId, machineId);
                });
        }

        public CinebenchResult QueryCinebenchResult(int cinebenchResultId, string machineId)
        {
            return WrapperFunction(() =>
            {
                return _queryCinebenchResult(cinebenchResultId, machineId);
            });
        }

        public Result3DMark11 Query3DMark11Result(int result3DMark11Id, string machineId)
        {
            return WrapperFunction(() =>
            {
                return _query3DMark11Result(result3DMark11Id, machineId);
            });
        }

        public ThermalTest UploadThermalTest(byte[] rawData, int sessionId, string machineId, SystemSetting systemSetting, int phidgetSkinChannel, int phidgetAmbientChannel, double testTemperature, int idleSecond, int workloadSecond)
        {
            return WrapperFunction(() =>
                {
                    return _uploadThermalTest(rawData, sessionId, machineId, systemSetting, phidgetSkinChannel, phidgetAmbientChannel, testTemperature, idleSecond, workloadSecond);
                });
        }

        public CinebenchResult UploadCinebenchResult(byte[] rawData, int sessionId, string machineId, SystemSetting systemSetting)
        {
            return WrapperFunction(() =>
                {
                    return _uploadCinebenchResult(rawData, sessionId, machineId, systemSetting);
                });
        }

        public Result3DMark11 Upload3DMark11Result(byte[] rawData, int sessionId, string machineId, SystemSetting systemSetting)
        {
            return WrapperFunction(() =>
                {
                    return _upload3DMark11Result(rawData, sessionId, machineId, systemSetting);
                });
        }

        public void ForceCloseOldestSession()
        {
            WrapperFunction(() =>
                {
                    _forceCloseOldestSession();
                });
        }

        #region Helper Functions

        // return the last index of the rising-part with max(averageSum)
        private int GetMaxRisingSumIndex(double[] input, int averageWindow)
        {
            // Uses a trailing window average that includes the current sample, over fewer samples
            // near the start. A run is a stretch of samples that each lie above their own window
            // average, and a run's score is its summed excess. Returns the first index of the run
            // with the largest score, or -1 if no sample ever exceeds its average. Example with
            // window 3 and input 10,10,10,20,30,30: the averages are 10,10,10,13.3,20,26.7, the
            // run starts at index 3, its score grows to 20, and 3 is returned.
            double slidingSum = 0;
            int averagedCount = 0;
            int risingLength = 0;

            double risingSum = 0;
            double maxRisingSum = 0;

            int maxIndex = -1;

            double average;

            for (int i = 0; i < input.Length; i++)
            {
                // Once the window is full, the oldest sample leaves before the current one enters,
                // so averagedCount never exceeds averageWindow.
                if (i >= averageWindow)
                {
                    slidingSum -= input[i - averageWindow];
                    averagedCount--;
                }

                slidingSum += input[i];
                averagedCount++;

                average = slidingSum / averagedCount;

                if (input[i] > average)
                {
                    risingLength++;
                    risingSum += input[i] - average;

                    if (risingSum > maxRisingSum)
                    {
                        maxRisingSum = risingSum;
                        maxIndex = i - risingLength + 1;
                    }
                }
                else
                {
                    // Any sample at or below its average ends the run, and the next run starts its
                    // score from zero.
                    risingLength = 0;
                    risingSum = 0;
                }
            }

            if (maxIndex == -1)
            {
                return -1;
            }

            return maxIndex;
        }

        /// <summary>
        /// Range of the non-null samples from startIndex on. With no values it returns
        /// Double.MinValue − Double.MaxValue, a huge negative number, so a stability test that
        /// compares the result with a positive threshold passes.
        /// </summary>
        private double GetMaxDifference(double?[] input, int startIndex)
        {
            double max = Double.MinValue;
            double min = Double.MaxValue;

            for (int i = startIndex; i < input.Length; i++)
            {
                if (!input[i].HasValue)
                {
                    continue;
                }

                double value = input[i].Value;

                if (value > max)
                {
                    max = value;
                }

                if (value < min)
                {
                    min = value;
                }
            }

            return max - min;
        }
        
        /// <summary>
        /// Largest absolute distance from target over the non-null samples. It returns
        /// Double.MinValue when none remain, which again compares below any threshold.
        /// </summary>
        private double GetMaxDifferenceFromTarget(double?[] input, int startIndex, double target)
        {
            double maxVariance = Double.MinValue;

            for (int i = startIndex; i < input.Length; i++)
            {
                if (!input[i].HasValue)
                {
                    continue;
                }

                double variance = Math.Abs(input[i].Value - target);
                if (variance > maxVariance)
                {
                    maxVariance = variance;
                }
            }

            return maxVariance;
        }

        /// <summary>
        /// Non-nullable form of the overload above; every sample from startIndex on counts.
        /// </summary>
        private double GetMaxDifferenceFromTarget(double[] input, int startIndex, double target)
        {
            double maxVariance = Double.MinValue;

            for (int i = startIndex; i < input.Length; i++)
            {
                double variance = Math.Abs(input[i] - target);
                if (variance > maxVariance)
                {
                    maxVariance = variance;
                }
            }

            return maxVariance;
        }

        /// <summary>
        /// Arithmetic mean over the half-open range [startIndex, endIndex); equal bounds give 0/0,
        /// which is NaN.
        /// </summary>
        private double GetAverage(double[] input, int startIndex, int endIndex)
        {
            double average = 0;
            for (int i = startIndex; i < endIndex; i++)
            {
                average += input[i];
            }

            return average / (endIndex - startIndex);
        }

        /// <summary>
        /// Mean of the non-null samples in [startIndex, endIndex). The divisor is the number of
        /// values found, so a range holding only nulls yields NaN. Callers pass endIndex = start −
        /// 1, so the sample just before the workload start is left out.
        /// </summary>
        private double GetAverage(double?[] input, int startIndex, int endIndex)
        {
            double sum = 0;
            int count = 0;
            for (int i = startIndex; i < endIndex; i++)
            {
                if (input[i].HasValue)
                {
                    sum += input[i].Value;
                    count++;
                }
            }

            return sum / count;
        }

        private static void swap(double[] data, int index1, int index2)
        {
            double temp = data[index1];
            data[index1] = data[index2];
            data[index2] = temp;
        }

        /// <summary>
        /// Lomuto partition: moves the pivot to the end, gathers smaller values on the left, places
        /// the pivot at storeIndex and returns that final position. Example: data 5,1,4,2 with
        /// pivot index 2 (value 4) ends as 1,2,4,5 and returns 2.
        /// </summary>
        private static int Partition(double[] data, int left, int right, int pivot)
        {
            double pivotValue = data[pivot];

            swap(data, pivot, right);

            int storeIndex = left;

            for (int i = left; i < right; ++i)
            {
                if (data[i] < pivotValue)
                {
                    swap(data, storeIndex, i);
                    ++storeIndex;
                }
            }

            swap(data, storeIndex, right);

            return storeIndex;
        }

        /// <summary>
        /// Quickselect: returns the value that would sit at index if data[left..right] were sorted.
        /// Each round partitions in place around the element currently at index and keeps only the
        /// side that contains index, so the array is reordered.
        /// </summary>
        private static double Select(double[] data, int left, int right, int index)
        {
            int pivot = index;

            while (true)
            {
                if (left == right)
                {
                    return data[left];
                }

                pivot = Partition(data, left, right, index);

                if (index < pivot)
                {
                    right = pivot - 1;
                }
                else if (index > pivot)
                {
                    left = pivot + 1;
                }
                else
                {
                    // index == pivot
                    break;
                }
            }

            return data[index];
        }

        private static double GetMax(List<double> data)
        {
            var array = data.ToArray();

            // Works on a copy, so the caller's list keeps its order; the largest value is the one
            // ranked last.
            return Select(array, 0, array.Length - 1, array.Length - 1);
        }

        private static double GetMin(List<double> data)
        {
            var array = data.ToArray();

            // Rank 0 of the copy is the smallest value.
            return Select(array, 0, array.Length - 1, 0);
        }

        // originally designed to smooth the thermal phidget
        private static double?[] GetLowPassFiltered(double?[] input, double filterRatio = defaultFilterRatio)
        {
            // Removes jumps rather than smoothing them. Each sample is compared with an estimate
            // that moves filterRatio of the way from the previous output toward it. A sample
            // further than filterRatio times its own value from that estimate is replaced by the
            // estimate, and the final pass then nulls every output that differs from the input.
            // With ratio 0.2 and a previous output of 30: input 31 gives estimate 30.2, within
            // 6.2, so 31 is kept; input 60 gives estimate 36, off by 24 > 12, so it becomes null
            // while 36 carries forward.
            var result = new double?[input.Length];

            // locate the first non-null number
            var beginIndex = 0;
            for (int i = beginIndex; i < input.Length; i++)
            {
                if (input[i].HasValue)
                {
                    beginIndex = i;
                    break;
                }
            }

            // The first real sample is copied unchanged and seeds the estimate.
            result[beginIndex] = input[beginIndex].Value;

            for (int i = beginIndex + 1; i < input.Length; i++)
            {
                if (!input[i].HasValue)
                {
                    result[i] = null;
                    continue;
                }

                // After a null, both the previous output and the difference count as 0, so the
                // estimate restarts at 0 and climbs 20% of the remaining way per sample. For a
                // steady positive reading, the first eight samples after a gap are nulled and the
                // ninth is kept again.
                double previous = result[i - 1] ?? 0;
                double smoothed = previous + filterRatio * ((input[i] - result[i - 1]) ?? 0);

                if (Math.Abs(input[i].Value - smoothed) > filterRatio * input[i].Value)
                {
                    result[i] = smoothed;
                }
                else
                {
                    result[i] = input[i];
                }
            }

            for (int i = 0; i < input.Length; i++)
            {
                // Replaced samples only served as the running estimate; they are not returned as
                // data.
                if (!BasicFunc.IsFloatEqual(result[i], input[i]))    // reset the gap
                {
                    result[i] = null;
                }
            }

            return result;
        }

        // returns true if found, otherwise false
        // startIndex points to the stable point
        private static bool GetStableTemperature(double?[] filtered, int index, int window, double threshold, out int startIndex, out double stableTemp)
        {
            // Searches from index for a window of window non-null samples whose max − min is at
            // most threshold, keeping a sorted list of the window's values and a count of nulls so
            // the window can reach past gaps. It returns true with the first such window's start.
            // Otherwise startIndex falls back to the window with the smallest range seen, or to 0
            // if the loop never ran. stableTemp is the mean of the non-null samples from
            // startIndex to startIndex + window − 1. Only the early out-of-range exit leaves both
            // outputs at -1, and that is what the callers' "< 0" checks detect.
            startIndex = -1; // negative value means "not found"
            stableTemp = -1;

            if (index + window > filtered.Length)
            {
                return false; // out of range
            }

            double minDiffValue = Double.MaxValue;

            // sorted sliding window
            var slidingWindow = new List<double>();
            int nullCount = 0;

            // Seeds the window starting at index − 1 and skips nulls, so index must be at least 1.
            for (int i = index - 1; slidingWindow.Count < window && i < filtered.Length; i++)
            {
                if (filtered[i].HasValue)
                {
                    slidingWindow.Add(filtered[i].Value);
                }
                else
                {
                    nullCount++;
                }
            }

            slidingWindow.Sort();

            int startIndexMinDiff = 0;

            for (int i = index; i + window + nullCount < filtered.Length; i++)
            {
                if (filtered[i - 1].HasValue)
                {
                    // List.Remove drops one equal value, which is enough because equal values in
                    // the window are interchangeable.
                    slidingWindow.Remove(filtered[i - 1].Value);
                }
                else
                {
                    nullCount--;
                }

                // Steps nullCount over a run of nulls so that the value added next is the next
                // real sample. It stops at the last position so the index stays inside the array.
                while (i + window + nullCount < filtered.Length - 1 && !filtered[i + window + nullCount].HasValue)
                {
                    nullCount++;
                }

                if (filtered[i + window + nullCount].HasValue)
                {
                    slidingWindow.Add(filtered[i + window + nullCount].Value);
                }

                slidingWindow.Sort();

                // The list is kept sorted, so its ends are the window's minimum and maximum.
                var minValue = slidingWindow[0];
                var maxValue = slidingWindow[slidingWindow.Count - 1];
                if (maxValue - minValue <= threshold)
                {
                    startIndex = i;
                    break;
                }

                if (minDiffValue > (maxValue - minValue))
                {
                    startIndexMinDiff = i;
                    minDiffValue = maxValue - minValue;
                }
            }

            var isFound = startIndex >= 0;
            if (startIndex < 0)
            {
                // cannot find a section meeting our need, return the section with min temp range
                startIndex = startIndexMinDiff;
            }

            // do average here
            double temp = 0;
            int realCount = 0;
            // The average re-reads the array from startIndex over a plain span of window
            // positions, so nulls in that span reduce realCount.
            for (int i = startIndex; i < window + startIndex; i++)
            {
                if (filtered[i].HasValue)
                {
                    temp += filtered[i].Value;
                    realCount++;
                }
            }

            stableTemp = temp / realCount;

            return isFound;
        }

        /// <summary>
        /// Accepts the detected rise only when it lies within WorkloadStartCheckThreshold samples
        /// of idleSecond. For example, with idle 120 and threshold 10, a detected start of 127
        /// returns 127, while 140 returns -1.
        /// </summary>
        private int GetWorkloadStart(double[] cpuTemperature, int phidgetSkinChannel, int idleSecond)
        {
            // workload sudden rising
            var workloadStart = GetMaxRisingSumIndex(cpuTemperature, AppData.WorkloadAverageWindow);
            if (Math.Abs(workloadStart - idleSecond) > AppData.WorkloadStartCheckThreshold)
            {
                return -1;
            }

            return workloadStart;
        }

        /// <summary>
        /// Looks at the whole log from index 0, not only the workload part.
        /// </summary>
        private bool CheckIfPhidgetAmbientSensorIsStable(double?[] ambientSensor)
        {
            return GetMaxDifference(ambientSensor, 0) < AppData.AmbientFluctuationThreshold;
        }

        /// <summary>
        /// Allows half the probe threshold, measured as distance from the requested test
        /// temperature rather than as a range.
        /// </summary>
        private bool CheckIfAmbientThermalCoupleIsStable(double?[] thermalCouple, double testTemperature)
        {
            return GetMaxDifferenceFromTarget(thermalCouple, 0, testTemperature) < AppData.AmbientFluctuationThreshold / 2;
        }

        /// <summary>
        /// Averages from workloadStart to the last sample of the log.
        /// </summary>
        private double GetWorkloadAveragePower(double[] cpuPower, int workloadStart)
        {
            return GetAverage(cpuPower, workloadStart, cpuPower.Length);
        }

        private bool CheckTargetTemperatureHit(double[] temperature, double target, int startIndex, int endIndex = -1, int threshold = 1)
        {
            // A negative endIndex, or one past the end, means the end of the array.
            endIndex = (endIndex < 0 | endIndex > temperature.Length) ? temperature.Length : endIndex;

            // Counts samples at or above target and returns true as soon as threshold of them have
            // been seen; they need not be consecutive.
            int count = 0;
            for (int i = startIndex; i < endIndex; i++)
            {
                if (temperature[i] >= target)
                {
                    count++;
                    if (count >= threshold)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the digit run captured after the first word character of the lowercase total-score
        /// value. Int32.Parse throws OverflowException for a run beyond int range, and because the
        /// upload only catches InvalidDataException, that reaches the wrapper as an unexpected
        /// error.
        /// </summary>
        private int? GetTotalScore(Log3DMark11Parser m3d, int resultIndex)
        {
            var totalKey = "_3dmarkscore";
            const string numberPattern = @"\w(\d+)";
            if (m3d.Content[resultIndex].ContainsKey(totalKey))
            {
                Regex numberRegex = new Regex(numberPattern);
                Match numberMatch = numberRegex.Match(m3d.Content[resultIndex][totalKey]);
                if (numberMatch.Success)
                {
                    return Int32.Parse(numberMatch.Groups[1].Value);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when the key is missing or the value is not a plain integer in the current
        /// culture; unlike ParseDouble, thousands separators are rejected.
        /// </summary>
        private int? ParseInt(Log3DMark11Parser m3d, int resultIndex, string name)
        {
            if (m3d.Content[resultIndex].ContainsKey(name))
            {
                int value;
                if (Int32.TryParse(m3d.Content[resultIndex][name], out value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Culture-invariant parse that accepts decimals, exponents and thousands separators, so
        /// "1,234.5" gives 1234.5; a missing or unparsable value gives null.
        /// </summary>
        private double? ParseDouble(Log3DMark11Parser m3d, int resultIndex, string name)
        {
            if (m3d.Content[resultIndex].ContainsKey(name))
            {
                double value;
                if (Double.TryParse(m3d.Content[resultIndex][name], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                {
                    return value;
                }
            }

            return null;
        }

        private int? GetGraphicsScore(Log3DMark11Parser m3d, int resultIndex)
        {
            // Key names below are lowercase because the whole log was lowercased before parsing.
            return ParseInt(m3d, resultIndex, "graphicsscore");
        }

        private int? GetPhysicsScore(Log3DMark11Parser m3d, int resultIndex)
        {
            return ParseInt(m3d, resultIndex, "physicsscore");
        }

        private int? GetCombinedScore(Log3DMark11Parser m3d, int resultIndex)
        {
            return ParseInt(m3d, resultIndex, "combinedscore");
        }

        private double? GetGraphicsTest1Fps(Log3DMark11Parser m3d, int resultIndex)
        {
            return ParseDouble(m3d, resultIndex, "graphicstest1_fps");
        }

        private double? GetGraphicsTest2Fps(Log3DMark11Parser m3d, int resultIndex)
        {
            return ParseDouble(m3d, resultIndex, "graphicstest2_fps");
        }

        private double? GetGraphicsTest3Fps(Log3DMark11Parser m3d, int resultIndex)
        {
            return ParseDouble(m3d, resultIndex, "graphicstest3_fps");
        }

        private double? GetGraphicsTest4Fps(Log3DMark11Parser m3d, int resultIndex)
        {
            return ParseDouble(m3d, resultIndex, "graphicstest4_fps");
        }

        private double? GetPhysicsTestFps(Log3DMark11Parser m3d, int resultIndex)
        {
            return ParseDouble(m3d, resultIndex, "physicstest_fps");
        }

        private double? GetCombinedTestFps(Log3DMark11Parser m3d, int resultIndex)
        {
            return ParseDouble(m3d, resultIndex, "combinedtest_fps");
        }

        private TatLogParser GetTatLogParser(int thermalTestId)
        {
            // Streams one thermal test's stored compressed log out of SQLite, then decompresses it
            // into a new parser. The caller owns the returned parser and disposes it; the
            // connection and reader are closed here.
            var sqlString = "SELECT `CompressedRaw` FROM `ThermalTest` WHERE `Id` = @Id;";

            using (var conn = SQLiteWrapper.Create(0))
            {
                using (var reader = conn.ExecuteQuery(sqlString, "@Id".Is(thermalTestId)))
                {
                    reader.Read();

                    using (var memoryStream = new MemoryStream())
                    {
                        long outOffset;
                        const int bufferSize = 1024;
                        long inOffset = 0;
                        byte[] buffer = new byte[bufferSize];

                        // Reads in 1024-byte chunks and advances the offset by the bytes actually
                        // returned, stopping when GetBytes returns 0 at the end of the blob.
                        while ((outOffset = reader.GetBytes(0, inOffset, buffer, 0, buffer.Length)) > 0)
                        {
                            memoryStream.Write(buffer, 0, (int)outOffset);
                            inOffset += outOffset;
                        }

                        return new TatLogParser(Utilities.Decompressed(memoryStream.ToArray()));
                    }
                }
            }
        }

        private void GetFile(int thermalTestId, string path)
        {
            // Uses the same chunked read as GetTatLogParser, but writes the decompressed log to
            // path instead of parsing it.
            var sqlString = "SELECT `CompressedRaw` FROM `ThermalTest` WHERE `Id` = @Id;";

            using (var conn = SQLiteWrapper.Create(0))
            {
                using (var reader = conn.ExecuteQuery(sqlString, "@Id".Is(thermalTestId)))
                {
                    reader.Read();

                    using (var memoryStream = new MemoryStream())
                    {
                        long outOffset;
                        const int bufferSize = 1024;
                        long inOffset = 0;
                        byte[] buffer = new byte[bufferSize];

                        while ((outOffset = reader.GetBytes(0, inOffset, buffer, 0, buffer.Length)) > 0)
                        {
                            memoryStream.Write(buffer, 0, (int)outOffset);
                            inOffset += outOffset;
                        }

                        Utilities.WriteToFile(path, Utilities.Decompressed(memoryStream.ToArray()));
                    }
                }
            }
        }

        private double GetNumberWithPrecision(double value, double precision)
        {
            // Truncates toward zero to a multiple of precision: 17.37 with 0.5 gives (int)34.74 =
            // 34, so 17.0, and -1.23 with 0.1 gives -1.2. The product is a double, so a result
            // such as 17.2 can carry a tiny binary error.
            return precision * (int)(value / precision);
        }
        #endregion

        public ThermalTestSetting GetThermalTestSuggestion(int sessionId, string machineId, string participant, double testTemperature, double tuningPrecision, double maxSearchPower, bool fastMode = false)
        {
            return WrapperFunction(() =>
                {
                    return _getThermalTestSuggestion(sessionId, machineId, participant, testTemperature, tuningPrecision, maxSearchPower, fastMode);
                });
        }

        private Dictionary<double, ThermalTestOverview> GetSortedValidThermalTest(int sessionId, double testTemperature)
        {
            // Returns the tests at exactly the requested temperature, keyed by PL1; the dictionary
            // has no defined order.
            var allTTO = ThermalTestExt.QuerySessionOverview(sessionId);

            var pl1Set = new Dictionary<double, ThermalTestOverview>();

            foreach (var tto in allTTO)
            {
                if (!BasicFunc.IsFloatEqual(tto.TestTemperature, testTemperature))
                {
                    continue;
                }

                // A PL1 enters only through a valid test. A later test with the same PL1 replaces
                // the entry only if the stored test has unstable ambient and the new one is
                // stable, and that replacement does not look at Valid. Keys compare exactly, so
                // PL1 values that differ slightly form separate entries.
                if (pl1Set.ContainsKey(tto.Setting.Pl1))
                {
                    // update item
                    if (!pl1Set[tto.Setting.Pl1].AmbientIsStable && tto.AmbientIsStable)
                    {
                        pl1Set[tto.Setting.Pl1] = tto;
                    }
                }
                else
                {
                    if (tto.Valid)
                    {
                        pl1Set.Add(tto.Setting.Pl1, tto);
                    }
                }
            }

            return pl1Set;
        }

        // input key: pl1
        private double GetPowerByBinarySearch(Dictionary<double, bool> input, double maxSearchPower, double maxOperable, double tuningPrecision)
        {
            // Bisects between the highest PL1 that stayed below TCC (false) and the lowest that
            // hit it (true), truncated to tuningPrecision and capped at maxSearchPower. Example:
            // 15 false, 20 false and 25 true with precision 0.5 give (20 + 25) / 2 = 22.5. With no
            // hit yet, maxOperable is the upper end, so low 20, maxOperable 28 and precision 1
            // give 24. The caller always includes the cooling-capability PL1 as false, so low
            // never stays at Double.MinValue for non-empty input.
            var low = Double.MinValue;
            var high = Double.MaxValue;

            foreach (var pl1 in input.Keys)
            {
                if (input[pl1] && high > pl1)    // hit tcc
                {
                    high = pl1;
                }

                if (!input[pl1] && low < pl1)   // hit tdp
                {
                    low = pl1;
                }
            }

            double power;
            if (BasicFunc.IsFloatEqual(high, Double.MaxValue))
            {
                power = GetNumberWithPrecision((low + maxOperable) / 2, tuningPrecision);
            }
            else
            {
                power = GetNumberWithPrecision((low + high) / 2, tuningPrecision);
            }

            if (power > maxSearchPower)
            {
                return maxSearchPower;
            }

            return power;
        }

        // a wrapper for GetLowPassFiltered since they share the same paramters
        private double?[] GetSensorTemperatureFiltered(int thermalTestId, string participant)
        {
            // Opens and disposes its own parser on each call. The parameter calculation maps a
            // KeyNotFoundException raised while loading either sensor series to
            // ThermalTestParticipantNotExist.
            using (var parser = GetTatLogParser(thermalTestId))
            {
                string realParticipant = participant;

                // The CPU participant's temperature column has a package suffix and gets the
                // stronger gain 0.4; every other participant uses the default 0.2.
                if (participant == AppData.ParticipantNameTCPU)
                {
                    realParticipant = AppData.ParticipantNameTCPU + "-PKG";
                }

                var key = String.Format(TatLogParserExt.HeaderParticipantTemperature, realParticipant);
                
                var sensorTemperature = parser.GetNumericFiltered(key);

                if (participant == AppData.ParticipantNameTCPU)
                {
                    return GetLowPassFiltered(sensorTemperature, 0.4);
                }

                return GetLowPassFiltered(sensorTemperature, defaultFilterRatio);
            }
        }

        // returns an array of speciifc bool: tccHit is true at a special thermalCoolingCapability
        private Dictionary<double, bool> GetCheckedTccThermalTest(Dictionary<double, ThermalTestOverview> input, double thermalCoolingCapability, double tjMax, string participant, out int balanceTime)
        {
            // Classifies tested PL1 values as TCC hit (true) or not (false). The test at exactly
            // thermalCoolingCapability is the anchor. It is assumed not to hit, and its skin
            // balance index minus its workload start gives balanceTime. The result stays empty,
            // with balanceTime 0, if the anchor is missing, lacks a detected workload or skin
            // balance, or its participant sensor search runs past the log.
            var result = new Dictionary<double, bool>();

            balanceTime = 0;

            if (!input.ContainsKey(thermalCoolingCapability))
            {
                return result;
            }

            var minThermalTest = ThermalTestExt.InitFromDatabase(input[thermalCoolingCapability].Id);
            if (minThermalTest == null)
            {
                throw GetFaultException(DppaServiceError.UnexpectedErrorOccurs);
            }

            if (minThermalTest.WorkloadStartIndex < 0 || minThermalTest.WorkloadSkinBalanceIndex < 0)
            {
                return result;    // no workload detection
            }

            int sensorStableIndex;
            double temp;
            GetStableTemperature(GetSensorTemperatureFiltered(minThermalTest.Id, participant), minThermalTest.WorkloadStartIndex, AppData.StableTemperatureWindow, AppData.StableSensorTemperatureThreshold, out sensorStableIndex, out temp);
            // Only the out-of-range case leaves the index negative; a window that never meets the
            // threshold still gets a non-negative fallback index.
            if (sensorStableIndex < 0)
            {
                return result;
            }

            balanceTime = minThermalTest.WorkloadSkinBalanceIndex - minThermalTest.WorkloadStartIndex;

            result.Add(thermalCoolingCapability, false);

            foreach (var pl1 in input.Keys)
            {
                if (BasicFunc.IsFloatEqual(pl1, thermalCoolingCapability))  // already add
                {
                    continue;
                }

                var thermalTest = ThermalTestExt.InitFromDatabase(input[pl1].Id);
                if (thermalTest == null)
                {
                    throw GetFaultException(DppaServiceError.UnexpectedErrorOccurs);
                }

                // Tests without a detected workload start, or with a start of 0, are left out of
                // the classification rather than counted as false.
                if (thermalTest.WorkloadStartIndex <= 0)
                {
                    continue;
                }

                using (var parser = GetTatLogParser(thermalTest.Id))
                {
                    var maxTemperature = tjMax - parser.GetOneNumeric(TatLogParserExt.HeaderTccOffset);
                    var cpuTemperature = parser.GetNumeric(TatLogParserExt.HeaderCpuTemperature);
                    // A test is checked only within the anchor's balance time after the turbo
                    // exclusion and needs HitTccTimesThreshold hot samples. Example: a workload
                    // start of 120, an exclusion of 30 and a balance time of 400 check samples 150
                    // to 519.
                    var hitTcc = CheckTargetTemperatureHit(cpuTemperature, maxTemperature, thermalTest.WorkloadStartIndex + AppData.ExcludeTurboPeriod, thermalTest.WorkloadStartIndex + balanceTime, AppData.HitTccTimesThreshold);

                    result.Add(pl1, hitTcc);
                }
            }

            return result;
        }        

        private ThermalTestSetting _getThermalTestSuggestion(int sessionId, string machineId, string participant, double testTemperature, double tuningPrecision, double maxSearchPower, bool fastMode)
        {
            // Produces the next thermal test to run, or null when the bisected PL1 has already
            // been tested, which ends the search. A maxSearchPower of 0 means the platform's
            // maximum operable PL1. With no usable anchor, the suggestion is the
            // cooling-capability PL1 itself, so the first run establishes the anchor.
            CheckSessionMachineAligned(sessionId, machineId);

            var sysInfo = SystemInformationExt.InitFromDatabase(sessionId);
            if (sysInfo == null)
            {
                throw GetFaultException(DppaServiceError.UnexpectedErrorOccurs);
            }

            double optimizedPower = 0;

            var maxOperablePl1 = sysInfo.GetMaxOperablePl1();

            if (BasicFunc.IsFloatEqual(maxSearchPower, 0))
            {
                maxSearchPower = maxOperablePl1;
            }

            var sortedValidPl1 = GetSortedValidThermalTest(sessionId, testTemperature);

            int balanceTime;

            var checkedTests = GetCheckedTccThermalTest(sortedValidPl1, sysInfo.ThermalCoolingCapability, sysInfo.GetTjMax(), participant, out balanceTime);
            if (checkedTests.Count == 0)
            {
                optimizedPower = sysInfo.ThermalCoolingCapability;
            }
            else
            {
                optimizedPower = GetPowerByBinarySearch(checkedTests, maxSearchPower, maxOperablePl1, tuningPrecision);
            }

            // The lookup is exact on double keys, so the truncated bisection value must reproduce
            // a tested PL1 exactly for the search to stop.
            if (checkedTests.ContainsKey(optimizedPower))    // already tested
            {
                return null;
            }

            var setting = new ThermalTestSetting();
            setting.Pl1 = optimizedPower;
            setting.TestTemperature = testTemperature;
            setting.CPUWorkload = null;
            setting.GPUWorkload = null;
            setting.IdleSecond = AppData.StandardThermalTestIdleSecond;
            setting.WorkloadSecond = AppData.StandardThermalTestWorkloadSecond;
            // Fast mode shortens the workload to the anchor's balance time once that is known;
            // otherwise the standard idle and workload lengths apply.
            if (fastMode && balanceTime != 0)
            {
                setting.WorkloadSecond = balanceTime;
            }

            return setting;
        }

        private double _getTotalThermalTestProgress(int sessionId, string machineId, double testTemperature, double tuningPrecision, double maxSearchPower)
        {
            // Estimates progress as valid tests at this temperature per expected bisection round.
            // The round count is floor(log2(steps)), where steps = floor((maxSearchPower − cooling
            // capability) / tuningPrecision) + 1.
            CheckSessionMachineAligned(sessionId, machineId);

            var systemInformation = SystemInformationExt.InitFromDatabase(sessionId);
            if (systemInformation == null)
            {
                throw GetFaultException(DppaServiceError.UnexpectedErrorOccurs);
            }

            if (BasicFunc.IsFloatEqual(maxSearchPower, 0))
            {
                maxSearchPower = systemInformation.GetMaxOperablePl1();
            }

            // Example: 25, 15 and 0.5 give 21 steps, halved 21→10→5→2→1 for 4 rounds, so 3 valid
            // tests give 3 * 100 / 4 = 75.
            var divider = (int)((maxSearchPower - systemInformation.ThermalCoolingCapability) / tuningPrecision) + 1;
            var round = 0;
            while (divider > 1)
            {
                divider = divider / 2;
                round++;
            }

            // The division is done in integers before conversion to double, and the value is not
            // clamped to 100.
            return GetSortedValidThermalTest(sessionId, testTemperature).Count * 100 / Math.Max(round, 1);
        }

        public double GetTotalThermalTestProgress(int sessionId, string machineId, double testTemperature, double tuningPrecision, double maxSearchPower)
        {
            return WrapperFunction(() =>
            {
                return _getTotalThermalTestProgress(sessionId, machineId, testTemperature, tuningPrecision, maxSearchPower);
            });
        }

        private int GetValueIndex(double[] input, double target, int startIndex)
        {
            // Returns the offset from startIndex, not the absolute index, of the first sample at
            // or above target, or -1 if there is none. For example, startIndex 120 with the first
            // match at 150 returns 30.
            var result = 0;
            for (; result < input.Length - startIndex; result++)
            {
                if (input[result + startIndex] >= target)
                {
                    break;
                }
            }

            if (result == input.Length - startIndex)
            {
                return -1;
            }

            return result;
        }

        private int GetValueIndex(double?[] input, double target, int startIndex)
        {
            // Same as the overload above, with nulls treated as Double.MinValue so they never
            // match.
            var result = 0;
            for (; result < input.Length - startIndex; result++)
            {
                if ((input[result + startIndex] ?? Double.MinValue) >= target)
                {
                    break;
                }
            }

            if (result == input.Length - startIndex)
            {
                return -1;
            }

            return result;
        }

        public DptfSetting CalculateDptfParameters(int sessionId, string machineId, string participant, double testTemperature, double stepSize, bool ignoreWarning)
        {
            return WrapperFunction(() =>
                {
                    return _calculateDptfParameters(sessionId, machineId, participant, testTemperature, stepSize, ignoreWarning);
                });
        }

        private DptfSetting _calculateDptfParameters(int sessionId, string machineId, string participant, double testTemperature, double stepSize, bool ignoreWarning)
        {
            // Takes the anchor test at the cooling-capability PL1 as the low end and the highest
            // PL1 classified as not hitting TCC as the high end, then delegates to the id-based
            // overload.
            CheckSessionMachineAligned(sessionId, machineId);

            var sysInfo = SystemInformationExt.InitFromDatabase(sessionId);
            if (sysInfo == null)
            {
                throw GetFaultException(DppaServiceError.UnexpectedErrorOccurs);
            }

            var sortedValidPl1 = GetSortedValidThermalTest(sessionId, testTemperature);

            int balanceTime;
            var checkedTests = GetCheckedTccThermalTest(sortedValidPl1, sysInfo.ThermalCoolingCapability, sysInfo.GetTjMax(), participant, out balanceTime);

            // find max in false
            var maxFalse = Double.MinValue;

            foreach (var pl1 in checkedTests.Keys)
            {
                if ((maxFalse < pl1) && !checkedTests[pl1])
                {
                    maxFalse = pl1;
                }
            }

            // If only the anchor was classified, both ends are the same test and the power check
            // in the overload rejects them. If nothing was classified, maxFalse stays
            // Double.MinValue and this lookup throws, which the wrapper reports as an unexpected
            // error.
            return _calculateDptfParameters(sortedValidPl1[sysInfo.ThermalCoolingCapability].Id, sortedValidPl1[maxFalse].Id, participant, machineId, stepSize, ignoreWarning);
        }

        // DptfParametersWithCheck
        private DptfSetting _calculateDptfParameters(int minThermalTestId, int maxThermalTestId, string participant, string machineId, double stepSize, bool ignoreWarning)
        {
            // Runs its checks in three rounds, each ended by ThrowIfException, so all problems in
            // a round are reported together as combined codes. The first round checks the
            // structure of the two tests. The second holds the warnings, which ignoreWarning
            // skips, plus loading of the participant sensor series. The third holds the
            // pre-workload sensor warning and the sensor stability check.
            DppaServiceError serviceError = DppaServiceError.None;

            // Both tests are loaded through _queryThermalTest, so each must belong to an open
            // session of this machine.
            var minThermalTest = _queryThermalTest(minThermalTestId, machineId);
            var maxThermalTest = _queryThermalTest(maxThermalTestId, machineId);

            // The low-power test must have a strictly lower effective PL1, and both tests must
            // share one test temperature.
            if (minThermalTest.SystemSetting.GetEffectivePl1() >= maxThermalTest.SystemSetting.GetEffectivePl1())
            {
                serviceError |= DppaServiceError.ThermalTestPowerSettingNotValid;
            }

            if (!BasicFunc.IsFloatEqual(minThermalTest.TestTemperature, maxThermalTest.TestTemperature))
            {
                serviceError |= DppaServiceError.TestTemperatureNotAligned;
            }

            // hittcc
            if (minThermalTest.HitTcc)
            {
                serviceError |= DppaServiceError.CpuTemperatureHitTcc;
            }

            // workload detection
            if (minThermalTest.WorkloadStartIndex < 0 || maxThermalTest.WorkloadStartIndex < 0)
            {
                // A -1 workload start is the stored result of failed workload detection at upload.
                serviceError |= DppaServiceError.ThermalTestMissingValidWorkload;
            }

            // hit platform power or not
            if (!minThermalTest.CheckPower() || !maxThermalTest.CheckPower())
            {
                serviceError |= DppaServiceError.ThermalTestPowerAndSettingNotAligned;
            }

            // skin temperature jump
            if (minThermalTest.WorkloadSkinTemperature < 0)
            {
                // A negative skin temperature is the -1 that GetStableTemperature left at upload
                // when its window ran past the log.
                serviceError |= DppaServiceError.ThermalTestSkinTemperatureNotBalanced;
            }

            ThrowIfException(serviceError);

            // Warnings are only added to serviceError here; they are thrown together with any
            // participant error at the next ThrowIfException.
            if (!ignoreWarning)
            {
                if (!minThermalTest.CheckPreworkloadSkinTemperature(maxThermalTest.PreworkloadSkinTemperature))
                {
                    serviceError |= DppaServiceError.ThermalTestPreworkloadSkinTemperatureNotAligned;
                }

                if (!minThermalTest.AmbientIsStable || !maxThermalTest.AmbientIsStable)
                {
                    serviceError |= DppaServiceError.ThermalTestAmbientIsNotStable;
                }
            }

            double?[] minSensorFiltered = null;
            double?[] maxSensorFiltered = null;
            try
            {
                minSensorFiltered = GetSensorTemperatureFiltered(minThermalTestId, participant);
                maxSensorFiltered = GetSensorTemperatureFiltered(maxThermalTestId, participant);
            } catch (KeyNotFoundException)
            {
                serviceError |= DppaServiceError.ThermalTestParticipantNotExist;
            }

            ThrowIfException(serviceError);

            if (!ignoreWarning)
            {
                // Each pre-workload sensor mean uses the window before that test's own detected
                // start, with the end excluded and nulls skipped.
                var minPreSensorSkinAveTemp = GetAverage(minSensorFiltered, minThermalTest.WorkloadStartIndex - AppData.PreworkloadTemperatureWindow, minThermalTest.WorkloadStartIndex - 1);
                var maxPreSensorSkinAveTemp = GetAverage(maxSensorFiltered, maxThermalTest.WorkloadStartIndex - AppData.PreworkloadTemperatureWindow, maxThermalTest.WorkloadStartIndex - 1);

                if (Math.Abs(minPreSensorSkinAveTemp - maxPreSensorSkinAveTemp) > AppData.PreworkloadSensorTemperatureDifferenceThreshold)
                {
                    serviceError |= DppaServiceError.ThermalTestPreworkloadSensorTemperatureNotAligned;
                }
            }

            double minStableSensorTemp;
            int dummy;
            // Only the temperature output is used; it stays -1 only when the window runs past the
            // log.
            GetStableTemperature(minSensorFiltered, minThermalTest.WorkloadStartIndex, AppData.StableTemperatureWindow, AppData.StableSensorTemperatureThreshold, out dummy, out minStableSensorTemp);
            if (minStableSensorTemp < 0)
            {
                serviceError |= DppaServiceError.ThermalTestSensorTemperatureNotBalanced;
            }

            ThrowIfException(serviceError);

            // The returned setting is the high-power test's setting object, updated in place below
            // with the PL1 range and one new passive entry.
            var setting = maxThermalTest.SystemSetting.DptfSetting;

            // When a name appears more than once, the last match wins. An index left at -1 makes
            // the list access below throw, which is reported as an unexpected error.
            int participantIndex = -1, tCpuIndex = -1;
            for (int i = 0; i < setting.Participants.Count; i++)
            {
                if (setting.Participants[i].Name == participant)
                {
                    participantIndex = i;
                }

                if (setting.Participants[i].Name == AppData.ParticipantNameTCPU)
                {
                    tCpuIndex = i;
                }
            }

            setting.MinPl1 = minThermalTest.SystemSetting.GetEffectivePl1();
            setting.MaxPl1 = maxThermalTest.SystemSetting.GetEffectivePl1();

            double?[] phidgetWorkloadFiltered;

            using (var parser = GetTatLogParser(maxThermalTestId))
            {
                string key = String.Format(TatLogParserExt.HeaderPhidgetChannel, maxThermalTest.GetPhidgetSkinChannel());
                phidgetWorkloadFiltered = parser.GetNumericFiltered(key);
            }

            var phidgetWorkloadSmoothed = GetLowPassFiltered(phidgetWorkloadFiltered, defaultFilterRatio);

            // minIndex is how long after its workload start the high-power test's smoothed skin
            // reading first reaches the low-power test's stable skin temperature. maxIndex is how
            // long its participant sensor takes to reach the low-power test's stable sensor
            // temperature. Both are offsets from the same start.
            var minIndex = GetValueIndex(phidgetWorkloadSmoothed, minThermalTest.WorkloadSkinTemperature, maxThermalTest.WorkloadStartIndex);
            var maxIndex = GetValueIndex(maxSensorFiltered, minStableSensorTemp, maxThermalTest.WorkloadStartIndex);

            // Sample period = 2 × (minIndex − maxIndex) / (PL1 gap / stepSize − 1). Example: PL1
            // 15 and 25 with step 2 give 10 / 2 − 1 = 4, and offsets 300 and 200 give 2 × 100 / 4
            // = 50. Values below 0 or above 600 are rejected.
            var maxPowerDiff = (maxThermalTest.SystemSetting.GetEffectivePl1() - minThermalTest.SystemSetting.GetEffectivePl1()) / stepSize - 1;
            var samplePeriod = 2 * (minIndex - maxIndex) / maxPowerDiff;

            if (samplePeriod < 0 || samplePeriod > 600)
            {
                serviceError |= DppaServiceError.UnexpectedSamplePeriod;
                ThrowIfException(serviceError);
            }

            // Existing passive entries are discarded, so the result holds exactly one, running
            // from the TCPU participant (source) to the requested participant (destination), with
            // passive temperature and sample period truncated to 0.1.
            setting.PsvtSettings.Clear();
            var newPsvt = new DptfPsvtSetting();

            newPsvt.Destination = setting.Participants[participantIndex];
            newPsvt.Source = setting.Participants[tCpuIndex];
            newPsvt.PassiveTemp = GetNumberWithPrecision(minStableSensorTemp, 0.1);
            newPsvt.StepSize = stepSize;
            newPsvt.SamplePeriod = GetNumberWithPrecision(samplePeriod, 0.1);

            setting.PsvtSettings.Add(newPsvt);

            return setting;
        }
    }
}
