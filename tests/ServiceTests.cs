using Intel.Cysafen.Dppa.Client;
using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Service;
using Intel.Cysafen.Dppa.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Text;
using Xunit;

// Every server test uses the local server's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Intel.Cysafen.Dppa.Tests
{
    public class ServiceTests : IDisposable
    {
        internal static readonly string ToolDirectory = AppDomain.CurrentDomain.BaseDirectory;

        private readonly ServiceMain _server = new ServiceMain();
        private readonly ServiceClient _client;
        private readonly string _machineId = Guid.NewGuid().ToString();
        private readonly TatWrapper _tat = new TatWrapper(ToolDirectory, "TatStub.exe", new[] { "SEN1" });

        public ServiceTests()
        {
            Assert.True(_server.StartService());
            _client = new ServiceClient("localhost", ServiceMain.Port, () => { });
        }

        public void Dispose()
        {
            _server.StopService();
            _server.Dispose();
        }

        private int Register()
        {
            SystemSetting setting = new SystemSetting { DptfSetting = new DptfSetting() };
            return _client.RegisterMachine(new SystemData(), "BFEBFBFF000806EC", _machineId, "Customer", "Project", "Tablet", "A0", setting, 10).SessionId;
        }

        /// <summary>
        /// Runs the TAT stand-in with the actions and uploads its log with the skin on channel 1
        /// and the air on channel 2.
        /// </summary>
        private ThermalTest Upload(int sessionId, ThermalTestSetting test, DptfSetting dptfSetting, params TatAction[] actions)
        {
            string path = Utilities.GenTatFilePath("csv", "log");
            Assert.True(_tat.Run(path, actions));
            SystemSetting setting = new SystemSetting { DptfSetting = dptfSetting };
            return _client.UploadThermalTest(Utilities.Compress(File.ReadAllBytes(path)), sessionId, _machineId, setting, 1, 2, test.TestTemperature, test.IdleSecond, test.WorkloadSecond);
        }

        /// <summary>
        /// A thermal test with the actions and limits that the client runs it with.
        /// </summary>
        private ThermalTest RunThermalTest(int sessionId, ThermalTestSetting test, DptfSetting dptfSetting)
        {
            return Upload(sessionId, test, dptfSetting, new SetMsrPl1((((int)(test.Pl1 / 0.5)) + 1) * 0.5), new SetMmioPl1(((int)(test.Pl1 / 0.25)) * 0.25),
                new StartLog(), new Delay(test.IdleSecond * 1000), new StartTdpWorkload(true), new Delay(test.WorkloadSecond * 1000),
                new StopTdpWorkload(), new StopLog(), new ResetMmioPl1(), new ResetMsrPl1());
        }

        private static ThermalTestSetting Test(double pl1)
        {
            return new ThermalTestSetting { Pl1 = pl1, IdleSecond = 600, WorkloadSecond = 3600, TestTemperature = 40 };
        }

        [Fact]
        public void TuningSessionRunsFromRegistrationToCalculatedSetting()
        {
            Assert.True(Utilities.IsSupportedPlatform("BFEBFBFF000806EC", _client.QueryServiceStatus().SupportedPlatform));
            int sessionId = Register();
            Assert.Equal(sessionId, _client.QuerySessions(_machineId, true)[0].SessionId);
            Assert.Equal("Tablet", _client.QuerySystemInformation(sessionId, _machineId).FormFactor);

            // The benchmarks before tuning, run by the wrappers and read back by the server
            SystemSetting before = new SystemSetting { DptfSetting = new DptfSetting() };
            string cinebenchPath = Utilities.GenTempFilePath("txt");
            new CinebenchWrapper(ToolDirectory, "CinebenchStub.exe").Run(cinebenchPath, 2);
            _client.UploadCinebenchResult(Utilities.Compress(File.ReadAllBytes(cinebenchPath)), sessionId, _machineId, before);
            string path3DMark11 = Utilities.GenTempFilePath("xml");
            new Wrapper3DMark11(ToolDirectory, "3DMark11Stub.exe").Run(path3DMark11, 2);
            _client.Upload3DMark11Result(Utilities.Compress(File.ReadAllBytes(path3DMark11)), sessionId, _machineId, before);
            CinebenchResult cinebench = _client.QueryCinebenchResult(_client.QueryCinebenchOverview(sessionId, _machineId)[0].Id, _machineId);
            Assert.Equal(2, cinebench.Scores.Count);
            Assert.All(cinebench.Scores, score => Assert.True(score.Value > 0));
            Result3DMark11 result3DMark11 = _client.Query3DMark11Result(_client.QueryOverview3DMark11(sessionId, _machineId)[0].Id, _machineId);
            Assert.Equal(2, result3DMark11.Scores.Count);
            Assert.All(result3DMark11.Scores, score => Assert.True(score.TotalScore > 0));

            // The search, from the cooling capability of 10 W, for the skin to stay at 40 C
            ThermalTestSetting next;
            List<double> tested = new List<double>();
            while ((next = _client.GetThermalTestSuggestion(sessionId, _machineId, "SEN1", 40, 1, 0, true)) != null)
            {
                Assert.InRange(_client.GetTotalThermalTestProgress(sessionId, _machineId, 40, 1, 0), 0, 99.9);
                ThermalTest test = RunThermalTest(sessionId, next, new DptfSetting { MinPl1 = next.Pl1, MaxPl1 = next.Pl1 });
                Assert.True(test.WorkloadStartIndex > 0 && test.AmbientIsStable && !test.HitTcc);
                Assert.Equal(Math.Min(test.SystemSetting.PowerSetting.MsrPl1.Value, test.SystemSetting.PowerSetting.MmioPl1.Value), test.WorkloadAveragePower, 3);
                tested.Add(next.Pl1);
            }
            Assert.Equal(new[] { 10, 6.75, 8.5, 7.5 }, tested);
            Assert.Equal(100, _client.GetTotalThermalTestProgress(sessionId, _machineId, 40, 1, 0));

            DptfSetting tuned = _client.CalculateDptfParameters(sessionId, _machineId, "SEN1", 40, 0.25, false);
            Assert.Equal(7.5, tuned.MinPl1);
            Assert.Equal(8.5, tuned.MaxPl1);
            DptfPsvtSetting psvt = Assert.Single(tuned.PsvtSettings);
            Assert.Equal(new object[] { DptfWrapper.TCPU, "SEN1", 0.25 }, new object[] { psvt.Source, psvt.Destination, psvt.StepSize });
            Assert.InRange(psvt.PassiveTemp, 40, 50);
            Assert.InRange(psvt.SamplePeriod, 10, 60);
            Assert.True(tuned == _client.CalculateDptfParameters(sessionId, _machineId, "SEN1", 40, 0.25, false));

            // The validation test runs with the tuned table and leaves the search where it was
            ThermalTestSetting validation = _client.GetThermalTestSuggestion(sessionId, _machineId, "SEN1", 100, 1, 0, true);
            Assert.NotNull(validation);
            validation.Pl1 = tuned.MaxPl1.Value;
            RunThermalTest(sessionId, validation, tuned);
            Assert.Null(_client.GetThermalTestSuggestion(sessionId, _machineId, "SEN1", 40, 1, 0, true));
            ThermalTestOverview[] overviews = _client.QueryThermalTestOverview(sessionId, _machineId);
            Assert.Equal(new[] { false, false, false, false, true }, Array.ConvertAll(overviews, o => o.Setting.DptfIsEffective));
            Assert.All(overviews, o => Assert.True(o.Valid));
            Assert.Equal(7.5, _client.QueryThermalTest(overviews[3].Id, _machineId).SystemSetting.DptfSetting.MaxPl1);

            _client.CloseSession(sessionId, _machineId);
            Assert.Empty(_client.QuerySessions(_machineId, true));
        }

        [Fact]
        public void ServerRejectsBadLogsFullTablesAndUntrustedData()
        {
            int sessionId = Register();
            // The search starts from the cooling capability of 10 W, but not above the range
            ThermalTestSetting first = _client.GetThermalTestSuggestion(sessionId, _machineId, "SEN1", 40, 1, 6.1, false);
            Assert.Equal(new double[] { 6, 5400, 10800 }, new[] { first.Pl1, first.IdleSecond, first.WorkloadSecond });

            FaultException<DppaServiceError> fault = Assert.Throws<FaultException<DppaServiceError>>(() => _client.UploadThermalTest(
                Utilities.Compress(Encoding.UTF8.GetBytes("Date;Power\n1;2\n")), sessionId, _machineId, new SystemSetting { DptfSetting = new DptfSetting() }, 1, 2, 40, 600, 3600));
            Assert.Equal(DppaServiceError.StringBegin, fault.Detail);

            // Only a test that stayed cool: no bound above it, so the data is used only when asked to
            RunThermalTest(sessionId, Test(5), new DptfSetting { MinPl1 = 5, MaxPl1 = 5 });
            fault = Assert.Throws<FaultException<DppaServiceError>>(() => _client.CalculateDptfParameters(sessionId, _machineId, "SEN1", 40, 0.25, false));
            Assert.Equal(DppaServiceError.UnexpectedError, fault.Detail);
            DptfSetting setting = _client.CalculateDptfParameters(sessionId, _machineId, "SEN1", 40, 0.25, true);
            Assert.Equal(new double?[] { 5, 5 }, new[] { setting.MinPl1, setting.MaxPl1 });
            fault = Assert.Throws<FaultException<DppaServiceError>>(() => _client.CalculateDptfParameters(sessionId, _machineId, "SEN1", 30, 0.25, true));
            Assert.Equal(DppaServiceError.UnexpectedError, fault.Detail);

            // A test that hit TCC is too hot at any temperature, though its power stays below PL1
            Assert.True(RunThermalTest(sessionId, Test(25), new DptfSetting { MinPl1 = 25, MaxPl1 = 25 }).HitTcc);
            setting = _client.CalculateDptfParameters(sessionId, _machineId, "SEN1", 100, 0.25, false);
            Assert.Equal(new double?[] { 5, 25 }, new[] { setting.MinPl1, setting.MaxPl1 });

            // A workload already running in the idle part: not valid, so not trusted as MinPl1
            ThermalTest busy = Upload(sessionId, Test(15), new DptfSetting { MinPl1 = 15, MaxPl1 = 15 },
                new StartLog(), new StartTdpWorkload(true), new Delay(4200000), new StopTdpWorkload(), new StopLog());
            Assert.Equal(-1, busy.WorkloadStartIndex);
            Assert.Equal(new[] { true, true, false }, Array.ConvertAll(_client.QueryThermalTestOverview(sessionId, _machineId), o => o.Valid));
            fault = Assert.Throws<FaultException<DppaServiceError>>(() => _client.CalculateDptfParameters(sessionId, _machineId, "SEN1", 100, 0.25, false));
            Assert.Equal(DppaServiceError.UnexpectedError, fault.Detail);

            for (int i = 1; i < DppaService.MaxOpenSessions; i++)
                Register();
            fault = Assert.Throws<FaultException<DppaServiceError>>(() => Register());
            Assert.Equal(DppaServiceError.NotAllowed, fault.Detail);
        }

        [Fact]
        public void SecondServerOnThePortDoesNotStart()
        {
            using (ServiceMain second = new ServiceMain())
                Assert.False(second.StartService());
        }
    }

    public class ConnectionTests
    {
        [Fact]
        public void UnreachableServerThrowsAndALostOneCallsTheDisconnectHandler()
        {
            int disconnects = 0;
            ServiceClient client = new ServiceClient("localhost", ServiceMain.Port, () => disconnects++);
            Assert.Throws<EndpointNotFoundException>(() => client.QueryServiceStatus());
            Assert.Equal(0, disconnects);

            using (ServiceMain server = new ServiceMain())
            {
                Assert.True(server.StartService());
                client.QueryServiceStatus();
                server.StopService();
            }
            Assert.ThrowsAny<CommunicationException>(() => client.QueryServiceStatus());
            Assert.Equal(1, disconnects);
        }
    }
}
