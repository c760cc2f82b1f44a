// Stand-in for the real tuning server's service: it keeps sessions, benchmark results and
// thermal tests in memory, answers from what it was sent, searches for the PL1 that keeps the
// skin at the test temperature and calculates the passive policy setting from those tests.
using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Intel.Cysafen.Dppa.Service
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    internal class DppaService : IDppaService
    {
        internal const int MaxOpenSessions = 8;
        private const double Pl1Grid = 0.25;
        private const double AmbientBand = 1.0;
        private const double PowerTolerance = 0.15;

        private class SessionRecord
        {
            internal int Id;
            internal string MachineId;
            internal bool Open = true;
            internal string CpuId;
            internal SystemData SystemData;
            internal SystemSetting SystemSetting;
            internal SystemInformation Information;
        }

        private class ThermalRecord
        {
            internal ThermalTestOverview Overview;
            internal ThermalTest Test;
            internal byte[] Log;
        }

        /// <summary>
        /// A benchmark result or thermal test with its id and the session it belongs to.
        /// </summary>
        private class Kept
        {
            internal int Id;
            internal SessionRecord Session;
            internal object Value;
        }

        private readonly List<SessionRecord> _sessions = new List<SessionRecord>();
        private readonly List<Kept> _kept = new List<Kept>();
        private int _lastId = 0;

        private static FaultException<DppaServiceError> Fault(DppaServiceError error, string reason)
        {
            return new FaultException<DppaServiceError>(error, reason);
        }

        private SessionRecord GetSession(int sessionId, string machineId)
        {
            SessionRecord session = _sessions.FirstOrDefault(s => s.Id == sessionId && s.MachineId == machineId);
            if (session == null)
                throw Fault(DppaServiceError.UnexpectedError, string.Format("Machine '{0}' has no session '{1}'", machineId, sessionId));
            return session;
        }

        private int Keep(SessionRecord session, object value)
        {
            _kept.Add(new Kept { Id = ++_lastId, Session = session, Value = value });
            return _lastId;
        }

        /// <summary>
        /// The session's results of one kind, in upload order.
        /// </summary>
        private IEnumerable<Kept> KeptOf<T>(SessionRecord session)
        {
            return _kept.Where(k => k.Session == session && k.Value is T);
        }

        private T Find<T>(int id, string machineId)
        {
            Kept kept = _kept.FirstOrDefault(k => k.Id == id && k.Session.MachineId == machineId && k.Value is T);
            if (kept == null)
                throw Fault(DppaServiceError.UnexpectedError, string.Format("Machine '{0}' has no result '{1}'", machineId, id));
            return (T)kept.Value;
        }

        private static byte[] Decompress(byte[] file)
        {
            using (GZipStream gzip = new GZipStream(new MemoryStream(file), CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }

        public DppaServiceStatus QueryServiceStatus()
        {
            return new DppaServiceStatus
            {
                SupportedPlatform = Enum.GetValues(typeof(Platform)).Cast<Platform>().Where(p => p != Platform.Unknown).ToArray()
            };
        }

        public Session[] QuerySessions(string machineId, bool onlyOpen)
        {
            return _sessions.Where(s => s.MachineId == machineId && (s.Open || !onlyOpen))
                .Select(s => new Session { SessionId = s.Id }).ToArray();
        }

        public void CloseSession(int sessionId, string machineId)
        {
            GetSession(sessionId, machineId).Open = false;
        }

        public Session RegisterMachine(SystemData systemData, string cpuId, string machineId, string customer, string project, string formFactor, string sampleStage, SystemSetting systemSetting, double thermalCoolingCapability)
        {
            if (_sessions.Count(s => s.Open) >= MaxOpenSessions)
                throw Fault(DppaServiceError.NotAllowed, "The table of open sessions is full");
            SessionRecord session = new SessionRecord
            {
                Id = ++_lastId,
                MachineId = machineId,
                CpuId = cpuId,
                SystemData = systemData,
                SystemSetting = systemSetting,
                Information = new SystemInformation
                {
                    Customer = customer,
                    Project = project,
                    FormFactor = formFactor,
                    SampleStage = sampleStage,
                    ThermalCoolingCapability = thermalCoolingCapability
                }
            };
            _sessions.Add(session);
            return new Session { SessionId = session.Id };
        }

        public SystemInformation QuerySystemInformation(int sessionId, string machineId)
        {
            return GetSession(sessionId, machineId).Information;
        }

        public CinebenchOverview[] QueryCinebenchOverview(int sessionId, string machineId)
        {
            return KeptOf<CinebenchResult>(GetSession(sessionId, machineId)).Select(k => new CinebenchOverview { Id = k.Id }).ToArray();
        }

        public Overview3DMark11[] QueryOverview3DMark11(int sessionId, string machineId)
        {
            return KeptOf<Result3DMark11>(GetSession(sessionId, machineId)).Select(k => new Overview3DMark11 { Id = k.Id }).ToArray();
        }

        public CinebenchResult QueryCinebenchResult(int id, string machineId)
        {
            return Find<CinebenchResult>(id, machineId);
        }

        public Result3DMark11 Query3DMark11Result(int id, string machineId)
        {
            return Find<Result3DMark11>(id, machineId);
        }

        /// <summary>
        /// Cinebench prints a line a run: "Rendering (Multiple CPU): 512.34 pts".
        /// </summary>
        public void UploadCinebenchResult(byte[] file, int sessionId, string machineId, SystemSetting systemSetting)
        {
            SessionRecord session = GetSession(sessionId, machineId);
            string output = Encoding.UTF8.GetString(Decompress(file));
            List<CinebenchScore> scores = Regex.Matches(output, @"Rendering \(Multiple CPU\): ([0-9.]+) pts").Cast<Match>()
                .Select(m => new CinebenchScore { Value = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) }).ToList();
            Keep(session, new CinebenchResult { SystemSetting = systemSetting, Scores = scores });
        }

        /// <summary>
        /// The 3DMark11 export has a result element a loop, with its TotalScore.
        /// </summary>
        public void Upload3DMark11Result(byte[] file, int sessionId, string machineId, SystemSetting systemSetting)
        {
            SessionRecord session = GetSession(sessionId, machineId);
            XDocument export = XDocument.Load(new MemoryStream(Decompress(file)));
            List<Score3DMark11> scores = export.Descendants("result")
                .Select(r => new Score3DMark11 { TotalScore = (double?)r.Element("TotalScore") }).ToList();
            Keep(session, new Result3DMark11 { SystemSetting = systemSetting, Scores = scores });
        }

        public ThermalTest UploadThermalTest(byte[] file, int sessionId, string machineId, SystemSetting systemSetting, int skinChannel, int ambientChannel, double temperature, int idleSecond, int workloadSecond)
        {
            SessionRecord session = GetSession(sessionId, machineId);
            byte[] log = Decompress(file);
            ThermalTest test;
            bool powerIsAligned;
            try
            {
                using (TatLogParser parser = new TatLogParser(log))
                {
                    double[] power = parser.GetNumeric(TatLogParserExt.HeaderPower);
                    double[] skin = parser.GetNumeric(TatLogParserExt.HeaderPhidgetChannel(skinChannel));
                    double[] ambient = parser.GetNumeric(TatLogParserExt.HeaderPhidgetChannel(ambientChannel));
                    int start = WorkloadStart(parser, idleSecond);
                    double averagePower = power.Skip(start).Average();
                    parser.OverridePowerSetting(systemSetting.PowerSetting);
                    double? pl1 = new[] { systemSetting.PowerSetting.MsrPl1, systemSetting.PowerSetting.MmioPl1 }.Min();
                    powerIsAligned = pl1.HasValue && Math.Abs(averagePower - pl1.Value) <= PowerTolerance;
                    test = new ThermalTest
                    {
                        SystemSetting = systemSetting,
                        // Idle samples above half the workload power mean that something else ran.
                        WorkloadStartIndex = power.Take(start).Any(p => p > averagePower / 2) ? -1 : start,
                        AmbientIsStable = ambient.Max() - ambient.Min() <= AmbientBand,
                        WorkloadAveragePower = averagePower,
                        WorkloadSkinTemperature = skin[skin.Length - 1],
                        HitTcc = parser.GetNumeric(TatLogParserExt.HeaderThermalThrottling).Any(t => t > 0)
                    };
                }
            }
            catch (InvalidDataException e)
            {
                throw Fault(DppaServiceError.StringBegin, e.Message);
            }
            catch (Exception e) when (!(e is FaultException))
            {
                throw Fault(DppaServiceError.UnexpectedError, e.Message);
            }

            ThermalRecord record = new ThermalRecord { Test = test, Log = log };
            record.Overview = new ThermalTestOverview
            {
                Id = Keep(session, record),
                AmbientIsStable = test.AmbientIsStable,
                Valid = test.WorkloadStartIndex >= 0 && test.AmbientIsStable && (powerIsAligned || test.HitTcc),
                Setting = new ThermalTestSetting
                {
                    Pl1 = systemSetting.DptfSetting.MaxPl1 ?? 0,
                    IdleSecond = idleSecond,
                    WorkloadSecond = workloadSecond,
                    TestTemperature = temperature,
                    DptfIsEffective = systemSetting.DptfSetting.PsvtSettings.Count > 0
                }
            };
            return test;
        }

        /// <summary>
        /// The first sample after the idle part.
        /// </summary>
        private static int WorkloadStart(TatLogParser parser, int idleSecond)
        {
            int start = Array.FindIndex(parser.GetNumeric(TatLogParserExt.HeaderTime), t => t > idleSecond);
            if (start < 1)
                throw Fault(DppaServiceError.UnexpectedError, "The log has no idle or no workload part");
            return start;
        }

        public ThermalTestOverview[] QueryThermalTestOverview(int sessionId, string machineId)
        {
            return KeptOf<ThermalRecord>(GetSession(sessionId, machineId)).Select(k => ((ThermalRecord)k.Value).Overview).ToArray();
        }

        public ThermalTest QueryThermalTest(int id, string machineId)
        {
            return Find<ThermalRecord>(id, machineId).Test;
        }

        /// <summary>
        /// The tests of the search for a temperature: those uploaded for it and run without a
        /// passive table.
        /// </summary>
        private List<ThermalRecord> TuningTests(SessionRecord session, double temperature)
        {
            return KeptOf<ThermalRecord>(session).Select(k => (ThermalRecord)k.Value)
                .Where(r => !r.Overview.Setting.DptfIsEffective && BasicFunc.IsFloatEqual(temperature, r.Overview.Setting.TestTemperature)).ToList();
        }

        private static bool IsTooHot(ThermalRecord record, double temperature)
        {
            return record.Test.HitTcc || record.Test.WorkloadSkinTemperature > temperature;
        }

        /// <summary>
        /// The highest PL1 tested that stayed cool enough, and the lowest that was too hot.
        /// </summary>
        private static void Bounds(List<ThermalRecord> tests, double temperature, out double? cool, out double? hot)
        {
            cool = tests.Where(t => !IsTooHot(t, temperature)).Select(t => (double?)t.Overview.Setting.Pl1).Max();
            hot = tests.Where(t => IsTooHot(t, temperature)).Select(t => (double?)t.Overview.Setting.Pl1).Min();
        }

        /// <summary>
        /// The next PL1 to test, on the grid and within the range, or null once the search has
        /// converged: the bounds are within the precision, or the next PL1 was tested already.
        /// Upwards it goes in steps of half, downwards by a third, and between the bounds it
        /// halves the gap.
        /// </summary>
        private double? NextPl1(SessionRecord session, double temperature, double precision, double maxPl1Range)
        {
            List<ThermalRecord> tests = TuningTests(session, temperature);
            double? cool, hot;
            Bounds(tests, temperature, out cool, out hot);
            if (cool.HasValue && hot.HasValue && hot - cool <= precision)
                return null;
            double next = cool.HasValue && hot.HasValue ? (cool.Value + hot.Value) / 2
                : cool.HasValue ? cool.Value * 1.5
                : hot.HasValue ? hot.Value / 1.5
                : session.Information.ThermalCoolingCapability;
            if (maxPl1Range > 0)
                next = Math.Min(next, maxPl1Range);
            next = Math.Max(Pl1Grid, Math.Round(next / Pl1Grid) * Pl1Grid);
            if (maxPl1Range > 0 && next > maxPl1Range)
                next -= Pl1Grid;
            if (tests.Any(t => BasicFunc.IsFloatEqual(t.Overview.Setting.Pl1, next)))
                return null;
            return next;
        }

        public ThermalTestSetting GetThermalTestSuggestion(int sessionId, string machineId, string participant, double temperature, double precision, double maxPl1Range, bool fastMode)
        {
            double? next = NextPl1(GetSession(sessionId, machineId), temperature, precision, maxPl1Range);
            if (next == null)
                return null;
            return new ThermalTestSetting
            {
                Pl1 = next.Value,
                IdleSecond = fastMode ? 1800 : 5400,
                WorkloadSecond = fastMode ? 3600 : 10800,
                TestTemperature = temperature
            };
        }

        /// <summary>
        /// The tests done against those done and still to do: each step left halves the gap
        /// between the bounds down to the precision, with one more while a bound is missing.
        /// </summary>
        public double GetTotalThermalTestProgress(int sessionId, string machineId, double temperature, double precision, double maxPl1Range)
        {
            SessionRecord session = GetSession(sessionId, machineId);
            if (NextPl1(session, temperature, precision, maxPl1Range) == null)
                return 100;
            List<ThermalRecord> tests = TuningTests(session, temperature);
            double? cool, hot;
            Bounds(tests, temperature, out cool, out hot);
            bool bounded = cool.HasValue && hot.HasValue;
            double gap = bounded ? hot.Value - cool.Value : (cool ?? hot ?? session.Information.ThermalCoolingCapability) / 2;
            double left = Math.Max(1, Math.Ceiling(Math.Log(gap / precision, 2))) + (bounded ? 0 : 1);
            return 100 * tests.Count / (tests.Count + left);
        }

        /// <summary>
        /// MinPl1 is the highest PL1 that kept the skin at or below the temperature, MaxPl1 the
        /// lowest above it that did not. The passive table entry lowers the processor's power when
        /// the participant reaches the temperature it had at the end of the MinPl1 test, checked
        /// at a tenth of the time the participant took to cover 63% of its rise under load.
        /// </summary>
        public DptfSetting CalculateDptfParameters(int sessionId, string machineId, string participant, double temperature, double stepSize, bool useAvailableData)
        {
            List<ThermalRecord> tests = TuningTests(GetSession(sessionId, machineId), temperature);
            ThermalRecord chosen = tests.Where(t => !IsTooHot(t, temperature))
                .OrderByDescending(t => t.Overview.Setting.Pl1).ThenByDescending(t => t.Overview.Valid).FirstOrDefault();
            if (chosen == null)
                throw Fault(DppaServiceError.UnexpectedError, "No thermal test stayed at or below the temperature");
            double minPl1 = chosen.Overview.Setting.Pl1;
            List<double> hotter = tests.Where(t => IsTooHot(t, temperature) && t.Overview.Setting.Pl1 > minPl1)
                .Select(t => t.Overview.Setting.Pl1).ToList();
            if (!useAvailableData && (hotter.Count == 0 || !chosen.Overview.Valid))
                throw Fault(DppaServiceError.UnexpectedError, "No thermal test above MinPl1 was too hot, or the MinPl1 test is not valid");

            try
            {
                using (TatLogParser parser = new TatLogParser(chosen.Log))
                {
                    double[] time = parser.GetNumeric(TatLogParserExt.HeaderTime);
                    double[] temp = parser.GetNumeric(TatLogParserExt.HeaderParticipant(participant));
                    int start = WorkloadStart(parser, chosen.Overview.Setting.IdleSecond);
                    double idleTemp = temp[start - 1];
                    double passiveTemp = temp[temp.Length - 1];
                    int settled = Array.FindIndex(temp, start, t => t - idleTemp >= 0.632 * (passiveTemp - idleTemp));
                    return new DptfSetting
                    {
                        MinPl1 = minPl1,
                        MaxPl1 = hotter.Count > 0 ? hotter.Min() : tests.Max(t => t.Overview.Setting.Pl1),
                        PsvtSettings =
                        {
                            new DptfPsvtSetting
                            {
                                Source = DptfWrapper.TCPU,
                                Destination = participant,
                                PassiveTemp = passiveTemp,
                                StepSize = stepSize,
                                SamplePeriod = Math.Max(time[1] - time[0], Math.Round((time[settled] - time[start - 1]) / 10))
                            }
                        }
                    };
                }
            }
            catch (Exception e) when (!(e is FaultException))
            {
                throw Fault(DppaServiceError.UnexpectedError, e.Message);
            }
        }
    }
}
