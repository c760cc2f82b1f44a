/*
 * Drives a scripted demo of the tuning flow and holds the bindable state for the login, message
 * box, progress, result and setting views of ViewModel. StartDemo attaches DemoAction to
 * ProgressChanged, so every assignment to CurrentProgress runs the next scripted stage
 * synchronously on the assigning thread. CheckDemoProgress picks the following stage from
 * DoPerformanceComparison and DoThermalValidation. The message box helpers block the calling
 * thread on MessageBoxLock until the view calls MessageBoxDone, so stage code can ask the user
 * something and read the answer inline. In the demo the result page shows fixed numbers, scaled by
 * GetPerformanceResult.
 */
using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Service;
using Intel.Cysafen.Dppa.Shared;
using Microsoft.Win32;
using System;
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
        /// Stage numbers 1 to 6 in run order. The Doing* properties subtract these values from
        /// CurrentProgress, so the order and the spacing of one between members must stay as they
        /// are or every stage indicator shifts.
        /// </summary>
        private enum Progress
        {
            GatherSystemInformation = 1,
            PreTuningPerformance = 2,
            ThermalTest = 3,
            PostTuningPerformance = 4,
            ThermalValidation = 5,
            Done = 6,
        }

        private bool _showDemo = false;

        /// <summary>
        /// Like every property here that calls AutoNotify, the setter raises PropertyChanged on
        /// each assignment, even when the value is unchanged.
        /// </summary>
        public bool ShowDemo
        {
            get
            {
                return _showDemo;
            }
            set
            {
                _showDemo = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// ProgressChanged is wired to DemoAction instead of OneAction. Setting CurrentProgress to
        /// the first stage after the disclaimer starts the scripted stages.
        /// </summary>
        internal void StartDemo()
        {
            CurrentView = ProgressPage;
            ProgressChanged += DemoAction;
            string disclaimer = "This is DPPA demo to show the process. All data shown here is pre-recorded. Each step is shortened and simplified in order to show the full process in short time period, and does not reflect the time used during real tuning process";
            // Blocks this thread until the user dismisses the disclaimer, so no stage can start
            // while it is still open.
            SimpleMessageBoxShow(disclaimer);
            // Set before CurrentProgress so that SettingPageDone, which calls CheckProgress,
            // follows the demo stage order instead of querying a server that the demo never
            // connects to.
            CheckProgress = new CheckProgressDelegate(CheckDemoProgress);
            // This assignment raises ProgressChanged, which runs DemoAction, and every later stage
            // nested inside it, on this same thread before StartDemo returns.
            CurrentProgress = (int)Progress.GatherSystemInformation;
        }

        /// <summary>
        /// Prepares the tools the demo stages use. A missing Cinebench executable leaves Cinebench
        /// null, which RunDemoCinebench turns into a message box rather than a failure. Timeout is
        /// created once and then kept across calls. Tat is not created here, so every demo step
        /// that needs it checks it for null and skips or simulates the work.
        /// </summary>
        internal void CheckDemoRequirements()
        {
            if (!File.Exists(this.CinebenchPath))
            {
                Logger.Warning("Cinebench is not presented in the system. Demo will not run Cinebench.");
                Cinebench = null;
            }
            else
            {
                // The wrapper is rebuilt on every call when the file exists, so it always matches
                // the current CinebenchPath.
                Cinebench = new CinebenchWrapper(Path.GetDirectoryName(CinebenchPath), Path.GetFileName(CinebenchPath));
            }
            if (Timeout == null)
                Timeout = new TimeoutWrapper();
        }

        /// <summary>
        /// Records a 2-second TAT log and deletes it at once; nothing in the log is read, so the
        /// call only exercises the tool. TatRun retries until the log file exists, so this blocks
        /// while TAT keeps failing. Skipped entirely when Tat is null.
        /// </summary>
        private void GetDemoSystemSetting()
        {
            if (Tat != null)
            {
                string path = Utilities.GenTatFilePath("csv", "log");
                TatRun(path, new StartLog(), new Delay(2000), new StopLog());
                File.Delete(path);
            }
        }

        /// <summary>
        /// Moves CurrentProgress one scripted stage forward. Stages 2 and 4 run only with
        /// DoPerformanceComparison, stage 5 only with DoThermalValidation; with comparison off and
        /// validation on, the path is 1, 3, 5, 6. Each assignment fires ProgressChanged, so the
        /// next stage runs nested inside this call. The return after each branch keeps the
        /// following if statements from seeing the new value and advancing a second time.
        /// </summary>
        internal void CheckDemoProgress()
        {
            if (CurrentProgress == (int)Progress.GatherSystemInformation)
            {
                if (DoPerformanceComparison)
                    CurrentProgress = (int)Progress.PreTuningPerformance;
                else
                    CurrentProgress = (int)Progress.ThermalTest;
                return;
            }

            if (CurrentProgress == (int)Progress.PreTuningPerformance)
            {
                CurrentProgress = (int)Progress.ThermalTest;
                return;
            }

            if (CurrentProgress == (int)Progress.ThermalTest)
            {
                // Post-tuning measurement comes before validation when both options are on.
                if (DoPerformanceComparison)
                    CurrentProgress = (int)Progress.PostTuningPerformance;
                else
                {
                    if (DoThermalValidation)
                        CurrentProgress = (int)Progress.ThermalValidation;
                    else
                        CurrentProgress = (int)Progress.Done;
                }
                return;
            }

            if (CurrentProgress == (int)Progress.PostTuningPerformance)
            {
                if (DoThermalValidation)
                    CurrentProgress = (int)Progress.ThermalValidation;
                else
                    CurrentProgress = (int)Progress.Done;
                return;
            }

            // Done has no branch of its own, so calling this at stage 6, or with any value outside
            // 1 to 5, changes nothing.
            if (CurrentProgress == (int)Progress.ThermalValidation)
            {
                CurrentProgress = (int)Progress.Done;
                return;
            }
        }

        /// <summary>
        /// Simulates the validation run's progress: a background task adds 20 to
        /// SingleThermalTestProgress once a second, five times, while this thread records a
        /// 5-second TAT log. The task is not awaited, so the value may still be climbing toward 100
        /// when this method returns.
        /// </summary>
        private void RunDemoThermalTest()
        {
            SingleThermalTestProgress = 0;
            string path = Utilities.GenTatFilePath("csv", "log");
            if (Tat != null)
            {
                Task.Run(() => {
                    for (int i = 0; i < 5; i++)
                    {
                        Task.Delay(1000).Wait();
                        SingleThermalTestProgress += 20;
                    }
                });
                TatRun(path, new StartLog(), new Delay(5000), new StopLog());
            }
            else
            {
                // Without Tat the progress jumps straight to 100, but only after the user has
                // dismissed the blocking notice.
                SimpleMessageBoxShow("Does not detect TAT, will not run");
                SingleThermalTestProgress = 100;
            }
        }

        /// <summary>
        /// Runs one Cinebench loop into a temp file whose contents are never read; the scores the
        /// demo shows are the fixed numbers used in the Done stage.
        /// </summary>
        private void RunDemoCinebench()
        {
            string path = Utilities.GenTempFilePath("txt");
            if (Cinebench != null)
            {
                Cinebench.Run(path, 1);
            }
            else
            {
                SimpleMessageBoxShow("Does not detect Cinebench, will not run");
            }
        }

        /// <summary>
        /// Demo counterpart of _oneAction, run on every CurrentProgress change. It first sends the
        /// user to the setting page until that page validates, then performs the current stage with
        /// shortened steps and advances through CheckDemoProgress. It has no server session and no
        /// catch-all wrapper, so an exception travels back to whichever code assigned
        /// CurrentProgress.
        /// </summary>
        internal void DemoAction()
        {
            // SettingPageAbleToProceed walks the setting page's validation errors on the UI
            // thread; while any error remains, each progress change lands here instead of running
            // a stage.
            if (!SettingPageAbleToProceed)
            {
                // The participant list is filled only the first time; later visits keep what is
                // already there.
                if (DptfParticipantsList.Count == 0)
                {
                    try
                    {
                        DptfWrapper wrapper = DptfWrapper.GetSystemDptfWrapper();
                        // DptfParticipantsList is changed on the UI thread through the dispatcher;
                        // the IETM participant is left out of the choices.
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
                    catch (Exception)
                    {
                        Logger.Warning("Cannot get Intel(R) Dynamic Tuning passive policy data because the driver is not working, passive policy 2 or Intel(R) Dynamic Tuning observation tool is not enabled");
                        Logger.Verbose("Adding simulated Intel(R) Dynamic Tuning participants to selection for demo purpose");
                        // When no DPTF data can be read, the demo offers three made-up participant
                        // names instead of stopping, so the setting page can still be completed
                        // and the demo can go on.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            DptfParticipantsList.Add("TCPU");
                            DptfParticipantsList.Add("FAK1");
                            DptfParticipantsList.Add("FAK2");
                        }));
                    }
                }
                Logger.Information("Please input system information and change tuning settings");
                CurrentView = SettingPage;
                return;
            }

            // Runs before every stage, so a Cinebench executable that appears during the demo is
            // picked up at the next stage.
            CheckDemoRequirements();

            if (CurrentProgress == (int)Progress.GatherSystemInformation)
            {
                Logger.Information("Gather system information");
                // No server is contacted in the demo; the log lines only mirror the wording of the
                // real flow.
                GetDemoSystemSetting();
                Logger.Information("Register session to the server");
                CheckDemoProgress();
                return;
            }

            if (CurrentProgress == (int)Progress.PreTuningPerformance)
            {
                Logger.Information("Gather pre-tuning performance data");
                GetDemoSystemSetting();
                // Idles for BenchmarkIdleSecond seconds, 600 by default, before the benchmark, as
                // the real pre-tuning stage does; that wait is not shortened.
                Timeout.Run(BenchmarkIdleSecond);
                PreTuningPerformanceProgress = 20.0;
                RunDemoCinebench();
                PreTuningPerformanceProgress = 100.0;
                CheckDemoProgress();
                return;
            }

            // Five fixed PL1 steps, each announced in a blocking box; TotalThermalTestProgress
            // climbs by 20 per step from 0 to 100. The PL1, idle and workload figures in these
            // texts are fixed strings, not values taken from the settings.
            if (CurrentProgress == (int)Progress.ThermalTest)
            {
                TotalThermalTestProgress = 0;
                Logger.Information("Run thermal test, PL1: 4.5, Idle: 5400s, Workload: 10800s");
                SimpleMessageBoxShow("Run thermal test, PL1: 4.5");
                TotalThermalTestProgress += 20;
                Logger.Information("Run thermal test, PL1: 7.5, Idle: 5400s, Workload: 10800s");
                SimpleMessageBoxShow("Run thermal test, PL1: 7.5");
                TotalThermalTestProgress += 20;
                Logger.Information("Run thermal test, PL1: 6, Idle: 5400s, Workload: 10800s");
                SimpleMessageBoxShow("Run thermal test, PL1: 6");
                TotalThermalTestProgress += 20;
                Logger.Information("Run thermal test, PL1: 6.75, Idle: 5400s, Workload: 10800s");
                SimpleMessageBoxShow("Run thermal test, PL1: 6.75");
                TotalThermalTestProgress += 20;
                Logger.Information("Run thermal test, PL1: 7, Idle: 5400s, Workload: 10800s");
                SimpleMessageBoxShow("Run thermal test, PL1: 7");
                TotalThermalTestProgress += 20;
                CheckDemoProgress();
                return;
            }

            if (CurrentProgress == (int)Progress.PostTuningPerformance)
            {
                Logger.Information("Gather post-tuning performance data");
                GetDemoSystemSetting();
                Timeout.Run(BenchmarkIdleSecond);
                PostTuningPerformanceProgress = 20.0;
                RunDemoCinebench();
                PostTuningPerformanceProgress = 100.0;
                CheckDemoProgress();
                return;
            }

            if (CurrentProgress == (int)Progress.ThermalValidation)
            {
                Logger.Information("Running thermal test validation, idle: 5400s, workload: 10800s");
                SimpleMessageBoxShow("Run thermal test with new Intel(R) Dynamic Tuning passive policy settings");
                // Runs the simulated validation; CheckDemoProgress then moves to Done.
                RunDemoThermalTest();
                CheckDemoProgress();
                return;
            }

            if (CurrentProgress == (int)Progress.Done)
            {
                // Fixed result values for the demo's result page, shown in place of a server
                // calculation.
                ResultMaxPl1 = 7;
                ResultMinPl1 = 4.5;
                ResultPsv = 52;
                ResultStepSize = 0.25;
                ResultSamplePeriod = 38.0;

                // Both lists get the same pre-recorded scores. For the first pair the overall
                // minimum is 202 and the maximum is 250, so BeforePercentage is 205/202*100 ≈
                // 101.49, AfterPercentage is 250/202*100 ≈ 123.76, Before is 205/250 = 0.82 and
                // After is 1.0.
                PerformanceResult[] results = GetPerformanceResult(new double[] { 205.0, 210.0, 202.0 }, new double[] { 250.0, 230.0, 209.0 });
                for (int i = 0; i < results.Length; i++)
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        CinebenchResults.Add(results[i]);
                    }));

                results = GetPerformanceResult(new double[] { 205.0, 210.0, 202.0 }, new double[] { 250.0, 230.0, 209.0 });
                for (int i = 0; i < results.Length; i++)
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        Results3DMark11.Add(results[i]);
                    }));

                CurrentView = ResultPage;
                Logger.Information("Demo process is done");
                return;
            }
        }

        // Login view
        public string RemoteAddress
        {
            get
            {
                return _remoteAddress;
            }
            set
            {
                _remoteAddress = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// Text shown on the login page when Connect fails; Connect sets it back to empty on
        /// success.
        /// </summary>
        public string LoginPageWarning
        {
            get
            {
                return _loginPageWarning;
            }
            set
            {
                _loginPageWarning = value;
                AutoNotify();
            }
        }

        private bool _forceRestart;

        /// <summary>
        /// When set, Connect closes the first open session the server returns for this machine, so
        /// the process starts again from the first stage.
        /// </summary>
        public bool ForceRestart
        {
            get
            {
                return _forceRestart;
            }
            set
            {
                _forceRestart = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// Backed by _connectEnabled, which starts true.
        /// </summary>
        public bool ConnectEnabled
        {
            get
            {
                return _connectEnabled;
            }

            set
            {
                _connectEnabled = value;
                AutoNotify();
            }
        }

        /* Message Box (for client) */

        private bool _yesNoMessageBoxValue;

        /// <summary>
        /// Which box is open, or None. The Show* properties are computed from this field, so every
        /// change to it must be followed by NotifyMessageBoxChange or the view keeps showing the
        /// old box.
        /// </summary>
        private MessageBoxType MessageBoxType = MessageBoxType.None;

        /// <summary>
        /// The Show* properties and MessageBoxText have no notifying setters of their own, so each
        /// change to the box raises all of them here at once.
        /// </summary>
        private void NotifyMessageBoxChange()
        {
            NotifyPropertyChanged("ShowMessageBox");
            NotifyPropertyChanged("MessageBoxType");
            NotifyPropertyChanged("ShowSimpleMessageBox");
            NotifyPropertyChanged("ShowPathMessageBox");
            NotifyPropertyChanged("ShowFanSpeedMessageBox");
            NotifyPropertyChanged("ShowYesNoMessageBox");
            NotifyPropertyChanged("MessageBoxText");
        }

        public bool ShowMessageBox
        {
            get
            {
                return MessageBoxType != MessageBoxType.None;
            }
        }

        public bool ShowSimpleMessageBox
        {
            get
            {
                return MessageBoxType == MessageBoxType.Simple;
            }
        }

        public bool ShowPathMessageBox
        {
            get
            {
                return MessageBoxType == MessageBoxType.Path;
            }
        }

        public bool ShowFanSpeedMessageBox
        {
            get
            {
                return MessageBoxType == MessageBoxType.FanSpeed;
            }
        }

        public bool ShowYesNoMessageBox
        {
            get
            {
                return MessageBoxType == MessageBoxType.YesNo;
            }
        }

        /// <summary>
        /// The box is cleared before the semaphore is released, so a caller that opens the next box
        /// at once keeps it.
        /// </summary>
        internal void MessageBoxDone()
        {
            ResetMessagebox();
            MessageBoxLock.Release();
        }

        /// <summary>
        /// The answer is stored before the semaphore is released, so the waiting
        /// YesNoMessageBoxShow reads it after WaitOne returns.
        /// </summary>
        internal void YesNoMessageBoxYes()
        {
            _yesNoMessageBoxValue = true;
            MessageBoxDone();
        }

        /// <summary>
        /// Same order as YesNoMessageBoxYes: value first, then release.
        /// </summary>
        internal void YesNoMessageBoxNo()
        {
            _yesNoMessageBoxValue = false;
            MessageBoxDone();
        }

        /// <summary>
        /// Clears only the type and the text. MessageBoxPathText and MessageBoxFanSpeedText keep
        /// their values, which is what lets the released caller still read what the user entered.
        /// </summary>
        private void ResetMessagebox()
        {
            MessageBoxType = MessageBoxType.None;
            _messageBoxText = "";
            NotifyMessageBoxChange();
        }

        private string _messageBoxText;

        /// <summary>
        /// Read-only for the view; the Show methods write _messageBoxText directly and
        /// NotifyMessageBoxChange announces it.
        /// </summary>
        public string MessageBoxText
        {
            get
            {
                return _messageBoxText;
            }
        }

        private string _messageBoxPathText;

        /// <summary>
        /// Two-way value of the path box: PathMessageBoxShow seeds it with the current path, the
        /// view may edit it, and the caller reads it back once the box closes.
        /// </summary>
        public string MessageBoxPathText
        {
            get
            {
                return _messageBoxPathText;
            }
            set
            {
                _messageBoxPathText = value;
                AutoNotify();
            }
        }

        private string _messageBoxFanSpeedText;

        /// <summary>
        /// Holds the fan speed as text; FanSpeedMessageBoxShow parses it as an int after the box
        /// closes.
        /// </summary>
        public string MessageBoxFanSpeedText
        {
            get
            {
                return _messageBoxFanSpeedText;
            }
            set
            {
                _messageBoxFanSpeedText = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// Opens the box and blocks the calling thread on MessageBoxLock until MessageBoxDone
        /// releases it. The semaphore starts at 0 with a maximum of 1, so each Show must be paired
        /// with exactly one Done; a Done with no box pending would go past the maximum and throw
        /// SemaphoreFullException.
        /// </summary>
        private void SimpleMessageBoxShow(string text)
        {
            _messageBoxText = text;
            MessageBoxType = MessageBoxType.Simple;
            NotifyMessageBoxChange();
            MessageBoxLock.WaitOne();
        }

        /// <summary>
        /// Returns whatever path is left in the box, which is the passed path when the user did not
        /// change it.
        /// </summary>
        private string PathMessageBoxShow(string text, string path)
        {
            _messageBoxText = text;
            MessageBoxPathText = path;
            MessageBoxType = MessageBoxType.Path;
            NotifyMessageBoxChange();
            MessageBoxLock.WaitOne();
            return MessageBoxPathText;
        }

        /// <summary>
        /// int.Parse throws FormatException if the text left in the box is not an integer.
        /// </summary>
        private int FanSpeedMessageBoxShow(string text, int value)
        {
            _messageBoxText = text;
            MessageBoxFanSpeedText = value.ToString();
            MessageBoxType = MessageBoxType.FanSpeed;
            NotifyMessageBoxChange();
            MessageBoxLock.WaitOne();
            return int.Parse(MessageBoxFanSpeedText);
        }

        private bool YesNoMessageBoxShow(string text)
        {
            _messageBoxText = text;
            MessageBoxType = MessageBoxType.YesNo;
            NotifyMessageBoxChange();
            MessageBoxLock.WaitOne();
            return _yesNoMessageBoxValue;
        }

        /* ProgressPage */
        private int _currentProgress;

        /// <summary>
        /// Raises CurrentProgress and every Doing* property, then invokes ProgressChanged last so
        /// the handlers run after the view has been told. The handlers run synchronously on the
        /// thread that set CurrentProgress and usually set it again, so stages nest inside one
        /// another on one call stack.
        /// </summary>
        private void NotifyProgressChange()
        {
            NotifyPropertyChanged("CurrentProgress");
            NotifyPropertyChanged("GatheringSystemInformation");
            NotifyPropertyChanged("DoingPreTuningPerformance");
            NotifyPropertyChanged("DoingThermalTest");
            NotifyPropertyChanged("DoingPostTuningPerformance");
            NotifyPropertyChanged("DoingThermalValidation");
            ProgressChanged?.Invoke();
        }

        /// <summary>
        /// The setter notifies even when the value is unchanged; the real flow relies on that to
        /// rerun stage 1 after the setting page and to repeat stage 3 for each thermal test.
        /// </summary>
        public int CurrentProgress
        {
            get
            {
                return _currentProgress;
            }
            set
            {
                _currentProgress = value;
                NotifyProgressChange();
            }
        }

        /// <summary>
        /// Each Doing* value is negative before its stage, 0 while it runs and positive after it.
        /// With CurrentProgress at 3, GatheringSystemInformation is 2, DoingThermalTest is 0 and
        /// DoingPostTuningPerformance is -1.
        /// </summary>
        public int GatheringSystemInformation
        {
            get
            {
                return _currentProgress - (int)Progress.GatherSystemInformation;
            }
        }

        public int DoingPreTuningPerformance
        {
            get
            {
                return _currentProgress - (int)Progress.PreTuningPerformance;
            }
        }

        public int DoingThermalTest
        {
            get
            {
                return _currentProgress - (int)Progress.ThermalTest;
            }
        }

        public int DoingPostTuningPerformance
        {
            get
            {
                return _currentProgress - (int)Progress.PostTuningPerformance;
            }
        }

        public int DoingThermalValidation
        {
            get
            {
                return _currentProgress - (int)Progress.ThermalValidation;
            }
        }

        private double _preTuningPerformanceProgress;

        /// <summary>
        /// Percent done of the pre-tuning benchmarks, set in fixed steps by the stage code: 10, 50,
        /// 60 and 100 in _oneAction, 20 and 100 in the demo.
        /// </summary>
        public double PreTuningPerformanceProgress
        {
            get
            {
                return _preTuningPerformanceProgress;
            }
            set
            {
                _preTuningPerformanceProgress = value;
                AutoNotify();
            }
        }

        private double _singleThermalTestProgress;
        /// <summary>
        /// Percent done of the current thermal test. It is written from background tasks while the
        /// test runs, so PropertyChanged for it can be raised off the UI thread.
        /// </summary>
        public double SingleThermalTestProgress
        {
            get
            {
                return _singleThermalTestProgress;
            }
            set
            {
                _singleThermalTestProgress = value;
                AutoNotify();
            }
        }

        private double _totalThermalTestProgress;
        /// <summary>
        /// In the real flow the server computes this after each thermal test; the demo adds 20 per
        /// step.
        /// </summary>
        public double TotalThermalTestProgress
        {
            get
            {
                return _totalThermalTestProgress;
            }
            set
            {
                _totalThermalTestProgress = value;
                AutoNotify();
            }
        }

        private double _postTuningPerformanceProgress;

        /// <summary>
        /// Same steps as PreTuningPerformanceProgress, for the benchmarks after tuning.
        /// </summary>
        public double PostTuningPerformanceProgress
        {
            get
            {
                return _postTuningPerformanceProgress;
            }
            set
            {
                _postTuningPerformanceProgress = value;
                AutoNotify();
            }
        }

        private double _thermalValidationProgress;

        public double ThermalValidationProgress
        {
            get
            {
                return _thermalValidationProgress;
            }
            set
            {
                _thermalValidationProgress = value;
                AutoNotify();
            }
        }

        /* ResultPage */

        private double _resultMaxPl1;

        /// <summary>
        /// Filled in the Done stage from the tuned setting, or with fixed values in the demo;
        /// ResetResult puts it back to 0.
        /// </summary>
        public double ResultMaxPl1
        {
            get
            {
                return _resultMaxPl1;
            }
            set
            {
                _resultMaxPl1 = value;
                AutoNotify();
            }
        }

        private double _resultMinPl1;

        public double ResultMinPl1
        {
            get
            {
                return _resultMinPl1;
            }
            set
            {
                _resultMinPl1 = value;
                AutoNotify();
            }
        }

        private double _resultPsv;

        public double ResultPsv
        {
            get
            {
                return _resultPsv;
            }
            set
            {
                _resultPsv = value;
                AutoNotify();
            }
        }

        private double _resultStepSize;

        public double ResultStepSize
        {
            get
            {
                return _resultStepSize;
            }
            set
            {
                _resultStepSize = value;
                AutoNotify();
            }
        }

        private double _resultSamplePeriod;

        public double ResultSamplePeriod
        {
            get
            {
                return _resultSamplePeriod;
            }
            set
            {
                _resultSamplePeriod = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// Zeroes the result values and empties both result lists. The lists are cleared on the UI
        /// thread through the dispatcher, like the other list changes in this class; the
        /// constructor calls this once before any page exists.
        /// </summary>
        private void ResetResult()
        {
            ResultMaxPl1 = 0;
            ResultMinPl1 = 0;
            ResultPsv = 0;
            ResultStepSize = 0;
            ResultSamplePeriod = 0;
            Application.Current.Dispatcher.Invoke(new Action(() => {
                CinebenchResults.Clear();
            }));
            Application.Current.Dispatcher.Invoke(new Action(() => {
                Results3DMark11.Clear();
            }));
        }

        /// <summary>
        /// Pairs before and after scores and scales them two ways: percentages divide by the
        /// smallest score across both arrays, fractions by the largest, so the lowest score reads
        /// 100% and the highest reads 1.0. Only the first min(before.Length, after.Length) pairs
        /// are used, and empty input returns an empty array. With before {205, 210, 202} and after
        /// {250, 230, 209}, the third pair gives BeforePercentage 100 and After 209/250 = 0.836.
        /// </summary>
        private PerformanceResult[] GetPerformanceResult(double[] before, double[] after)
        {
            int list_size = Math.Min(before.Length, after.Length);
            PerformanceResult[] results = new PerformanceResult[list_size];

            // The start values are replaced by any real score, and both arrays feed the same min
            // and max so before and after share one scale.
            double min = Double.MaxValue, max = Double.MinValue;
            for (int i = 0; i < list_size; i++)
            {
                if (min > before[i]) min = before[i];
                if (max < before[i]) max = before[i];
                if (min > after[i]) min = after[i];
                if (max < after[i]) max = after[i];
            }

            for (int i = 0; i < list_size; i++)
            {
                PerformanceResult result = new PerformanceResult();
                result.AfterPercentage = after[i] / min * 100;
                result.BeforePercentage = before[i] / min * 100;
                result.After = after[i] / max;
                result.Before = before[i] / max;
                results[i] = result;
            }

            return results;
        }
        
        // Setting Page

        private bool IsValid(DependencyObject o)
        {
            // Recursively walks the logical tree; an element with a validation error at any depth
            // makes the whole tree invalid. Children that are not DependencyObjects, such as plain
            // strings, are skipped.
            if (System.Windows.Controls.Validation.GetHasError(o))
                return false;
            foreach (Object c in System.Windows.LogicalTreeHelper.GetChildren(o))
            {
                if (c is DependencyObject && !IsValid((DependencyObject)c))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// False until the setting page exists. The check runs on the page's dispatcher, so the
        /// worker threads that run stages can call it; the call blocks until the UI thread has
        /// walked the tree.
        /// </summary>
        public bool SettingPageAbleToProceed
        {
            get
            {
                if (SettingPage == null) return false;
                return SettingPage.Dispatcher.Invoke(() => {
                    return IsValid(SettingPage);
                });
            }
        }

        /// <summary>
        /// Written by the view and by UpdateInformation, which copies the values the server stored
        /// for an existing session.
        /// </summary>
        private string _customer = string.Empty;

        public string Customer
        {
            get
            {
                return _customer;
            }

            set
            {
                _customer = value;
                AutoNotify();
            }
        }

        private string _project = string.Empty;

        public string Project
        {
            get
            {
                return _project;
            }

            set
            {
                _project = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// Sent to RegisterMachine and logged by SettingPageDone; FormFactorList holds the four
        /// offered names.
        /// </summary>
        private string _formFactor;

        public string FormFactor
        {
            get
            {
                return _formFactor;
            }

            set
            {
                _formFactor = value;
                AutoNotify();
            }
        }

        private string _sampleStage;

        public string SampleStage
        {
            get
            {
                return _sampleStage;
            }

            set
            {
                _sampleStage = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// Sent to RegisterMachine with the other session fields and refreshed from the server by
        /// UpdateInformation.
        /// </summary>
        private double _thermalCoolingCapability;

        public double ThermalCoolingCapability
        {
            get
            {
                return _thermalCoolingCapability;
            }

            set
            {
                _thermalCoolingCapability = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// Channel numbers sent with every thermal-test upload; PhidgetChannelList offers 1 to 4.
        /// </summary>
        private int _phidgetSkinChannel;

        public int PhidgetSkinChannel
        {
            get
            {
                return _phidgetSkinChannel;
            }

            set
            {
                _phidgetSkinChannel = value;
                AutoNotify();
            }
        }

        private int _phidgetAmbientChannel;

        public int PhidgetAmbientChannel
        {
            get
            {
                return _phidgetAmbientChannel;
            }

            set
            {
                _phidgetAmbientChannel = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// Target temperature sent when asking for thermal-test suggestions and when calculating
        /// DPTF parameters; the validation stage copies it into its own test setting.
        /// </summary>
        private double _testTemperature;

        public double TestTemperature
        {
            get
            {
                return _testTemperature;
            }

            set
            {
                _testTemperature = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// Null until chosen; sent as the participant name with every suggestion and calculation
        /// request.
        /// </summary>
        private string _participant = null;

        public string Participant
        {
            get
            {
                return _participant;
            }

            set
            {
                _participant = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// SettingPageDone logs a value within float tolerance of 0 as no limit.
        /// </summary>
        private double _maxPl1Range;

        /// <summary>
        /// The max PL1 range (the maximum PL1 to search for). Set to 0 for max PL1 search range to +inf
        /// </summary>
        public double MaxPl1Range
        {
            get
            {
                return _maxPl1Range;
            }

            set
            {
                _maxPl1Range = value;
                AutoNotify();
            }
        }
        
        private bool _flashBios = false;

        /// <summary>
        /// Whether DPPA should stop after performance score tuned before thermal test for flash BIOS
        /// </summary>
        public bool FlashBios
        {
            get
            {
                return _flashBios;
            }

            // Passes the name explicitly; it is the same name CallerMemberName would supply.
            set
            {
                _flashBios = value;
                AutoNotify("FlashBios");
            }
        }

        /// <summary>
        /// Adds the ThermalValidation stage to both the real and the demo stage order.
        /// </summary>
        private bool _doThermalValidation = false;

        /// <summary>
        /// Whether DPPA should do thermal test validation once tuning is done. This test will ensure that DPPA tuned
        /// setting will respond to target temperature accordingly.
        /// </summary>
        public bool DoThermalValidation
        {
            get
            {
                return _doThermalValidation;
            }

            set
            {
                _doThermalValidation = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// On by default. Gates both benchmark stages, the benchmark tool checks in
        /// CheckRequirements, and the benchmark count tests in CheckCurrentProgress.
        /// </summary>
        private bool _doPerformanceComparison = true;

        /// <summary>
        /// Whether DPPA should do performance score comparison before and after tuning
        /// </summary>
        public bool DoPerformanceComparison
        {
            get
            {
                return _doPerformanceComparison;
            }

            set
            {
                _doPerformanceComparison = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// Read by CheckThermalTest: when off, a power mismatch without a TCC hit is only logged
        /// and the test still passes.
        /// </summary>
        private bool _breakOnPowerPl1Fail = true;

        /// <summary>
        /// Whether DPPA should break if system power is not aligned with PL1
        /// </summary>
        public bool BreakOnPowerPl1Fail
        {
            get
            {
                return _breakOnPowerPl1Fail;
            }

            set
            {
                _breakOnPowerPl1Fail = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// Read by CheckThermalTestBasic: when off, an unstable ambient is logged but does not fail
        /// the test.
        /// </summary>
        private bool _breakOnAmbientNotStable = true;

        /// <summary>
        /// Whether DPPA should break if ambient temperature is not stable during thermal test
        /// </summary>
        public bool BreakOnAmbientNotStable
        {
            get
            {
                return _breakOnAmbientNotStable;
            }

            set
            {
                _breakOnAmbientNotStable = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// Default 0.25; passed to CalculateDptfParameters as the step size.
        /// </summary>
        private double _stepSize = 0.25;

        /// <summary>
        /// The PSV step size in Watt for Intel(R) Dynamic Tuning passive policy.
        /// </summary>
        public double StepSize
        {
            get
            {
                return _stepSize;
            }

            set
            {
                _stepSize = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// Sent to the server with thermal-test suggestion and total-progress requests.
        /// </summary>
        private double _tuningPrecision = 1.0;

        public double TuningPrecision
        {
            get
            {
                return _tuningPrecision;
            }

            set
            {
                _tuningPrecision = value;
                AutoNotify();
            }
        }

        private bool _fastMode = true;

        /// <summary>
        /// Sent with thermal-test suggestion requests; SettingPageDone logs it as dynamic workload
        /// duration.
        /// </summary>
        public bool FastMode
        {
            get
            {
                return _fastMode;
            }

            set
            {
                _fastMode = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// 600 seconds by default; every benchmark run in the real and demo flows first calls
        /// Timeout.Run with this value.
        /// </summary>
        private int _benchmarkIdleSecond = 600;

        /// <summary>
        /// Time to idle before each benchmark session (in seconds).
        /// </summary>
        public int BenchmarkIdleSecond
        {
            get
            {
                return _benchmarkIdleSecond;
            }

            set
            {
                _benchmarkIdleSecond = value;
                AutoNotify();
            }
        }

        /// <summary>
        /// 3 by default; the loop count passed to each Cinebench and 3DMark11 run in the real flow.
        /// </summary>
        private int _benchmarkLoop = 3;

        /// <summary>
        /// Time to repeat the benchmark.
        /// </summary>
        public int BenchmarkLoop
        {
            get
            {
                return _benchmarkLoop;
            }

            set
            {
                _benchmarkLoop = value;
                AutoNotify();
            }
        }

        /* IDisposable Support */
        private bool disposedValue = false;
    }
}
