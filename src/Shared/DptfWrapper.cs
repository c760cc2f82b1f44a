using Intel.Cysafen.Dppa.Contract;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Intel.Cysafen.Dppa.Shared
{
    internal class DptfParticipant
    {
        internal string name;
    }

    /// <summary>
    /// Reaches this machine's DPTF through its command tool: "participants" lists the
    /// participants a line each, "get" prints the passive policy setting and "set" writes the
    /// setting on its input to the system. A setting is text: MinPl1=, MaxPl1= and a Psvt= line
    /// an entry (source, destination, passive temperature, step size, sample period).
    /// </summary>
    internal class DptfWrapper
    {
        internal const string IETM = "IETM";
        internal const string TCPU = "TCPU";

        internal static string ToolPath = "C:\\Program Files\\Intel\\Intel(R) Dynamic Tuning\\DptfCmd.exe";

        private DptfSetting _stagedSetting;

        internal List<DptfParticipant> Participants { get; private set; }

        internal static DptfWrapper GetSystemDptfWrapper()
        {
            return new DptfWrapper
            {
                Participants = Execute("participants", null).Select(line => new DptfParticipant { name = line }).ToList()
            };
        }

        internal DptfSetting GetSetting()
        {
            DptfSetting setting = new DptfSetting();
            foreach (string line in Execute("get", null))
            {
                string[] pair = line.Split(new[] { '=' }, 2);
                string[] values = pair[1].Split(',');
                switch (pair[0])
                {
                    case "MinPl1":
                        setting.MinPl1 = values[0] == "" ? (double?)null : Parse(values[0]);
                        break;
                    case "MaxPl1":
                        setting.MaxPl1 = values[0] == "" ? (double?)null : Parse(values[0]);
                        break;
                    case "Psvt":
                        setting.PsvtSettings.Add(new DptfPsvtSetting
                        {
                            Source = values[0],
                            Destination = values[1],
                            PassiveTemp = Parse(values[2]),
                            StepSize = Parse(values[3]),
                            SamplePeriod = Parse(values[4])
                        });
                        break;
                }
            }
            return setting;
        }

        /// <summary>
        /// Stages the setting; OverwriteSystemSetting writes it.
        /// </summary>
        internal void SetSetting(DptfSetting setting)
        {
            _stagedSetting = setting;
        }

        internal void OverwriteSystemSetting()
        {
            // "R" keeps every digit, so the setting reads back equal.
            StringBuilder text = new StringBuilder();
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "MinPl1={0:R}", _stagedSetting.MinPl1));
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "MaxPl1={0:R}", _stagedSetting.MaxPl1));
            foreach (DptfPsvtSetting psvt in _stagedSetting.PsvtSettings)
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "Psvt={0},{1},{2:R},{3:R},{4:R}",
                    psvt.Source, psvt.Destination, psvt.PassiveTemp, psvt.StepSize, psvt.SamplePeriod));
            Execute("set", text.ToString());
        }

        private static double Parse(string value)
        {
            return double.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Throws when the tool cannot be started or reports a failure.
        /// </summary>
        private static string[] Execute(string command, string input)
        {
            ProcessStartInfo info = new ProcessStartInfo(ToolPath, command)
            {
                CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true
            };
            using (Process process = Process.Start(info))
            {
                process.StandardInput.Write(input ?? "");
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(string.Format("DPTF command '{0}' failed with exit code {1}", command, process.ExitCode));
                return output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
