/*
 * Walks one tuning run as a fixed sequence on a background task started when the window loads:
 * connect, collect settings, open or resume a session, loop thermal tests, compute DPTF
 * parameters, then upload two benchmark results. The worker thread blocks on AutoResetEvents that
 * the window's handlers release, and it reaches controls only through the window's Dispatcher.
 * Prompts go out through the Logger, whose LogEvent this class forwards to the log viewer. Later
 * steps read state set by earlier ones (settings fields, Dptf, Session, DefaultSetting), so the
 * order in Run must hold.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Xml.Linq;

using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Shared;

namespace Intel.Cysafen.Dppa.Client
{
    // Drives one tuning session against the DPPA service: settings, session, thermal tests, DPTF result, benchmarks
    public class ViewModel : INotifyPropertyChanged, IDisposable
    {
        private static int LogChannel = 1;
        /// <summary>
        /// Items of the form factor combo box; the chosen text goes to RegisterMachine.
        /// </summary>
        private static readonly String[] FormFactors = { "Clamshell", "2 in 1", "Detachable", "All in One" };
        /// <summary>
        /// Channel choices shared by the skin and ambient combo boxes.
        /// </summary>
        private static readonly Int32[] PhidgetChannels = { 1, 2, 3, 4 };

        private MainWindow Window;
        private Logger Logger;
        private ChannelFactory<IDppaService> Factory;
        private IDppaService Service;

        /// <summary>
        /// One event per kind of prompt, so a click meant for one kind can't release a wait for
        /// another.
        /// </summary>
        private AutoResetEvent MessageBoxWait = new AutoResetEvent(false);
        private AutoResetEvent YesNoWait = new AutoResetEvent(false);
        private AutoResetEvent SettingPageWait = new AutoResetEvent(false);
        /// <summary>
        /// The Yes and No handlers write this before they set YesNoWait, so it is current once
        /// AskYesNo wakes.
        /// </summary>
        private bool YesNoAnswer;

        // settings page
        private String Customer, Project, FormFactor, SampleStage, Participant;
        /// <summary>
        /// Filled by ReadSettingPage and read later by the session, thermal test and benchmark
        /// steps.
        /// </summary>
        private double ThermalCoolingCapability, TestTemperature, MaxPl1Range, StepSize, TuningPrecision;
        private int PhidgetSkinChannel, PhidgetAmbientChannel, BenchmarkIdleSecond, BenchmarkLoopCount;

        /// <summary>
        /// Read once in ReadSettings. Its participants fill the component list and the default
        /// setting.
        /// </summary>
        private DptfWrapper Dptf;
        private String MachineId;
        private Session Session;
        /// <summary>
        /// The default setting as the service stores it. GetSettingAt clones it for every setting
        /// sent with a result.
        /// </summary>
        private SystemSetting DefaultSetting;

        public event PropertyChangedEventHandler PropertyChanged;

        public ViewModel(MainWindow window)
        {
            Window = window;
            Logger = Logger.GetInstance(LogChannel);
            Logger.LogEvent += ShowLog;
            // Run blocks while it waits for user answers, so it runs on a thread-pool task, not on
            // the UI thread.
            Window.Loaded += (sender, e) => Task.Run(() => Run());
        }

        private void Notify(String property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        private String messageBoxPathText = "";
        /// <summary>
        /// The public setter lets the window store the path the user typed. AskPath clears it
        /// before the prompt and reads it after OK.
        /// </summary>
        public String MessageBoxPathText
        {
            get { return messageBoxPathText; }
            set { messageBoxPathText = value; Notify(nameof(MessageBoxPathText)); }
        }

        private String progressText = "";
        public String ProgressText
        {
            get { return progressText; }
            private set { progressText = value; Notify(nameof(ProgressText)); }
        }

        private String resultText = "";
        public String ResultText
        {
            get { return resultText; }
            private set { resultText = value; Notify(nameof(ResultText)); }
        }

        /// <summary>
        /// Passed through unchanged to GetThermalTestSuggestion.
        /// </summary>
        public bool ShowDemo { get; set; }

        #region Waits released by the window

        /// <summary>
        /// Called by the window; each Set releases one waiting AskOk or AskPath.
        /// </summary>
        public void MessageBoxDone()
        {
            MessageBoxWait.Set();
        }

        public void YesNoMessageBoxYes()
        {
            YesNoAnswer = true;
            YesNoWait.Set();
        }

        public void YesNoMessageBoxNo()
        {
            YesNoAnswer = false;
            YesNoWait.Set();
        }

        public void SettingPageDone()
        {
            SettingPageWait.Set();
        }

        private void ShowLog(LogEntry log)
        {
            // Runs on whichever thread logged. BeginInvoke queues the UI update without blocking
            // that thread, and the header always shows the newest line.
            var text = String.Format("{0} {1}", Utilities.GetLocalTime(log.Time).ToString("HH:mm:ss"), log.Message);
            Window.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window.LogViewer.Items.Add(text);
                Window.ExpanderHeader.Text = text;
            }));
        }

        private void AskOk(String instruction)
        {
            // Reset drops any click made before this prompt, so only an OK pressed after it ends
            // the wait.
            MessageBoxWait.Reset();
            Logger.Information(instruction + ", then press OK");
            MessageBoxWait.WaitOne();
        }

        private String AskPath(String instruction)
        {
            MessageBoxPathText = "";
            AskOk(instruction);
            // Returns whatever the window left in MessageBoxPathText; that is empty if nothing was
            // entered.
            return MessageBoxPathText;
        }

        private bool AskYesNo(String question)
        {
            YesNoWait.Reset();
            Logger.Information(question + " (OK: yes, Cancel: no)");
            YesNoWait.WaitOne();
            return YesNoAnswer;
        }

        #endregion

        private void Run()
        {
            try
            {
                // Each step needs state from the steps before it. Any exception is logged and ends
                // the whole run; there is no retry.
                Connect();
                ReadSettings();
                OpenSession();
                RunThermalTests();
                var dptf = CalculateDptf();
                RunBenchmarks(dptf);
                Logger.Information("Tuning session {0} is complete", Session.SessionId);
            }
            catch (FaultException<DppaServiceError> e)
            {
                Logger.Error("DPPA service refused the request: {0}", e.Detail);
            }
            catch (Exception e)
            {
                Logger.Error("{0}: {1}", e.GetType().Name, e.Message);
            }
        }

        private void Connect()
        {
            // The address comes from configuration. QueryServiceStatus is the first round trip, so
            // an unreachable service fails here.
            Factory = new ChannelFactory<IDppaService>(DppaContract.GetNonSecureNetTcpBinding(), ConfigurationManager.AppSettings["ServiceAddress"]);
            Service = Factory.CreateChannel();
            var status = Service.QueryServiceStatus();
            Logger.Information("DPPA service started at {0}, {1} open session(s), supports {2}", Utilities.GetLocalTime(status.StartTime),
                status.CurrentSession, String.Join(", ", status.SupportedPlatform.Select(p => p.DisplayName())));
        }

        #region Settings

        private bool ReadNumber(TextBox box, String name, out double value)
        {
            if (!double.TryParse(box.Text, out value))
            {
                Logger.Warning("'{0}' needs a number", name);
                return false;
            }
            return true;
        }

        private bool ReadNumber(TextBox box, String name, out int value)
        {
            if (!int.TryParse(box.Text, out value))
            {
                Logger.Warning("'{0}' needs a whole number", name);
                return false;
            }
            return true;
        }

        private bool ReadSettingPage(SettingPage page)
        {
            Customer = page.CustomerTextBox.Text;
            Project = page.ProjectTextBox.Text;
            FormFactor = (String)page.FormFactorComboBox.SelectedItem;
            SampleStage = page.SampleStageTextBox.Text;
            PhidgetSkinChannel = (int)page.PhidgetSkinComboBox.SelectedItem;
            PhidgetAmbientChannel = (int)page.PhidgetAmbientComboBox.SelectedItem;
            Participant = (String)page.ESIFComponentComboBox.SelectedItem;
            // A single & evaluates every box, so one OK press warns about all bad fields instead
            // of only the first. The combo box values are taken as they are.
            return ReadNumber(page.ThermalCoolingCapabilityTextBox, "Thermal Cooling Capability", out ThermalCoolingCapability) &
                ReadNumber(page.TestTemperatureTextBox, "Test Temperature", out TestTemperature) &
                ReadNumber(page.MaxPl1RangeTextBox, "Max PL1 Range", out MaxPl1Range) &
                ReadNumber(page.StepSizeTextBox, "Step Size", out StepSize) &
                ReadNumber(page.TuningPrecisionTextBox, "Tuning Precision", out TuningPrecision) &
                ReadNumber(page.BenchmarkIdleSecondTextBox, "Benchmark Idle Seconds", out BenchmarkIdleSecond) &
                ReadNumber(page.BenchmarkLoopCountTextBox, "Benchmark Loop Count", out BenchmarkLoopCount);
        }

        private void ReadSettings()
        {
            // The framework is queried before the page is built because its participant names fill
            // the component list. This runs two shell commands.
            Dptf = DptfWrapper.GetSystemDptfWrapper();
            SettingPage page = null;
            Window.Dispatcher.Invoke(() =>
            {
                page = new SettingPage(this);
                page.FormFactorComboBox.ItemsSource = FormFactors;
                page.FormFactorComboBox.SelectedIndex = 0;
                page.PhidgetSkinComboBox.ItemsSource = PhidgetChannels;
                page.PhidgetSkinComboBox.SelectedIndex = 0;
                page.PhidgetAmbientComboBox.ItemsSource = PhidgetChannels;
                // Ambient defaults to the second channel, so the two sensors start on different
                // channels.
                page.PhidgetAmbientComboBox.SelectedIndex = 1;
                page.ESIFComponentComboBox.ItemsSource = Dptf.Participants.Select(p => p.Name).ToArray();
                page.ESIFComponentComboBox.SelectedIndex = 0;
                Window.ContentView.Content = page;
            });

            SettingPageWait.Reset();
            Logger.Information("Fill in the settings, then press OK");
            // The AutoResetEvent resets itself after each release, so a rejected page waits for
            // another OK. The page is read on the UI thread.
            do
            {
                SettingPageWait.WaitOne();
            } while (!Window.Dispatcher.Invoke(() => ReadSettingPage(page)));
        }

        #endregion

        #region Session

        // "<key> ... : <value>" from a SystemScope log
        private static String ReadSystemScope(String[] log, String key)
        {
            // The key match ignores case: "Chipset Version : 10.1" with key "Chipset" gives
            // "10.1".
            var line = log.FirstOrDefault(l => l.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0 && l.Contains(":"));
            return line == null ? "" : line.Substring(line.IndexOf(':') + 1).Trim();
        }

        private SystemData GetSystemData()
        {
            var data = SystemDataWrapper.GetSystemDataWrapper();
            var scopeLog = Utilities.GenTempFilePath("log");
            new SystemScopeWrapper(ConfigurationManager.AppSettings["SystemScopeDirectory"], ConfigurationManager.AppSettings["SystemScopeExecutable"]).Run(scopeLog);
            // A missing log leaves every field read from it as an empty string instead of failing.
            var scope = File.Exists(scopeLog) ? File.ReadAllLines(scopeLog) : new String[0];
            return new SystemData
            {
                Processor = data.Processor,
                Memory = data.Memory,
                Panel = data.Resolution,
                Storage = ReadSystemScope(scope, "Storage"),
                BIOS = data.BIOS,
                ME = ReadSystemScope(scope, "ME Firmware"),
                MCU = data.MCU,
                IGfxVersion = data.IgfxVersion ?? "",
                ChipsetVersion = ReadSystemScope(scope, "Chipset"),
                DptfVersion = data.DptfVersion,
                OS = data.OS
            };
        }

        private SystemSetting GetDefaultSetting()
        {
            var setting = new SystemSetting();
            using (var parser = new TatLogParser(AskPath("Select a TAT log recorded with the machine at its default settings")))
            {
                parser.OverridePowerSetting(setting.PowerSetting);
            }

            String fanSpeed;
            // Initialised because the compiler doesn't count the assignment made through the
            // lambda's out argument.
            int value = 0;
            do
            {
                AskOk("Enter the fan speed (empty: none)");
                fanSpeed = Window.Dispatcher.Invoke(() => Window.FanSpeedTextBox.Text);
            } while (!String.IsNullOrWhiteSpace(fanSpeed) && !Window.Dispatcher.Invoke(() => ReadNumber(Window.FanSpeedTextBox, "Fan Speed", out value)));
            setting.FanSpeed = String.IsNullOrWhiteSpace(fanSpeed) ? (int?)null : value;

            // The participants come from the shell read done in ReadSettings, so ids and scopes
            // match the component list.
            setting.DptfSetting.Participants.AddRange(Dptf.Participants);
            return setting;
        }

        private void OpenSession()
        {
            MachineId = Utilities.GetMachineId();
            var cpuId = Utilities.GetCpuId();
            var open = Service.QuerySessions(MachineId, true);
            // Only the first returned session is offered for continuation. Declining closes every
            // returned session and registers a new one.
            if (open.Length > 0 && AskYesNo(String.Format("Session {0} of this machine, started at {1}, is open: continue it?", open[0].SessionId, Utilities.GetLocalTime(open[0].StartTime))))
            {
                Session = open[0];
            }
            else
            {
                foreach (var session in open)
                {
                    Service.CloseSession(session.SessionId, MachineId);
                }
                // Arguments are evaluated left to right, so the SystemScope run comes before the
                // default-setting prompts. Both are skipped when a session is continued.
                Session = Service.RegisterMachine(GetSystemData(), cpuId, MachineId, Customer, Project, FormFactor, SampleStage, GetDefaultSetting(), ThermalCoolingCapability);
            }

            // Read back from the service in both branches, so a continued session uses the default
            // stored at registration.
            DefaultSetting = Service.QuerySystemInformation(Session.SessionId, MachineId).DefaultSystemSetting;
            Logger.Information("Session {0} is open", Session.SessionId);
        }

        private SystemSetting GetSettingAt(double pl1)
        {
            // Cloning leaves DefaultSetting unchanged; both PL1 fields get the same value.
            var setting = (SystemSetting)DefaultSetting.Clone();
            setting.PowerSetting.MsrPl1 = pl1;
            setting.PowerSetting.MmioPl1 = pl1;
            return setting;
        }

        #endregion

        #region Thermal tests

        private ThermalTestSetting GetSuggestion()
        {
            // Progress is fetched only to update the progress text. A null suggestion from the
            // next call ends the test loop.
            var progress = Service.GetTotalThermalTestProgress(Session.SessionId, MachineId, TestTemperature, TuningPrecision, MaxPl1Range);
            ProgressText = String.Format("Thermal tests: {0}%", progress);
            return Service.GetThermalTestSuggestion(Session.SessionId, MachineId, Participant, TestTemperature, TuningPrecision, MaxPl1Range, ShowDemo);
        }

        private String WriteTatScript(ThermalTestSetting suggestion)
        {
            // The order matters: PL1 is set before the idle delay, the workload runs inside the
            // logged span, and PL1 is reset only after logging stops. Delays are in milliseconds,
            // so an IdleSecond of 300 becomes 300000.
            var actions = new TatAction[]
            {
                new StartLog(),
                new SetMsrPl1(suggestion.Pl1),
                new SetMmioPl1(suggestion.Pl1),
                new Delay(suggestion.IdleSecond * 1000),
                new StartTdpWorkload(true),
                new Delay(suggestion.WorkloadSecond * 1000),
                new StopTdpWorkload(),
                new StopLog(),
                new ResetMsrPl1(),
                new ResetMmioPl1()
            };
            var path = Utilities.GenTatFilePath("xml", "Automation");
            // Each action adds its own element under a TAT root, in array order.
            new XElement("TAT", actions.Select(a => a.GetXmlElement())).Save(path);
            return path;
        }

        private void RunThermalTests()
        {
            Window.Dispatcher.Invoke(() => Window.ContentView.Content = new ProgressPage(this));
            ThermalTestSetting suggestion;
            while ((suggestion = GetSuggestion()) != null)
            {
                var script = WriteTatScript(suggestion);
                AskOk(String.Format("Run the TAT script '{0}' (PL1 {1} W) at {2} °C", script, suggestion.Pl1, TestTemperature));
                var log = AskPath("Select the TAT log of that run");
                // A refused upload is only logged, and the loop asks for the next suggestion.
                // Other exceptions, such as an unreadable log path, leave Run.
                try
                {
                    // The log is read whole and compressed. The reported setting is the default
                    // with PL1 replaced by the suggested value.
                    var test = Service.UploadThermalTest(Utilities.Compress(File.ReadAllBytes(log)), Session.SessionId, MachineId, GetSettingAt(suggestion.Pl1),
                        PhidgetSkinChannel, PhidgetAmbientChannel, TestTemperature, suggestion.IdleSecond, suggestion.WorkloadSecond);
                    Logger.Information("Thermal test {0} at PL1 {1} W: average power {2:F2} W, hit TCC: {3}, skin {4:F1} °C",
                        test.Id, suggestion.Pl1, test.WorkloadAveragePower, test.HitTcc, test.WorkloadSkinTemperature);
                }
                catch (FaultException<DppaServiceError> e)
                {
                    Logger.Warning("Thermal test at PL1 {0} W was refused: {1}", suggestion.Pl1, e.Detail);
                }
            }
            ProgressText = "Thermal tests: done";
        }

        #endregion

        #region Result and benchmarks

        private DptfSetting CalculateDptf()
        {
            Window.Dispatcher.Invoke(() => Window.ContentView.Content = new ResultPage(this));
            DptfSetting dptf;
            try
            {
                // The first call doesn't accept warnings. Any DppaServiceError fault here is
                // offered to the user as a warning.
                dptf = Service.CalculateDptfParameters(Session.SessionId, MachineId, Participant, TestTemperature, StepSize, false);
            }
            catch (FaultException<DppaServiceError> e)
            {
                if (!AskYesNo(String.Format("DPTF parameters come with warnings: {0}. Ignore them?", e.Detail)))
                {
                    // Rethrowing hands the fault to Run, which logs it and ends the run.
                    throw;
                }
                dptf = Service.CalculateDptfParameters(Session.SessionId, MachineId, Participant, TestTemperature, StepSize, true);
            }

            // One line per PSVT entry, then a last line with the PL1 bounds.
            ResultText = String.Join(Environment.NewLine, dptf.PsvtSettings.Select(p => String.Format(
                "PSVT {0} -> {1}: passive temperature {2} °C, sample period {3} s, step size {4}",
                p.Source.Name, p.Destination.Name, p.PassiveTemp, p.SamplePeriod, p.StepSize))) +
                String.Format("{0}Min PL1 {1} W, Max PL1 {2} W", Environment.NewLine, dptf.MinPl1, dptf.MaxPl1);
            Logger.Information(ResultText);
            return dptf;
        }

        private void RunBenchmarks(DptfSetting dptf)
        {
            // Both uploads report this one setting: default values, PL1 at the computed maximum,
            // and the computed DPTF parameters. MaxPl1 is nullable, and Value throws if it is
            // empty.
            var setting = GetSettingAt(dptf.MaxPl1.Value);
            setting.DptfSetting = dptf;

            AskOk(String.Format("With PL1 {0} W and the PSVT above applied, let the machine idle for {1} s, then run Cinebench {2} times",
                dptf.MaxPl1, BenchmarkIdleSecond, BenchmarkLoopCount));
            // The path prompt, file read and upload are one expression, so the prompt appears only
            // after the OK above.
            var cinebench = Service.UploadCinebenchResult(Utilities.Compress(File.ReadAllBytes(AskPath("Select the Cinebench log"))), Session.SessionId, MachineId, setting);
            Logger.Information("Cinebench: {0} pts", String.Join(", ", cinebench.Scores.Select(s => s.Value)));

            AskOk(String.Format("Let the machine idle for {0} s, then run 3DMark11 {1} times", BenchmarkIdleSecond, BenchmarkLoopCount));
            var result3DMark11 = Service.Upload3DMark11Result(Utilities.Compress(File.ReadAllBytes(AskPath("Select the 3DMark11 result file"))), Session.SessionId, MachineId, setting);
            Logger.Information("3DMark11: {0}", String.Join(", ", result3DMark11.Scores.Select(s => s.TotalScore)));
        }

        #endregion

        private bool disposedValue = false;

        public void Dispose()
        {
            // The flag makes repeated calls a no-op. Factory is null if Connect never ran, and
            // Abort drops the channels without a graceful close.
            if (!disposedValue)
            {
                Logger.LogEvent -= ShowLog;
                Factory?.Abort();
                disposedValue = true;
            }
        }
    }
}
