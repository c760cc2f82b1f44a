/*
 * Drives the tuning service end to end over a real local endpoint: each ServiceTests instance
 * hosts a server on the fixed port, connects a client to it, and runs the tool executables beside
 * the test assembly to make logs for upload. The main test carries one session from registration
 * through the thermal search, the DPTF calculation and a validation run to closing, so each step
 * relies on what earlier ones stored. ConnectionTests starts and stops its own server to check the
 * client against a missing and a lost endpoint.
 */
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

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own host, started in
        /// the constructor and torn down in Dispose.
        /// </summary>
        private readonly ServiceMain _server = new ServiceMain();
        private readonly ServiceClient _client;
        /// <summary>
        /// A fresh id per instance keeps this machine's session queries free of sessions from other
        /// tests.
        /// </summary>
        private readonly string _machineId = Guid.NewGuid().ToString();
        /// <summary>
        /// SEN1 is the only participant, so the logs carry one participant column, the sensor the
        /// search and the calculated table name.
        /// </summary>
        private readonly TatWrapper _tat = new TatWrapper(ToolDirectory, "TatStub.exe", new[] { "SEN1" });

        public ServiceTests()
        {
            // Fails the test at once when the port is still held, instead of letting client calls
            // fail later.
            Assert.True(_server.StartService());
            _client = new ServiceClient("localhost", ServiceMain.Port, () => { });
        }

        public void Dispose()
        {
            // Close lets the host shut down normally; Dispose then aborts whatever is left and
            // drops the reference.
            _server.StopService();
            _server.Dispose();
        }

        /// <summary>
        /// A thermal test with the actions and limits that the client runs it with, its log
        /// uploaded with the skin on channel 1 and the air on channel 2.
        /// </summary>
        private ThermalTest RunThermalTest(int sessionId, ThermalTestSetting test, DptfSetting dptfSetting)
        {
            string path = Utilities.GenTatFilePath("csv", "log");
            // MSR PL1 is rounded up past the requested limit to a 0.5 step and MMIO PL1 down to a
            // 0.25 step, so the lower one, which the tool draws under load, is the MMIO value: for
            // 8.25, MSR gets (16 + 1) × 0.5 = 8.5 and MMIO 33 × 0.25 = 8.25. The limits are reset
            // only after StopLog, so every logged row carries the test's limits.
            Assert.True(_tat.Run(path, new SetMsrPl1((((int)(test.Pl1 / 0.5)) + 1) * 0.5), new SetMmioPl1(((int)(test.Pl1 / 0.25)) * 0.25),
                new StartLog(), new Delay(test.IdleSecond * 1000), new StartTdpWorkload(true), new Delay(test.WorkloadSecond * 1000),
                new StopTdpWorkload(), new StopLog(), new ResetMmioPl1(), new ResetMsrPl1()));
            SystemSetting setting = new SystemSetting { DptfSetting = dptfSetting };
            // Channels 1 and 2 name the Phidget columns holding the skin and the air; only the
            // DPTF part of the setting is sent.
            return _client.UploadThermalTest(Utilities.Compress(File.ReadAllBytes(path)), sessionId, _machineId, setting, 1, 2, test.TestTemperature, test.IdleSecond, test.WorkloadSecond);
        }

        [Fact]
        public void TuningSessionRunsFromRegistrationToCalculatedSetting()
        {
            Assert.True(Utilities.IsSupportedPlatform("BFEBFBFF000806EC", _client.QueryServiceStatus().SupportedPlatform));
            SystemSetting before = new SystemSetting { DptfSetting = new DptfSetting() };
            int sessionId = _client.RegisterMachine(new SystemData(), "BFEBFBFF000806EC", _machineId, "Customer", "Project", "Tablet", "A0", before, 10).SessionId;
            Assert.Equal(sessionId, _client.QuerySessions(_machineId, true)[0].SessionId);
            Assert.Equal("Tablet", _client.QuerySystemInformation(sessionId, _machineId).FormFactor);

            // The benchmarks before tuning, run by the wrappers and read back by the server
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

            // A log in the wrong format comes back as a fault the client tells apart
            FaultException<DppaServiceError> fault = Assert.Throws<FaultException<DppaServiceError>>(() => _client.UploadThermalTest(
                Utilities.Compress(Encoding.UTF8.GetBytes("Date;Power\n1;2\n")), sessionId, _machineId, before, 1, 2, 40, 600, 3600));
            Assert.Equal(DppaServiceError.StringBegin, fault.Detail);

            // The search, from the cooling capability of 10 W but not above 9 W, for the skin to stay at 40 C
            ThermalTestSetting next;
            List<double> tested = new List<double>();
            // Each suggestion is run and uploaded before the next is asked for; null ends the
            // search.
            while ((next = _client.GetThermalTestSuggestion(sessionId, _machineId, "SEN1", 40, 1, 9, true)) != null)
            {
                Assert.InRange(_client.GetTotalThermalTestProgress(sessionId, _machineId, 40, 1, 9), 0, 99.9);
                // Minimum and maximum PL1 both set to the suggestion pin DPTF to it for the run.
                ThermalTest test = RunThermalTest(sessionId, next, new DptfSetting { MinPl1 = next.Pl1, MaxPl1 = next.Pl1 });
                // The tool's processor settles at 25 + 4 × 9 = 61 C even at the 9 W maximum, far
                // below the 100 C where it marks throttling.
                Assert.True(test.WorkloadStartIndex > 0 && test.AmbientIsStable && !test.HitTcc);
                // The tool draws the lower of the two limits every workload second, so the average
                // matches it to three decimals.
                Assert.Equal(Math.Min(test.SystemSetting.PowerSetting.MsrPl1.Value, test.SystemSetting.PowerSetting.MmioPl1.Value), test.WorkloadAveragePower, 3);
                tested.Add(next.Pl1);
            }
            // The tool's skin settles at 25 + 2 × PL1, so 40 C is reached at exactly 7.5 W; 7.5
            // and 8.25 each lie halfway between 9 and the value tested before them.
            Assert.Equal(new[] { 9, 6, 7.5, 8.25 }, tested);
            Assert.Equal(100, _client.GetTotalThermalTestProgress(sessionId, _machineId, 40, 1, 9));

            DptfSetting tuned = _client.CalculateDptfParameters(sessionId, _machineId, "SEN1", 40, 0.25, false);
            Assert.Equal(7.5, tuned.MinPl1);
            Assert.Equal(8.25, tuned.MaxPl1);
            DptfPsvtSetting psvt = Assert.Single(tuned.PsvtSettings);
            Assert.Equal(new object[] { DptfWrapper.TCPU, "SEN1", 0.25 }, new object[] { psvt.Source, psvt.Destination, psvt.StepSize });
            Assert.InRange(psvt.PassiveTemp, 40, 50);
            Assert.InRange(psvt.SamplePeriod, 10, 60);
            // == compares by value, so a second calculation over the same tests gives the same
            // table.
            Assert.True(tuned == _client.CalculateDptfParameters(sessionId, _machineId, "SEN1", 40, 0.25, false));

            // The validation's suggestion, asked for at 100 C, counts none of the search's tests;
            // its test runs with the tuned table and leaves the search where it was
            ThermalTestSetting validation = _client.GetThermalTestSuggestion(sessionId, _machineId, "SEN1", 100, 1, 9, true);
            Assert.NotNull(validation);
            // The suggestion is reshaped to target 40 C at the tuned maximum, and runs with the
            // tuned table instead of a pinned one.
            validation.TestTemperature = 40;
            validation.Pl1 = tuned.MaxPl1.Value;
            RunThermalTest(sessionId, validation, tuned);
            Assert.Null(_client.GetThermalTestSuggestion(sessionId, _machineId, "SEN1", 40, 1, 9, true));
            ThermalTestOverview[] overviews = _client.QueryThermalTestOverview(sessionId, _machineId);
            // Overviews come in upload order: the four pinned search tests are false and the
            // validation, run with the tuned table, is true.
            Assert.Equal(new[] { false, false, false, false, true }, Array.ConvertAll(overviews, o => o.Setting.DptfIsEffective));
            Assert.All(overviews, o => Assert.True(o.Valid));
            Assert.Equal(8.25, _client.QueryThermalTest(overviews[3].Id, _machineId).SystemSetting.DptfSetting.MaxPl1);

            _client.CloseSession(sessionId, _machineId);
            Assert.Empty(_client.QuerySessions(_machineId, true));
        }
    }

    public class ConnectionTests
    {
        [Fact]
        public void UnreachableServerThrowsAndALostOneCallsTheDisconnectHandler()
        {
            int disconnects = 0;
            ServiceClient client = new ServiceClient("localhost", ServiceMain.Port, () => disconnects++);
            // With nothing listening the call throws and the handler stays at zero, so failing to
            // connect does not count as a disconnect.
            Assert.Throws<EndpointNotFoundException>(() => client.QueryServiceStatus());
            Assert.Equal(0, disconnects);

            using (ServiceMain server = new ServiceMain())
            {
                Assert.True(server.StartService());
                client.QueryServiceStatus();
                server.StopService();
            }
            // Any CommunicationException subclass is accepted; losing the server runs the handler
            // exactly once.
            Assert.ThrowsAny<CommunicationException>(() => client.QueryServiceStatus());
            Assert.Equal(1, disconnects);
        }
    }
}
