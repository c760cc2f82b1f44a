using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Intel.Cysafen.Dppa.Shared
{
    /// <summary>
    /// One step of a TAT run. On the command line it is the class name, followed by ':' and
    /// the value where it takes one.
    /// </summary>
    internal abstract class TatAction
    {
        private readonly object _value;

        protected TatAction(object value = null)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value == null ? GetType().Name : string.Format(CultureInfo.InvariantCulture, "{0}:{1}", GetType().Name, _value);
        }
    }

    internal class StartLog : TatAction
    {
    }

    internal class StopLog : TatAction
    {
    }

    internal class Delay : TatAction
    {
        internal Delay(int milliseconds) : base(milliseconds)
        {
        }
    }

    internal class SetMsrPl1 : TatAction
    {
        internal SetMsrPl1(double watts) : base(watts)
        {
        }
    }

    internal class SetMmioPl1 : TatAction
    {
        internal SetMmioPl1(double watts) : base(watts)
        {
        }
    }

    internal class ResetMsrPl1 : TatAction
    {
    }

    internal class ResetMmioPl1 : TatAction
    {
    }

    internal class StartTdpWorkload : TatAction
    {
        internal StartTdpWorkload(bool allCores) : base(allCores)
        {
        }
    }

    internal class StopTdpWorkload : TatAction
    {
    }

    /// <summary>
    /// Runs the Thermal Analysis Tool's command line, logging the given DPTF participants'
    /// temperatures besides its own columns.
    /// </summary>
    internal class TatWrapper
    {
        private readonly string _directory;
        private readonly string _executable;
        private readonly string[] _participants;

        internal TatWrapper(string directory, string executable, string[] participants)
        {
            _directory = directory;
            _executable = executable;
            _participants = participants;
        }

        /// <summary>
        /// Runs the actions in order and blocks until TAT exits. False when TAT reports a failure
        /// that it handled.
        /// </summary>
        internal bool Run(string logPath, params TatAction[] actions)
        {
            string arguments = string.Format("--log=\"{0}\" --participants=\"{1}\" {2}",
                logPath, string.Join(",", _participants), string.Join(" ", actions.Select(action => action.ToString())));
            using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(_directory, _executable), arguments)
            {
                WorkingDirectory = _directory, CreateNoWindow = true, UseShellExecute = false
            }))
            {
                process.WaitForExit();
                return process.ExitCode == 0;
            }
        }
    }
}
