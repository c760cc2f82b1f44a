/*
 * Runs the wrappers against the tool executables beside the test assembly: TatWrapper writes a log
 * that TatLogParser reads back, and DptfWrapper writes a setting that a fresh wrapper reads back.
 */
using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Shared;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xunit;

namespace Intel.Cysafen.Dppa.Tests
{
    public class WrapperTests
    {
        private class Unknown : TatAction
        {
        }

        [Fact]
        public void TatWrapperLogsWhatTheSettingAndRequirementChecksRead()
        {
            TatWrapper tat = new TatWrapper(ServiceTests.ToolDirectory, "TatStub.exe", new[] { "SEN1", "SEN2" });
            string path = Utilities.GenTatFilePath("csv", "log");
            // StartLog writes a row at second 0 and the 10000 ms delay one per simulated second,
            // giving 11 rows.
            Assert.True(tat.Run(path, new SetMmioPl1(9), new StartLog(), new Delay(10000), new StopLog(), new ResetMmioPl1()));
            using (TatLogParser parser = new TatLogParser(File.ReadAllBytes(path)))
            {
                Assert.Equal(11, parser.GetNumeric(TatLogParserExt.HeaderTime).Length);
                // Throws if the ambient column is missing, so the call alone checks that it is
                // logged.
                parser.GetOneNumeric(TatLogParserExt.HeaderPhidgetAmbient);
                // SEN2, the second participant, idles at 25 + 3 × 1 = 28 C, while channel 2 logs
                // the 25 C air.
                Assert.True(parser.GetOneNumeric(TatLogParserExt.HeaderParticipant("SEN2")) > parser.GetOneNumeric(TatLogParserExt.HeaderPhidgetChannel(2)));
                PowerSetting setting = new PowerSetting();
                parser.OverridePowerSetting(setting);
                // MSR PL1 keeps the tool's default of 15 W.
                Assert.Equal(new double?[] { 15, 9 }, new[] { setting.MsrPl1, setting.MmioPl1 });
            }
            // TAT reports an action it does not know as a failure
            Assert.False(tat.Run(Utilities.GenTatFilePath("csv", "log"), new StartLog(), new Unknown(), new StopLog()));
        }

        [Fact]
        public void DptfSettingWrittenThroughTheWrapperReadsBackEqual()
        {
            // ToolPath is static, so the missing path set below stays in force for later calls in
            // the process.
            DptfWrapper.ToolPath = Path.Combine(ServiceTests.ToolDirectory, "DptfStub.exe");
            DptfWrapper wrapper = DptfWrapper.GetSystemDptfWrapper();
            Assert.Equal(new[] { DptfWrapper.IETM, DptfWrapper.TCPU }, wrapper.Participants.Take(2).Select(p => p.name));

            DptfSetting setting = new DptfSetting { MinPl1 = 7.5, MaxPl1 = 8.5 };
            setting.PsvtSettings.Add(new DptfPsvtSetting { Source = DptfWrapper.TCPU, Destination = "SEN1", PassiveTemp = 43.7498, StepSize = 0.25, SamplePeriod = 30 });
            wrapper.SetSetting(setting);
            wrapper.OverwriteSystemSetting();
            // A new wrapper reads the stored setting, so equality shows the write went through
            // OverwriteSystemSetting rather than staying in the first wrapper.
            Assert.True(setting == DptfWrapper.GetSystemDptfWrapper().GetSetting());

            // DPTF that cannot be reached throws
            DptfWrapper.ToolPath = Path.Combine(ServiceTests.ToolDirectory, "Missing.exe");
            Assert.Throws<Win32Exception>(() => DptfWrapper.GetSystemDptfWrapper());
        }
    }
}
