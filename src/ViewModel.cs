/*
 * Connects the client UI to the tuning service and runs the real tuning process as a chain of
 * stages. Connect starts or stops an in-process server, checks the platform and attaches OneAction
 * to ProgressChanged; CheckCurrentProgress then works out the stage from what the server already
 * holds for this machine, so an interrupted run resumes where it stopped. Each stage in _oneAction
 * measures with the TAT, Cinebench and 3DMark11 wrappers, uploads compressed logs and calls
 * CheckCurrentProgress again, which runs the next stage nested on the same thread. Tool paths
 * persist in the registry, logs go to a bound list and a file, and fatal errors end in a message
 * box and shutdown.
 */
using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Service;
using Intel.Cysafen.Dppa.Shared;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Intel.Cysafen.Dppa.Client
{
    public partial class ViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Channel id for this client's logger, taken from the hash of a fixed string and computed
        /// once per process.
        /// </summary>
        internal static readonly int LogChannel = "DppaClient".GetHashCode();

        /// <summary>
        /// Registry key under the current user holding the tool paths; GetRegistryValue and
        /// SetRegistryValue read and write named values below it.
        /// </summary>
        private static readonly string DefaultRegistryPath = "HKEY_CURRENT_USER\\SOFTWARE\\Dynamic Power and Performance Analyzer";
        private Logger Logger = Logger.GetInstance(LogChannel);

        // Log
        public ObservableCollection<LogEntry> LogEntries { get; private set; } = 
            new ObservableCollection<LogEntry>();
        /// <summary>
        /// Guards LogEntries; the constructor registers it for collection synchronization so
        /// entries can be added from worker threads.
        /// </summary>
        private object LogLock = new object();

        /// <summary>
        /// Views created in the constructor, each given this view model; CurrentView switches among
        /// them.
        /// </summary>
        private MainWindow MainWindow = null;
        private LoginPage LoginPage = null;
        private SettingPage SettingPage = null;
        private ProgressPage ProgressPage = null;
        private ResultPage ResultPage = null;
        private TpaSettingPage TpaSettingPage = null;

        // Content
        private string _remoteAddress = "localhost";
        private string _loginPageWarning = "";
        private System.Windows.Controls.UserControl _currentView = null;

        // Client connection
        private ServiceClient Client = null;

        /// <summary>
        /// Tool wrappers created on demand by CheckRequirements or CheckDemoRequirements and then
        /// reused; setting one to null makes the next check rebuild it from its path.
        /// </summary>
        private TatWrapper Tat = null;
        private TimeoutWrapper Timeout = null;
        private CinebenchWrapper Cinebench = null;
        private Wrapper3DMark11 Mark3D11 = null;

        // Server
        private ServiceMain LocalServer = null;

        // Login page UI
        private bool _connectEnabled = true;

        // System information
        private string MachineId;
        private string CpuId;

        /// <summary>
        /// Tool executable paths: read from the registry in the constructor, falling back to fixed
        /// install paths, and replaced by user input when the file is missing.
        /// </summary>
        private string CinebenchPath;
        private string Path3DMark11;
        private string TatPath;

        /// <summary>
        /// Writable folder from Utilities.GenStorageFolder; benchmark and thermal-test logs are
        /// moved here and dppa.log is written here.
        /// </summary>
        private string CurrentPath;
        private string LogPath;

        // Messagebox
        private Semaphore MessageBoxLock = new Semaphore(0, 1);
        private delegate void CheckProgressDelegate();

        /// <summary>
        /// Holds CheckCurrentProgress or CheckDemoProgress, chosen by Connect or StartDemo, so
        /// SettingPageDone resumes whichever flow is active.
        /// </summary>
        private CheckProgressDelegate CheckProgress;

        // Lock for observeble collection result
        private object ResultLock = new object();

        // Results
        public ObservableCollection<PerformanceResult> CinebenchResults { get; private set; } =
            new ObservableCollection<PerformanceResult>();
        /// <summary>
        /// Both result lists share ResultLock for collection synchronization.
        /// </summary>
        public ObservableCollection<PerformanceResult> Results3DMark11 { get; private set; } =
            new ObservableCollection<PerformanceResult>();

        // Setting page UI

        public List<string> FormFactorList { get; private set; } = new List<string> {
            "Clam Shell",
            "Tablet",
            "2-in-1",
            "Convertible"
        };

        public List<int> PhidgetChannelList { get; private set; } = new List<int> { 1, 2, 3, 4 };

        /// <summary>
        /// Filled once from the system's DPTF participants the first time the setting page is
        /// needed.
        /// </summary>
        public ObservableCollection<string> DptfParticipantsList { get; private set; } = new ObservableCollection<string>();

        /// <summary>
        /// Raised last by NotifyProgressChange; OneAction or DemoAction is attached to it.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Builds the view model in an order the later steps depend on: storage folder and log path
        /// first, tool paths next, collection synchronization before the logger subscriptions so
        /// entries from any thread can be added, and the pages last so they find a ready view
        /// model. Without a writable folder, construction stops after a message box with no pages
        /// created and no logging wired.
        /// </summary>
        public ViewModel(MainWindow mainWindow)
        {
            LocalServer = null;
            MachineId = Utilities.GetMachineId();
            CpuId = Utilities.GetCpuId();
            CurrentPath = Utilities.GenStorageFolder();
            if (CurrentPath == null)
            {
                SimpleMessageBoxShow("Failed to find writable directory to save logs.");
                return;
            }
            LogPath = Path.Combine(CurrentPath, "dppa.log");

            // A registry value wins; otherwise a fixed default install path is assumed, and
            // CheckRequirements asks the user if it does not exist.
            CinebenchPath = GetRegistryCinebenchPath();
            if (CinebenchPath == null)
                CinebenchPath = "C:\\CINEBENCH\\CINEBENCH Windows 64 Bit.exe";

            Path3DMark11 = GetRegistry3DMark11Path();
            if (Path3DMark11 == null)
                Path3DMark11 = "C:\\Program Files\\Futuremark\\3DMark11\\bin\\x64\\3DMark11Cmd.exe";

            TatPath = GetRegistryTatPath();
            if (TatPath == null)
                TatPath = "C:\\Program Files\\Intel Corporation\\Intel(R)TAT6\\Host\\ThermalAnalysisToolCmd.exe";

            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(
                LogEntries,
                LogLock);
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(
                CinebenchResults,
                ResultLock);
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(
                Results3DMark11,
                ResultLock);

            // Every log entry goes both to the bound collection and to dppa.log.
            Logger.LogEvent += Logger_LogEvent;
            Logger.LogEvent += LogToFile;

            // Runs before the pages are created, so the result page starts with zeroed values and
            // empty lists.
            ResetResult();

            this.MainWindow = mainWindow;
            this.LoginPage = new LoginPage(this);
            this.SettingPage = new SettingPage(this);
            // SettingPageAbleToProceed is false until SettingPage exists, so it is announced again
            // once the page has been created.
            NotifyPropertyChanged("SettingPageAbleToProceed");
            this.ProgressPage = new ProgressPage(this);
            this.ResultPage = new ResultPage(this);
            this.TpaSettingPage = new TpaSettingPage(this);

            CurrentView = this.LoginPage;
        }

        /// <summary>
        /// Builds CurrentPath\&lt;prefix&gt;_&lt;yy_MM_dd_HH_mm_ss&gt;.&lt;ext&gt;, for example TT_
        /// followed by the time and .csv. Names have one-second resolution, so two calls with the
        /// same prefix in the same second return the same path.
        /// </summary>
        private string GenFullPath(string prefix, string ext)
        {
            string new_prefix = prefix + "_" + DateTime.Now.ToString("yy_MM_dd_HH_mm_ss");
            string filename = new_prefix + "." + ext;
            return Path.Combine(CurrentPath, filename);
        }

        /// <summary>
        /// Writes one line as [yyyy-MM-dd HH:mm:ss] - level - message, with the level right-aligned
        /// in 11 characters, so Warning gets four leading spaces.
        /// </summary>
        private void LogToFile(LogEntry log)
        {
            string str = string.Format("[{0}] - {1,11} - {2}", log.Time.ToString("yyyy-MM-dd HH:mm:ss"), log.Level, log.Message) + Environment.NewLine;
            Utilities.WriteToFile(LogPath, str);
        }

        /// <summary>
        /// Shutdown is requested through the dispatcher so worker threads can call this. The
        /// calling code keeps running after it returns, which is why callers return or rethrow
        /// right after.
        /// </summary>
        private void ShutdownApplication()
        {
            Application.Current.Dispatcher.Invoke(new Action(() => {
                Application.Current.Shutdown();
            }));
        }

        //
        // View model
        //
        public System.Windows.Controls.UserControl CurrentView
        {
            get
            {
                return _currentView;
            }
            set
            {
                _currentView = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// Returns an empty Information entry at DateTime.MinValue when nothing has been logged
        /// yet, so the getter never returns null.
        /// </summary>
        public LogEntry LastLogEntry
        {
            get
            {
                lock (LogLock)
                {
                    return LogEntries.Count > 0 ? LogEntries[LogEntries.Count - 1] : new LogEntry(DateTime.MinValue, LogLevel.Information, "");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string component)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(component));
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call AutoNotify() with
        /// no argument.
        /// </summary>
        private void AutoNotify([CallerMemberName] string propertyName = null)
        {
            NotifyPropertyChanged(propertyName);
        }

        /// <summary>
        /// Registry.GetValue returns null when the key or the value is missing; a stored value that
        /// is not a string would fail the cast.
        /// </summary>
        private string GetRegistryValue(string key)
        {
            return (string)Registry.GetValue(DefaultRegistryPath, key, null);
        }

        private void SetRegistryValue(string key, string value)
        {
            Registry.SetValue(DefaultRegistryPath, key, value);
        }

        private string GetRegistryCinebenchPath()
        {
            return GetRegistryValue("Cinebench Path");
        }

        private void SetRegistryCinebenchPath(string value)
        {
            SetRegistryValue("Cinebench Path", value);
        }

        private string GetRegistry3DMark11Path()
        {
            return GetRegistryValue("3DMark11 Path");
        }

        private void SetRegistry3DMark11Path(string value)
        {
            SetRegistryValue("3DMark11 Path", value);
        }
        private string GetRegistryTatPath()
        {
            return GetRegistryValue("Tat Path");
        }

        private void SetRegistryTatPath(string value)
        {
            SetRegistryValue("Tat Path", value);
        }

        private void Logger_LogEvent(LogEntry log)
        {
            // The add and the LastLogEntry notification happen under LogLock, the same lock the
            // getter takes.
            lock (LogLock)
            {
                LogEntries.Add(log);
                NotifyPropertyChanged("LastLogEntry");
            }
        }

        /// <summary>
        /// Passed to ServiceClient as its disconnect callback; it only informs the user and blocks
        /// the calling thread until the box is dismissed.
        /// </summary>
        private void DisconnectHandler()
        {
            SimpleMessageBoxShow("Something is wrong with connection. Please make sure the network is connected and the server is running.");
        }

        private bool connectFromLocal()
        {
            return RemoteAddress.ToLower() == "localhost" || RemoteAddress == "127.0.0.1";
        }

        /// <summary>
        /// Sets up the server side for RemoteAddress, checks that the service answers and supports
        /// this CPU, optionally closes an existing session, then enters the progress flow. Each
        /// failure sets LoginPageWarning and returns with the login page still shown.
        /// </summary>
        internal void Connect()
        {
            //
            // Start local server
            //
            if (connectFromLocal())
            {
                // An already running local server is reused; a failed start clears LocalServer so
                // the next attempt creates a new one.
                if (LocalServer == null)
                {
                    LocalServer = new ServiceMain();
                    if (!LocalServer.StartService())
                    {
                        LoginPageWarning = "Unexpected error occurs while trying to start a local server";
                        Logger.Error("Unexpected error occurs while trying to start a local server");
                        LocalServer = null;
                        return;
                    }
                }
            }
            else
            {
                // Switching to a remote host stops the local server and waits one second before
                // disposing it.
                if (LocalServer != null)
                {
                    LocalServer.StopService();
                    Task.Delay(1000).Wait();
                    LocalServer.Dispose();
                    LocalServer = null;
                }
            }

            //
            // Establish connection
            //
            Client = new ServiceClient(RemoteAddress, 58888, DisconnectHandler);
            // The service port is fixed. QueryServiceStatus is the first call across the new
            // connection, so an unreachable host shows up there as EndpointNotFoundException.
            DppaServiceStatus status;
            try
            {
                status = Client.QueryServiceStatus();
            }
            catch (EndpointNotFoundException)
            {
                LoginPageWarning = "Cannot connect to specified remote address";
                Logger.Error("Cannot connect to '" + RemoteAddress + "', please check server address and make sure server is running");
                return;
            }
            catch (Exception e)
            {
                LoginPageWarning = "Unexpected error occurs while trying to connect to remote host";
                Logger.Error("Unexpected error occurs while trying to connect to remote host");
                Logger.Verbose("Service connection aborted due to unexpected error '" + e.GetType().Name + "': " + e.Message);
                return;
            }
            // A status of null is treated the same as an unreachable host.
            if (status == null)
            {
                LoginPageWarning = "Cannot connect to specified remote address";
                return;
            }

            //
            // Register session
            //
            if (!Utilities.IsSupportedPlatform(CpuId, status.SupportedPlatform))
            {
                // Reached when this CPU id is not among status.SupportedPlatform; no session is
                // touched.
                Logger.Error("Server does not support the current platform: " + Utilities.DisplayName(Utilities.DecodeCpuId(CpuId)));
                SimpleMessageBoxShow("Current version of DPPA does not support this system platform. If you wish to apply DPPA to other CPU platform please contact Intel");
                LoginPageWarning = "CPU platform is not supported";
                return;
            }

            {
                Session[] sessions = null;
                // Only the first open session returned for this machine is closed, so
                // CheckCurrentProgress then finds none and starts at stage 1.
                if (ForceRestart)
                {
                    sessions = Client.QuerySessions(MachineId, true);
                    if (sessions.Length > 0)
                    {
                        Logger.Information("Restart session for system '" + MachineId + "'");
                        Logger.Verbose(string.Format("Close system '{0}' existing session '{1}'", MachineId, sessions[0].SessionId));
                        Client.CloseSession(sessions[0].SessionId, MachineId);
                    }
                }
            }

            LoginPageWarning = "";
            CurrentView = ProgressPage;
            // From here each CurrentProgress assignment runs OneAction on the assigning thread.
            ProgressChanged += OneAction;
            CheckProgress = new CheckProgressDelegate(CheckCurrentProgress);
            // Works out the stage from the server's records; the resulting assignment starts the
            // flow.
            CheckProgress();
        }

        /// <summary>
        /// Logs the chosen settings and resumes the active flow through CheckProgress, which
        /// Connect or StartDemo must have set first. In the real flow a machine without a session
        /// is set to stage 1 again, and because the setter always fires, OneAction runs once more
        /// and now passes the setting-page check.
        /// </summary>
        internal void SettingPageDone()
        {
            Logger.Information("Tuning setting:");
            Logger.Information("\tCustomer: " + Customer);
            Logger.Information("\tProject: " + Project);
            Logger.Information("\tForm factor: " + FormFactor);
            Logger.Information("\tSample stage: " + SampleStage);
            Logger.Information(string.Format("\tThermal cooling capability: {0}", ThermalCoolingCapability));
            Logger.Information(string.Format("\tPhidget skin channel: {0}", PhidgetSkinChannel));
            Logger.Information(string.Format("\tPhidget ambient channel: {0}", PhidgetAmbientChannel));
            Logger.Information(string.Format("\tTest temperature: {0}", TestTemperature));
            Logger.Information("\tESIF component: " + Participant);
            // A range within float tolerance of 0 is logged as no limit.
            string maxPl1RangeStr = BasicFunc.IsFloatEqual(MaxPl1Range, 0, 10000) ? "No limit" : MaxPl1Range.ToString();
            Logger.Information("\tMaximum search PL1 range: " + maxPl1RangeStr);
            if (FlashBios)
                Logger.Information("\tStop after performance test before tuning to flash BIOS");
            if (DoThermalValidation)
                Logger.Information("\tDo thermal test validation after tuning");
            if (DoPerformanceComparison)
                Logger.Information("\tDo performance comparison before and after tuning");
            if (BreakOnPowerPl1Fail)
                Logger.Information("\tWill break process when power setting and actual power under workload is not aligned");
            if (BreakOnAmbientNotStable)
                Logger.Information("\tWill break process when ambient temperature is not stable");

            Logger.Verbose("Advanced tuning setting:");
            Logger.Verbose(string.Format("\tStep size: {0}", StepSize));
            Logger.Verbose(string.Format("\tTuning precision: {0}", TuningPrecision));
            Logger.Verbose(string.Format("\tPerformance test will idle {0}s before executing benchmark", BenchmarkIdleSecond));
            Logger.Verbose(string.Format("\tPerformance test will do {0} times benchmark", BenchmarkLoop));
            if (FastMode)
                Logger.Verbose("\tDynamically adjust thermal test workload duration based on system status to speed up process");

            Logger.Information("Tuning setting complete");
            CurrentView = ProgressPage;
            CheckProgress();
        }

        /// <summary>
        /// Copies the session's stored fields over the setting-page values, so a resumed run keeps
        /// what was entered the first time.
        /// </summary>
        private void UpdateInformation(SystemInformation sysInfo)
        {
            Customer = sysInfo.Customer;
            Project = sysInfo.Project;
            SampleStage = sysInfo.SampleStage;
            FormFactor = sysInfo.FormFactor;
            ThermalCoolingCapability = sysInfo.ThermalCoolingCapability;
        }

        /// <summary>
        /// Derives the stage from server data rather than local state: no session gives 1; with
        /// DoPerformanceComparison, no Cinebench or no 3DMark11 result gives 2; any further
        /// thermal-test suggestion gives 3; fewer than two results of either benchmark gives 4;
        /// with DoThermalValidation and no test whose setting has DptfIsEffective gives 5;
        /// otherwise 6. The first matching rule wins, so a stage repeats until the server's data
        /// moves past it.
        /// </summary>
        private void CheckCurrentProgress()
        {
            Session[] sessions = this.Client.QuerySessions(MachineId, true);
            if (sessions.Length == 0)
            {
                CurrentProgress = (int)Progress.GatherSystemInformation;
                return;
            }

            int sessionId = sessions[0].SessionId;
            SystemInformation sys_info = Client.QuerySystemInformation(sessionId, MachineId);
            UpdateInformation(sys_info);

            // These stay null when comparison is off; both later reads sit inside the same
            // DoPerformanceComparison check.
            CinebenchOverview[] ins1 = null;
            Overview3DMark11[] ins2 = null;
            if (DoPerformanceComparison)
            {
                ins1 = Client.QueryCinebenchOverview(sessionId, MachineId);
                ins2 = Client.QueryOverview3DMark11(sessionId, MachineId);

                if (ins1.Length < 1 || ins2.Length < 1)
                {
                    CurrentProgress = (int)Progress.PreTuningPerformance;
                    return;
                }
            }

            // A non-null suggestion means the server wants another thermal test, which keeps the
            // flow at stage 3 between tests.
            if (Client.GetThermalTestSuggestion(sessionId, MachineId, Participant, TestTemperature, TuningPrecision, MaxPl1Range, FastMode) != null)
            {
                CurrentProgress = (int)Progress.ThermalTest;
                return;
            }

            if (DoPerformanceComparison)
            {
                if (ins1.Length < 2 || ins2.Length < 2)
                {
                    CurrentProgress = (int)Progress.PostTuningPerformance;
                    return;
                }
            }

            if (DoThermalValidation)
            {
                ThermalTestOverview[] tts = Client.QueryThermalTestOverview(sessionId, MachineId);
                bool haveEffectiveDptfTest = false;
                // One test with an effective DPTF setting is enough to count validation as done.
                foreach (ThermalTestOverview tt in tts)
                {
                    if (tt.Setting.DptfIsEffective)
                    {
                        haveEffectiveDptfTest = true;
                        break;
                    }
                }
                if (!haveEffectiveDptfTest)
                {
                    CurrentProgress = (int)Progress.ThermalValidation;
                    return;
                }
            }

            CurrentProgress = (int)Progress.Done;
            return;
        }

        /// <summary>
        /// Reads the whole file into a buffer the size of the stream and returns Utilities.Compress
        /// of it; FileMode.Open throws if the file is missing.
        /// </summary>
        private byte[] ReadAndCompressedFile(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open))
            {
                byte[] bytes = new byte[fs.Length];
                fs.Read(bytes, 0, bytes.Length);
                return Utilities.Compress(bytes);
            }
        }

        /// <summary>
        /// Same read without compression, for TAT logs that are parsed locally.
        /// </summary>
        private byte[] ReadAllBytes(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open))
            {
                byte[] bytes = new byte[fs.Length];
                fs.Read(bytes, 0, bytes.Length);
                fs.Close();
                return bytes;
            }
        }

        /// <summary>
        /// Runs the TAT actions into the log at path and keeps retrying until Tat.Run reports
        /// success and the log file exists. A false return, a missing log and an exception are each
        /// logged and retried, so the caller blocks for as long as TAT keeps failing. Tat must
        /// already be set.
        /// </summary>
        private void TatRun(string path, params TatAction[] actions)
        {
            while (true)
            {
                try
                {
                    if (!Tat.Run(path, actions))
                    {
                        Logger.Debug("There is some problem executing TAT and is handled by DPPA");
                        // Something went wrong and is handled. Run it again
                    }
                    else
                    {
                        if (!File.Exists(path))
                            Logger.Debug("Log file is missing when executing TAT");
                        else
                            break;
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug("Unhandled error occurs trying to execute TAT: '" + e.GetType().Name + "' - " + e.Message);
                }
                Logger.Warning("Something went wrong when executing TAT");
            }
        }

        /// <summary>
        /// Copies hardware and software descriptions from SystemDataWrapper; Storage,
        /// ChipsetVersion and ME are sent as empty strings.
        /// </summary>
        private SystemData GetSystemData()
        {
            SystemDataWrapper sysData = SystemDataWrapper.GetSystemDataWrapper();
            return new SystemData()
            {
                Processor = sysData.Processor,
                MCU = sysData.MCU,
                Memory = sysData.Memory,
                BIOS = sysData.BIOS,
                Panel = sysData.Resolution,
                IGfxVersion = sysData.IgfxVersion,
                DptfVersion = sysData.DptfVersion,
                OS = sysData.OS,

                Storage = "",
                ChipsetVersion = "",
                ME = "",
            };
        }

        /// <summary>
        /// Any failure here is fatal: the user is told, shutdown is requested, and the exception is
        /// rethrown so the current stage stops. Inside OneAction the rethrow reaches its catch-all,
        /// which shows its own box and requests shutdown as well.
        /// </summary>
        private SystemSetting GetSystemSetting(int sessionId)
        {
            try
            {
                return _getSystemSetting(sessionId);
            }
            catch (Exception ex)
            {
                SimpleMessageBoxShow("Unexpected error occurs while getting system settings, application will now shutdown.");
                ShutdownApplication();
                throw ex;
            }
        }

        /// <summary>
        /// Reads the current DPTF setting, rejects a passive table with an entry lacking a source
        /// or a destination, then records a 10-second TAT log and lets TatLogParser write the
        /// measured power values into setting.PowerSetting. The log is deleted only after a
        /// successful parse.
        /// </summary>
        private SystemSetting _getSystemSetting(int sessionId)
        {
            Logger.Information("Gather system power related setting information");

            SystemSetting setting = new SystemSetting();

            try
            {
                DptfWrapper wrapper = DptfWrapper.GetSystemDptfWrapper();
                setting.DptfSetting = wrapper.GetSetting();
            }
            catch (Exception ex)
            {
                Logger.Debug("DPTF error: '" + ex.GetType().Name + "' - " + ex.Message);
                throw ex;
            }
            
            // Checked before any TAT time is spent, so a bad table stops the stage at once.
            foreach (DptfPsvtSetting psvt in setting.DptfSetting.PsvtSettings)
            {
                if (psvt.Destination == null || psvt.Source == null)
                {
                    Logger.Error("Existing Intel(R) Dynamic Tuning passive policy table contains invalid participants");
                    SimpleMessageBoxShow("Existing Intel(R) Dynamic Tuning passive policy table contains invalid participants, please resolve the issues or contact Intel for help");
                    throw new ArgumentException("Existing Intel(R) Dynamic Tuning passive policy table contains invalid participants");
                }
            }

            // The session id passed in, 0 before registration, is stamped on the setting.
            setting.SessionId = sessionId;
                
            string path = Utilities.GenTatFilePath("csv", "log");
            TatRun(path, new StartLog()
                , new Delay(10000)
                , new StopLog());
            try
            {
                using (TatLogParser parser = new TatLogParser(ReadAllBytes(path)))
                    parser.OverridePowerSetting(setting.PowerSetting);
                File.Delete(path);
                return setting;
            }
            catch (Exception ex)
            {
                Logger.Debug("Error getting power setting from TAT: '" + ex.GetType().Name + "' - " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Runs Cinebench into a new temp file until the output exists, showing a blocking box
        /// after each failure so the user can fix the tool before the retry. Returns the temp path;
        /// callers move the file into CurrentPath.
        /// </summary>
        private string RunCinebench(int loop)
        {
            string path = Utilities.GenTempFilePath("txt");
            while (true)
            {
                try
                {
                    Cinebench.Run(path, loop);
                    if (!File.Exists(path))
                        Logger.Debug("Output is not logged correctly when executing Cinebench");
                    else
                        break;
                }
                catch (Exception e)
                {
                    Logger.Debug("Error occurs trying to execute Cinebench: '" + e.GetType().Name + "' - " + e.Message);
                }
                Logger.Warning("Something went wrong when executing Cinebench");
                SimpleMessageBoxShow("Something went wrong when executing Cinebench, please make sure Cinebench is working and has been executed manually at least once to accept license agreement");
            }
            return path;
        }

        /// <summary>
        /// Same retry pattern as RunCinebench for 3DMark11, writing an xml result file.
        /// </summary>
        private string Run3DMark11(int loop)
        {
            string path = Utilities.GenTempFilePath("xml");
            while (true)
            {
                try
                {
                    Mark3D11.Run(path, loop);
                    if (!File.Exists(path))
                        Logger.Debug("Log file is missing when executing 3DMark11");
                    else
                        break;
                }
                catch (Exception e)
                {
                    Logger.Debug("Error occurs trying to execute 3DMark11: '" + e.GetType().Name + "' - " + e.Message);
                }
                Logger.Warning("Something went wrong when executing 3DMark11");
                SimpleMessageBoxShow("Something went wrong when executing 3DMark11, please make sure 3DMark11 is working and is pro version to enable commandline functionality");
            }
            return path;
        }

        /// <summary>
        /// Sets both PL1 values, logs an idle phase and a workload phase, then restores PL1. The
        /// MSR value is the next 0.5 step above Pl1 and the MMIO value is Pl1 rounded down to 0.25:
        /// Pl1 6.75 gives 7.0 and 6.75, Pl1 6 gives 6.5 and 6.0. Delays take milliseconds, hence
        /// the factor of 1000.
        /// </summary>
        private string RunThermalTest(ThermalTestSetting setting)
        {
            string path = Utilities.GenTatFilePath("csv", "log");
            TatRun(path, new SetMsrPl1((((int)(setting.Pl1 / 0.5)) + 1) * 0.5)
                       , new SetMmioPl1(((int)(setting.Pl1 / 0.25)) * 0.25)
                       , new StartLog()
                       , new Delay(setting.IdleSecond * 1000)
                       , new StartTdpWorkload(true)
                       , new Delay(setting.WorkloadSecond * 1000)
                       , new StopTdpWorkload()
                       , new StopLog()
                       , new ResetMmioPl1()
                       , new ResetMsrPl1());
            return path;
        }

        /// <summary>
        /// Smallest PL1 among the MSR and MMIO values that are present, or double.MaxValue when
        /// neither is; MSR 15 with MMIO 12 gives 12.
        /// </summary>
        private double GetPl1(PowerSetting powerSetting)
        {
            double minPl1 = powerSetting.MsrPl1 ?? double.MaxValue;
            if (powerSetting.MmioPl1 != null)
                if (minPl1 > powerSetting.MmioPl1)
                    minPl1 = (double)powerSetting.MmioPl1;
            return minPl1;
        }

        /// <summary>
        /// Same minimum for PL2 across the MSR, MMIO and PECI values.
        /// </summary>
        private double GetPl2(PowerSetting powerSetting)
        {
            double minPl2 = powerSetting.MsrPl2 ?? double.MaxValue;
            if (powerSetting.MmioPl2 != null)
                if (minPl2 > powerSetting.MmioPl2)
                    minPl2 = (double)powerSetting.MmioPl2;
            if (powerSetting.PeciPl2 != null)
                if (minPl2 > powerSetting.PeciPl2)
                    minPl2 = (double)powerSetting.PeciPl2;
            return minPl2;
        }

        /// <summary>
        /// Aligned when the two powers differ by at most 0.15: 7.0 and 7.1 pass, 7.0 and 6.8 do
        /// not.
        /// </summary>
        private bool PowerIsAlign(double power1, double power2)
        {
            return Math.Abs(power1 - power2) <= 0.15;
        }
        
        /// <summary>
        /// Asks the server for the tuned DPTF setting with the last argument false; on a service
        /// fault it asks once more with it true. A second fault shows a box and returns null, and
        /// the calling stage then returns without advancing, so the flow stops there.
        /// </summary>
        private DptfSetting CalculateDptfSettings(int sessionId)
        {
            Logger.Information("Calculating Intel(R) Dynamic Tuning passive policy parameters");
            bool unexpected = false;
            DptfSetting settings = null;

            try
            {
                settings = Client.CalculateDptfParameters(sessionId, MachineId, Participant, TestTemperature, StepSize, false);
            }
            catch (FaultException<DppaServiceError>)
            {
                unexpected = true;
            }

            if (unexpected)
            {
                try
                {
                    settings = Client.CalculateDptfParameters(sessionId, MachineId, Participant, TestTemperature, StepSize, true);
                    // Logged only on the retry path; reads the first passive entry of the result.
                    Logger.Information(string.Format("Calculated Intel(R) Dynamic Tuning passive policy parameters: MinPl1={0}, MaxPl1={1}, PSV={2}, Step size={3}, Sample period={4}", settings.MinPl1, settings.MaxPl1, settings.PsvtSettings[0].PassiveTemp, settings.PsvtSettings[0].StepSize, settings.PsvtSettings[0].SamplePeriod));
                }
                catch (FaultException<DppaServiceError>)
                {
                    SimpleMessageBoxShow("Encounter unexpected thermal test data while calculating Intel(R) Dynamic Tuning passive policy parameters. This could be due to malfunction / uncalibrated phidget, thermocouples, wrong hotspot location, or system design that the current tuning methodology do not support. Please contact Intel and provide logs for further analysis");
                    Logger.Warning("Encounter unexpected thermal test data while calculating Intel(R) Dynamic Tuning passive policy parameters, please contact Intel and provide logs for further analysis");
                    settings = null;
                }
            }

            return settings;
        }

        /// <summary>
        /// Makes sure every tool the real stages need is present, asking the user for a path when
        /// an executable is missing and saving the answer to the registry. Wrappers are rebuilt
        /// only when the path was replaced or none exists yet, so the call made before each stage
        /// is cheap after the first. Benchmark tools are checked only with DoPerformanceComparison.
        /// </summary>
        private void CheckRequirements()
        {
            if (!File.Exists(TatPath))
            {
                // Whatever path the box returns is stored and used to build the new wrapper.
                TatPath = PathMessageBoxShow("Unable to find Intel(R) Thermal Analysis Tool, please specify the executable path", TatPath);
                SetRegistryTatPath(TatPath);
                Tat = null;
            }
            if (Tat == null)
            {
                var dptfWrapper = DptfWrapper.GetSystemDptfWrapper();
                List<string> participants = new List<string>();
                // TAT is given every DPTF participant except IETM and TCPU.
                for (int i = 0; i < dptfWrapper.Participants.Count; i++)
                {
                    if (dptfWrapper.Participants[i].name != DptfWrapper.IETM &&
                        dptfWrapper.Participants[i].name != DptfWrapper.TCPU)
                    {
                        participants.Add(dptfWrapper.Participants[i].name);
                    }
                }
                Tat = new TatWrapper(Path.GetDirectoryName(TatPath), Path.GetFileName(TatPath), participants.ToArray());
                string log = Utilities.GenTatFilePath("csv", "log");
                // A 10-second sample log checks that an ambient sensor column is present. Without
                // it a KeyNotFoundException means no sensor: the user is told, and it is rethrown so
                // no stage runs while the application shuts down.
                TatRun(log, new StartLog(), new Delay(10000), new StopLog());
                using (TatLogParser parser = new TatLogParser(ReadAllBytes(log)))
                {
                    try
                    {
                        parser.GetOneNumeric(TatLogParserExt.HeaderPhidgetAmbient);
                    }
                    catch (KeyNotFoundException)
                    {
                        Logger.Error("Phidget is not connected to the system or TAT is unable to detect phidget");
                        SimpleMessageBoxShow("Phidget is not connected to the system or TAT is unable to detect phidget, please resolve the issue and restart the process");
                        ShutdownApplication();
                        throw;
                    }
                }
                File.Delete(log);
            }
            if (Timeout == null)
                Timeout = new TimeoutWrapper();
            if (DoPerformanceComparison)
            {
                if (!File.Exists(Path3DMark11))
                {
                    Path3DMark11 = PathMessageBoxShow("Unable to find 3DMark 11, please specify the executable path", Path3DMark11);
                    SetRegistry3DMark11Path(Path3DMark11);
                    Mark3D11 = null;
                }
                if (Mark3D11 == null)
                    Mark3D11 = new Wrapper3DMark11(Path.GetDirectoryName(Path3DMark11), Path.GetFileName(Path3DMark11));
                if (!File.Exists(CinebenchPath))
                {
                    CinebenchPath = PathMessageBoxShow("Unable to find Cinebench, please specify the executable path", CinebenchPath);
                    SetRegistryCinebenchPath(CinebenchPath);
                    Cinebench = null;
                }
                if (Cinebench == null)
                    Cinebench = new CinebenchWrapper(Path.GetDirectoryName(CinebenchPath), Path.GetFileName(CinebenchPath));
            }
        }

        /// <summary>
        /// Fails when WorkloadStartIndex is negative, logged as activity during idle, and when
        /// ambient is unstable while BreakOnAmbientNotStable is set. With showLog false no warning
        /// or box appears and only the result is returned.
        /// </summary>
        private bool CheckThermalTestBasic(ThermalTest tt, bool showLog)
        {
            bool resultOk = true;

            if (tt.WorkloadStartIndex < 0)
            {
                if (showLog)
                    Logger.Warning("Thermal test data indicates that there is unexpected activity during idle");
                resultOk = false;
            }

            if (!tt.AmbientIsStable)
            {
                if (showLog)
                    Logger.Warning("Thermal test data indicates that the ambient temperature is not stable");

                if (BreakOnAmbientNotStable)
                {
                    if (showLog)
                        SimpleMessageBoxShow("Thermal test data indicates that the ambient temperature is not stable, please fix the problem and click Ok to continue");
                    resultOk = false;
                }
            }

            return resultOk;
        }

        /// <summary>
        /// Adds a power check to the basic one: when the workload average power and PL1 differ by
        /// more than 0.15, a TCC hit only warns, while any other mismatch fails the test if
        /// BreakOnPowerPl1Fail is set. An average of 6.7 against a PL1 of 7.0 is such a mismatch.
        /// </summary>
        private bool CheckThermalTest(ThermalTest tt, bool showLog)
        {
            bool resultOk = CheckThermalTestBasic(tt, showLog);

            if (!PowerIsAlign(tt.WorkloadAveragePower, GetPl1(tt.SystemSetting.PowerSetting)))
            {
                if (tt.HitTcc)
                {
                    if (showLog)
                        Logger.Warning("Thermal test data indicates that the system hit TCC");
                }
                else
                {
                    if (showLog)
                        Logger.Warning("Thermal test data indicates that the performance is not align with power limit");

                    if (BreakOnPowerPl1Fail)
                    {
                        if (showLog)
                            SimpleMessageBoxShow("Thermal test data indicates that the performance is not align with power limit, please fix the problem and click Ok to continue");
                        resultOk = false;
                    }
                }
            }

            return resultOk;
        }

        /// <summary>
        /// Runs one thermal test, moves its log to ttPath and uploads it compressed with the
        /// session's settings, channels and temperatures. A service fault sets tt to null and
        /// returns false so the caller reruns the test; any other exception propagates.
        /// </summary>
        private bool thermalTestWrapper(ThermalTestSetting ttSetting, int sessionId, SystemSetting sysSetting, string ttPath, out ThermalTest tt)
        {
            bool result = true;

            Logger.Verbose(string.Format("Run thermal test, PL1: {0}, Idle: {1}s, Workload: {2}s", ttSetting.Pl1, ttSetting.IdleSecond, ttSetting.WorkloadSecond));

            bool stillGoing = true;
            // Progress ticks once a minute in whole percent by integer division: with 5400 + 10800
            // = 16200 seconds, the first minute gives 100*60/16200 = 0 and the third gives 1. The
            // task ends when stillGoing is cleared after the run or when the full time has been
            // counted.
            Task.Run(() =>
            {
                int counter = 0;
                int total = ttSetting.IdleSecond + ttSetting.WorkloadSecond;
                while (stillGoing && counter < total)
                {
                    Task.Delay(60000).Wait();
                    counter += 60;
                    SingleThermalTestProgress = 100 * counter / total;
                }
            });

            string tsPath = RunThermalTest(ttSetting);
            Logger.Debug("Finish running thermal test, log: " + tsPath + ", move to " + ttPath);
            // File.Move throws if ttPath already exists.
            File.Move(tsPath, ttPath);
            stillGoing = false;

            byte[] bytes = ReadAndCompressedFile(ttPath);
            try
            {
                tt = Client.UploadThermalTest(bytes, sessionId, MachineId, sysSetting, PhidgetSkinChannel, PhidgetAmbientChannel, TestTemperature, ttSetting.IdleSecond, ttSetting.WorkloadSecond);
            }
            catch (FaultException<DppaServiceError> e)
            {
                tt = null;
                DppaServiceError error = e.Detail;
                // StringBegin is reported as a log in the wrong format; every other service error
                // gets the generic warning.
                if (error == DppaServiceError.StringBegin)
                {
                    Logger.Warning("Thermal test log file is not valid format");
                }
                else
                {
                    Logger.Warning("Unexpected error occurs while processing thermal test data");
                    Logger.Debug(string.Format("Unexpected error occurs while processing thermal test data: {0} - {1}", e.GetType(), e.Message));
                }
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Entry point attached to ProgressChanged. Any exception from a stage, including those
        /// rethrown by GetSystemSetting, ends in a message box and a shutdown request. Because
        /// stages nest, the innermost OneAction catches first and the outer ones only resume to
        /// return.
        /// </summary>
        internal void OneAction()
        {
            try
            {
                _oneAction();
            }
            catch
            {
                SimpleMessageBoxShow("Unexpected error occurs during tuning process. Please contact Intel and provide logs for further analysis.");
                ShutdownApplication();
            }
        }

        /// <summary>
        /// Runs the stage named by CurrentProgress, then advances by calling CheckCurrentProgress,
        /// which runs the following stage inside that call; every branch returns straight after so
        /// the outer stage does nothing more.
        /// </summary>
        internal void _oneAction()
        {
            if (!SettingPageAbleToProceed)
            {
                // Unlike the demo, a DPTF failure here is fatal. Only IETM is left out of the
                // choices.
                if (DptfParticipantsList.Count == 0)
                {
                    try
                    {
                        DptfWrapper wrapper = DptfWrapper.GetSystemDptfWrapper();
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            for (int i = 0; i < wrapper.Participants.Count; i++)
                            {
                                if (wrapper.Participants[i].name != DptfWrapper.IETM)
                                {
                                    DptfParticipantsList.Add(wrapper.Participants[i].name);
                                }
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning("Cannot get Intel(R) Dynamic Tuning data because the driver is not working, passive policy 2 or DPTF observation tool is not enabled");
                        Logger.Debug("Dptf exception '" + ex.GetType().Name + "': " + ex.Message);
                        SimpleMessageBoxShow("Cannot get Intel(R) Dynamic Tuning data, please make sure the driver and observation tool is installed and running, and passive policy 2 is enabled. Please resolve this issue and restart DPPA to continue. Application will now shutdown.");
                        ShutdownApplication();
                        return;
                    }
                }
                Logger.Information("Please input system information and change tuning settings");
                CurrentView = SettingPage;
                return;
            }

            // Runs before every stage; after the first call it mostly re-checks that the paths
            // still exist.
            CheckRequirements();

            // 0 stands for no session yet and is what the first stage passes to GetSystemSetting.
            int sessionId = 0;
            if (CurrentProgress == (int)Progress.GatherSystemInformation)
            {
                Logger.Information("Gather system information");
                SystemData sysData = GetSystemData();
                Logger.Debug("SystemData.Processor: " + sysData.Processor);
                Logger.Debug("SystemData.MCU: " + sysData.MCU);
                Logger.Debug("SystemData.Memory: " + sysData.Memory);
                Logger.Debug("SystemData.Panel: " + sysData.Panel);
                Logger.Debug("SystemData.BIOS: " + sysData.BIOS);
                Logger.Debug("SystemData.ChipsetVersion: " + sysData.ChipsetVersion);
                Logger.Debug("SystemData.Storage: " + sysData.Storage);
                Logger.Debug("SystemData.IGfxVersion: " + sysData.IGfxVersion);
                Logger.Debug("SystemData.DptfVersion: " + sysData.DptfVersion);
                Logger.Debug("SystemData.OS: " + sysData.OS);
                SystemSetting sysSetting = GetSystemSetting(sessionId);

                Logger.Information("Register session to the server");
                Session session;
                try
                {
                    session = Client.RegisterMachine(sysData, CpuId, MachineId, Customer, Project, FormFactor, SampleStage, sysSetting, ThermalCoolingCapability);
                }
                catch (FaultException<DppaServiceError> fe)
                {
                    string msg = "";
                    DppaServiceError error = fe.Detail;
                    if (error == DppaServiceError.UnexpectedError)
                    {
                        msg = "Server reports unexpected error while trying to register session";
                        Logger.Critical(msg);
                    }
                    else if (error == DppaServiceError.NotAllowed)
                    {
                        msg = "Unable to register tuning session because server session is already full";
                        Logger.Critical(msg);
                    }
                    else if (error == DppaServiceError.ConfigFile)
                    {
                        msg = "Unable to register tuning session because SystemScope log file is not valid";
                        Logger.Critical(msg);
                    }
                    SimpleMessageBoxShow(msg + ", application will now shutdown");
                    ShutdownApplication();
                    return;
                }

                Logger.Verbose(string.Format("Session '{0}' successfully registered to the server for machine '{1}'", session.SessionId, MachineId));
                // The newly registered session makes CheckCurrentProgress pick stage 2 or later.
                CheckCurrentProgress();
                return;
            }

            // Stages after the first need a session on the server; an empty array throws here,
            // which OneAction turns into a shutdown.
            sessionId = Client.QuerySessions(MachineId, true)[0].SessionId;
            if (CurrentProgress == (int)Progress.PreTuningPerformance)
            {
                Logger.Information("Gather pre-tuning performance data");

                // A pre-tuning Cinebench result that already exists is not measured again, so a
                // restarted process resumes without repeating it.
                CinebenchOverview[] ins1 = Client.QueryCinebenchOverview(sessionId, MachineId);
                SystemSetting sysSetting = GetSystemSetting(sessionId);
                if (ins1.Length < 1)
                {
                    Logger.Verbose(string.Format("Idle for {0}s and run Cinebench for {1} times", BenchmarkIdleSecond, BenchmarkLoop));
                    Timeout.Run(BenchmarkIdleSecond);
                    // Progress steps are fixed: 10 after idling, 50 after Cinebench, 60 after the
                    // second idle and 100 when both are uploaded.
                    PreTuningPerformanceProgress = 10.0;

                    string path = GenFullPath("Cinebench", "txt");
                    // The temp output is moved to a timestamped file in CurrentPath before it is
                    // read and uploaded.
                    File.Move(RunCinebench(BenchmarkLoop), path);
                    byte[] bytes = ReadAndCompressedFile(path);
                    Client.UploadCinebenchResult(bytes, sessionId, MachineId, sysSetting);
                }

                PreTuningPerformanceProgress = 50.0;

                Overview3DMark11[] ins2 = Client.QueryOverview3DMark11(sessionId, MachineId);
                if (ins2.Length < 1)
                {
                    Logger.Verbose(string.Format("Idle for {0}s and run 3DMark11 for {1} times", BenchmarkIdleSecond, BenchmarkLoop));
                    Timeout.Run(BenchmarkIdleSecond);
                    PreTuningPerformanceProgress = 60.0;

                    string path = GenFullPath("M3D", "xml");
                    File.Move(Run3DMark11(BenchmarkLoop), path);
                    byte[] bytes = ReadAndCompressedFile(path);
                    Client.Upload3DMark11Result(bytes, sessionId, MachineId, sysSetting);
                }

                PreTuningPerformanceProgress = 100.0;

                // FlashBios stops here so the firmware can be changed; on the next start
                // CheckCurrentProgress sees the pre-tuning results and moves on.
                if (FlashBios)
                {
                    SimpleMessageBoxShow("Ready to flash unlocked BIOS, will shutdown application. Please restart DPPA after it is done");
                    ShutdownApplication();
                }
                else
                {
                    CheckCurrentProgress();
                }
                return;
            }

            if (CurrentProgress == (int)Progress.ThermalTest)
            {
                ThermalTestSetting ttSetting;
                Logger.Verbose("Getting thermal test setting suggestion from server");
                try
                {
                    ttSetting = Client.GetThermalTestSuggestion(sessionId, MachineId, Participant, TestTemperature, TuningPrecision, MaxPl1Range, FastMode);
                }
                catch (FaultException<DppaServiceError> fe)
                {
                    string msg = "";
                    DppaServiceError error = fe.Detail;
                    if (error == DppaServiceError.UnexpectedError)
                    {
                        msg = "Unexpected error occurs when requesting next thermal test guidance";
                        Logger.Critical(msg);
                    }
                    SimpleMessageBoxShow(msg + ", application will now shutdown");
                    ShutdownApplication();
                    return;
                }

                // Repeats the same suggested test until the upload succeeds and CheckThermalTest
                // accepts it; each attempt rereads the system settings first.
                bool resultOkay = false;
                while (!resultOkay)
                {
                    resultOkay = true;

                    SystemSetting sysSetting = GetSystemSetting(sessionId);
                    DptfSetting dptfSetting = sysSetting.DptfSetting;
                    // The passive table is emptied and MinPl1 and MaxPl1 are both set to the
                    // suggested PL1, then written to the system before the test runs.
                    dptfSetting.PsvtSettings.Clear();
                    dptfSetting.MinPl1 = ttSetting.Pl1;
                    dptfSetting.MaxPl1 = ttSetting.Pl1;
                    DptfWrapper dptfWrapper = DptfWrapper.GetSystemDptfWrapper();
                    dptfWrapper.SetSetting(dptfSetting);
                    dptfWrapper.OverwriteSystemSetting();

                    string ttPath = GenFullPath("TT", "csv");
                    resultOkay = thermalTestWrapper(ttSetting, sessionId, sysSetting, ttPath, out ThermalTest tt);

                    if (resultOkay)
                        resultOkay = CheckThermalTest(tt, true);
                }

                // The server reports overall progress; CheckCurrentProgress then either reruns
                // stage 3 for the next suggestion or moves on.
                TotalThermalTestProgress = Client.GetTotalThermalTestProgress(sessionId, MachineId, TestTemperature, TuningPrecision, MaxPl1Range);

                CheckCurrentProgress();
                return;
            }

            // Local to this call and null on entry. Only the post-tuning branch, which returns,
            // sets it before use, so the later stages each calculate and apply it again.
            DptfSetting tunedSetting = null;
            if (CurrentProgress == (int)Progress.PostTuningPerformance)
            {
                // A null result leaves this stage unfinished and the flow stops without advancing.
                tunedSetting = CalculateDptfSettings(sessionId);
                if (tunedSetting == null)
                    return;

                DptfWrapper dptfWrapper = DptfWrapper.GetSystemDptfWrapper();
                dptfWrapper.SetSetting(tunedSetting);
                dptfWrapper.OverwriteSystemSetting();

                Logger.Information("Gather post-tuning performance data");
                SystemSetting sysSetting2 = GetSystemSetting(sessionId);

                // Comparing with a null MaxPl1 yields false, so no warning is logged then.
                if (GetPl1(sysSetting2.PowerSetting) < tunedSetting.MaxPl1)
                    Logger.Warning("Post-tuning performance data may be invalid because Pl1 setting is too low for Intel(R) Dynamic Tuning passive policy settings");

                CinebenchOverview[] ins1 = Client.QueryCinebenchOverview(sessionId, MachineId);
                // Fewer than two results means only the pre-tuning run exists; the second one is
                // added here.
                if (ins1.Length < 2)
                {
                    Logger.Verbose(string.Format("Idle for {0}s and run Cinebench for {1} times", BenchmarkIdleSecond, BenchmarkLoop));
                    Timeout.Run(BenchmarkIdleSecond);
                    PostTuningPerformanceProgress = 10.0;

                    string path = GenFullPath("Cinebench", "txt");
                    File.Move(RunCinebench(BenchmarkLoop), path);
                    byte[] bytes = ReadAndCompressedFile(path);
                    Client.UploadCinebenchResult(bytes, sessionId, MachineId, sysSetting2);
                }

                PostTuningPerformanceProgress = 50.0;

                Overview3DMark11[] ins2 = Client.QueryOverview3DMark11(sessionId, MachineId);
                if (ins2.Length < 2)
                {
                    Logger.Verbose(string.Format("Idle for {0}s and run 3DMark11 for {1} times", BenchmarkIdleSecond, BenchmarkLoop));
                    Timeout.Run(BenchmarkIdleSecond);
                    PostTuningPerformanceProgress = 60.0;

                    string path = GenFullPath("M3D", "xml");
                    File.Move(Run3DMark11(BenchmarkLoop), path);
                    byte[] bytes = ReadAndCompressedFile(path);
                    Client.Upload3DMark11Result(bytes, sessionId, MachineId, sysSetting2);
                }

                PostTuningPerformanceProgress = 100.0;

                CheckCurrentProgress();
                return;
            }

            if (CurrentProgress == (int)Progress.ThermalValidation)
            {
                if (tunedSetting == null)
                {
                    tunedSetting = CalculateDptfSettings(sessionId);
                    if (tunedSetting == null)
                        return;

                    DptfWrapper dptfWrapper = DptfWrapper.GetSystemDptfWrapper();
                    dptfWrapper.SetSetting(tunedSetting);
                    dptfWrapper.OverwriteSystemSetting();
                }

                // Sent where other calls send TestTemperature; the returned setting's
                // TestTemperature and Pl1 are then overwritten with the real target and the tuned
                // MaxPl1, or 0 when that is null.
                double validationCooling = 100;
                ThermalTestSetting ttSetting;
                try
                {
                    ttSetting = Client.GetThermalTestSuggestion(sessionId, MachineId, Participant, validationCooling, TuningPrecision, MaxPl1Range, FastMode);
                }
                catch (FaultException<DppaServiceError> fe)
                {
                    string msg = "";
                    DppaServiceError error = fe.Detail;
                    if (error == DppaServiceError.UnexpectedError)
                    {
                        msg = "Unexpected error occurs when requesting next thermal test guidance";
                        Logger.Critical(msg);
                    }
                    SimpleMessageBoxShow(msg + ", application will now shutdown");
                    ShutdownApplication();
                    return;
                }
                ttSetting.TestTemperature = TestTemperature;
                ttSetting.Pl1 = tunedSetting.MaxPl1 ?? 0.0;

                ThermalTest tt = null;
                bool resultOkay = false;
                // Only the upload result decides a rerun here; CheckThermalTestBasic is called
                // afterwards for its warnings and box, and its result is not used.
                while (!resultOkay)
                {
                    SystemSetting sysSetting = GetSystemSetting(sessionId);
                    string ttPath = GenFullPath("TV", "csv");
                    resultOkay = thermalTestWrapper(ttSetting, sessionId, sysSetting, ttPath, out tt);
                }

                CheckThermalTestBasic(tt, true);

                ThermalTestOverview[] tts = Client.QueryThermalTestOverview(sessionId, MachineId);
                ThermalTestOverview valTt = null;
                // Picks the reference test at the tuned MinPl1: the first match, replaced by a
                // later one with stable ambient if the current pick is unstable, then by a valid
                // one if the current pick is not. If nothing matches, valTt stays null and the
                // following query throws into OneAction.
                foreach (ThermalTestOverview thisTt in tts)
                {
                    if (BasicFunc.IsFloatEqual(thisTt.Setting.Pl1, tunedSetting.MinPl1, 10000))
                    {
                        if (valTt == null)
                            valTt = thisTt;
                        else
                        {
                            if (!valTt.AmbientIsStable && thisTt.AmbientIsStable)
                                valTt = thisTt;
                            if (!valTt.Valid && thisTt.Valid)
                                valTt = thisTt;
                        }
                    }
                }
                ThermalTest validation = Client.QueryThermalTest(valTt.Id, MachineId);

                // Overshoot means the validation and reference workload skin temperatures differ
                // by more than 1 in either direction; the user is warned and the flow continues.
                if (Math.Abs(tt.WorkloadSkinTemperature - validation.WorkloadSkinTemperature) > 1)
                {
                    SimpleMessageBoxShow("Thermal validation indicates that there is skin overshoot. This could be due to ambient temperature not stable during test, or the target system condition is not ideal. Please verify the thermal specification manually");
                    Logger.Warning("Thermal validation indicates that there is skin overshoot, please verify the thermal specification manually");
                }

                CheckCurrentProgress();
                return;
            }

            if (CurrentProgress == (int)Progress.Done)
            {
                if (tunedSetting == null)
                {
                    tunedSetting = CalculateDptfSettings(sessionId);
                    if (tunedSetting == null)
                        return;

                    DptfWrapper dptfWrapper = DptfWrapper.GetSystemDptfWrapper();
                    dptfWrapper.SetSetting(tunedSetting);
                    dptfWrapper.OverwriteSystemSetting();
                }

                ResultMaxPl1 = tunedSetting.MaxPl1 ?? 0.0;
                ResultMinPl1 = tunedSetting.MinPl1 ?? 0.0;
                // The passive values come from the first table entry and keep their previous
                // values when the table is empty.
                if (tunedSetting.PsvtSettings.Count > 0)
                {
                    ResultPsv = tunedSetting.PsvtSettings[0].PassiveTemp;
                    ResultStepSize = tunedSetting.PsvtSettings[0].StepSize;
                    ResultSamplePeriod = tunedSetting.PsvtSettings[0].SamplePeriod;
                }

                Logger.Information("Results:");
                Logger.Information(string.Format("\tMax Pl1 = {0}", ResultMaxPl1));
                Logger.Information(string.Format("\tMin Pl1 = {0}", ResultMinPl1));
                Logger.Information(string.Format("\tPSV = {0}", ResultPsv));
                Logger.Information(string.Format("\tStep Size = {0}", ResultStepSize));
                Logger.Information(string.Format("\tSample Period = {0}", ResultSamplePeriod));

                CinebenchOverview[] ins1 = Client.QueryCinebenchOverview(sessionId, MachineId);
                // Improvements are computed only when exactly two Cinebench runs exist, one before
                // and one after tuning.
                if (ins1.Length == 2)
                {
                    Logger.Information("Cinebench improvements:");

                    CinebenchResult ins1_before = Client.QueryCinebenchResult(ins1[0].Id, MachineId);
                    CinebenchResult ins1_after = Client.QueryCinebenchResult(ins1[1].Id, MachineId);

                    // Swapped when the second run's DptfSetting is not tunedSetting by the type's
                    // != operator, which decides which run is treated as before and which as
                    // after.
                    if (ins1_after.SystemSetting.DptfSetting != tunedSetting)
                    {
                        CinebenchResult swap = ins1_after;
                        ins1_after = ins1_before;
                        ins1_before = swap;
                    }

                    // Pairs in which either score is zero are dropped: before {200, 0, 210} and
                    // after {220, 230, 240} keep only the first and third pairs.
                    int length = Math.Min(ins1_before.Scores.Count, ins1_after.Scores.Count);

                    List<double> before1 = new List<double>();
                    List<double> after1 = new List<double>();
                    for (int i = 0; i < length; i++)
                    {
                        if (!BasicFunc.IsFloatEqual(ins1_before.Scores[i].Value, 0) &&
                            !BasicFunc.IsFloatEqual(ins1_after.Scores[i].Value, 0))
                        {
                            before1.Add(ins1_before.Scores[i].Value);
                            after1.Add(ins1_after.Scores[i].Value);
                        }
                    }
                    PerformanceResult[] results = GetPerformanceResult(before1.ToArray(), after1.ToArray());

                    for (int i = 0; i < results.Length; i++)
                    {
                        // Dispatcher.Invoke is synchronous, so the lambda reads i before the loop
                        // moves on.
                        Application.Current.Dispatcher.Invoke(new Action(() => {
                            CinebenchResults.Add(results[i]);
                        }));
                        Logger.Information("\t" + results[i].BeforePercentage.ToString("0.##") + "% -> " + results[i].AfterPercentage.ToString("0.##") + "%");
                    }
                }

                Overview3DMark11[] ins2 = Client.QueryOverview3DMark11(sessionId, MachineId);
                if (ins2.Length == 2)
                {
                    Logger.Information("3DMark11 improvements:");

                    Result3DMark11 ins2_before = Client.Query3DMark11Result(ins2[0].Id, MachineId);
                    Result3DMark11 ins2_after = Client.Query3DMark11Result(ins2[1].Id, MachineId);

                    if (ins2_after.SystemSetting.DptfSetting != tunedSetting)
                    {
                        Result3DMark11 swap = ins2_after;
                        ins2_after = ins2_before;
                        ins2_before = swap;
                    }

                    int length = Math.Min(ins2_before.Scores.Count, ins2_after.Scores.Count);

                    List<double> before2 = new List<double>();
                    List<double> after2 = new List<double>();
                    for (int i = 0; i < length; i++)
                    {
                        // A null TotalScore counts as 0 and drops the pair.
                        if ((ins2_before.Scores[i].TotalScore ?? 0) != 0 &&
                            (ins2_after.Scores[i].TotalScore ?? 0) != 0)
                        {
                            before2.Add(ins2_before.Scores[i].TotalScore ?? 0);
                            after2.Add(ins2_after.Scores[i].TotalScore ?? 0);
                        }
                    }
                    PerformanceResult[] results = GetPerformanceResult(before2.ToArray(), after2.ToArray());

                    for (int i = 0; i < results.Length; i++)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() => {
                            Results3DMark11.Add(results[i]);
                        }));
                        Logger.Information("\t" + results[i].BeforePercentage.ToString("0.##") + "% -> " + results[i].AfterPercentage.ToString("0.##") + "%");
                    }
                }

                // Repeats the post-tuning PL1 check as a blocking box, but only when some
                // improvement was computed.
                if (ins1.Length == 2 || ins2.Length == 2)
                {
                    SystemSetting sysSetting2 = GetSystemSetting(sessionId);
                    if (GetPl1(sysSetting2.PowerSetting) < tunedSetting.MaxPl1)
                        SimpleMessageBoxShow("Post-tuning performance data may be invalid because Pl1 setting is too low for Intel(R) Dynamic Tuning passive policy settings");
                }

                Logger.Information("Tuning process complete");
                // The session is closed before the result page is shown, so a later connect finds
                // no session and starts a new run.
                Client.CloseSession(sessionId, MachineId);
                CurrentView = ResultPage;
                return;
            }
        }

        /// <summary>
        /// Stops and disposes the in-process server once, with the same one-second wait as in
        /// Connect; disposedValue makes any later call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (LocalServer != null)
                    {
                        LocalServer.StopService();
                        Task.Delay(1000).Wait();
                        LocalServer.Dispose();
                        LocalServer = null;
                    }
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
