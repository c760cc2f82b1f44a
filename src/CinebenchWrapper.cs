using System.Diagnostics;
using System.IO;

namespace Intel.Cysafen.Dppa.Client
{
    internal class CinebenchWrapper
    {
        private readonly string _directory;
        private readonly string _executable;

        internal CinebenchWrapper(string directory, string executable)
        {
            _directory = directory;
            _executable = executable;
        }

        /// <summary>
        /// Runs the multi-core CPU test loop times, one process each, and saves what the runs
        /// print, in order, to outputPath. Blocks until the last run exits.
        /// </summary>
        internal void Run(string outputPath, int loop)
        {
            using (StreamWriter output = new StreamWriter(outputPath))
            {
                for (int i = 0; i < loop; i++)
                {
                    using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(_directory, _executable), "-cb_cpux")
                    {
                        WorkingDirectory = _directory, CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true
                    }))
                    {
                        output.Write(process.StandardOutput.ReadToEnd());
                        process.WaitForExit();
                    }
                }
            }
        }
    }
}
