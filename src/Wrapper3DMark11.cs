/*
 * Launches a benchmark executable as a child process. Run first writes an XML definition to a new
 * temporary path, then starts the program from its own directory with that definition, a loop
 * count and an export path, and waits until it exits. The constructor's Directory and Executable
 * are combined to locate the program.
 */
namespace Intel.Cysafen.Dppa.Client {
    using System.Diagnostics;
    using System.IO;  
    using System.Xml.Linq;
using Intel.Cysafen.Dppa.Shared;

    internal class Wrapper3DMark11 {
        private string Directory;
        private string Executable;

        // create definition file
        private void GenDefinition(string path) {
            // The definition selects the performance preset and lists six empty test elements.
            XDocument xDocument = new XDocument();
            xDocument.Add(new XElement("benchmark",
                new XElement("settings",
                    new XElement("setting",
                        new XElement("name", "preset"),
                        new XElement("value", "performance"))),
                new XElement("tests",
                    new XElement("test1"),
                    new XElement("test2"),
                    new XElement("test3"),
                    new XElement("test4"),
                    new XElement("test5"),
                    new XElement("test6"))));

            xDocument.Save(path);
        }

        // constructor
        internal Wrapper3DMark11(string directory, string executable) {
            Directory = directory;
            Executable = executable;
        }

        // run 3dmark
        internal void Run(string logPath, int loop) {
            var definitionPath = Utilities.GenTempFilePath("xml");
            GenDefinition(definitionPath);
            // With loop 3, the arguments read --definition="<temp>.xml" --loop=3
            // --export="<logPath>". The quotes keep paths with spaces intact, and UseShellExecute
            // must be false for CreateNoWindow to apply.
            var process = Process.Start(new ProcessStartInfo(System.IO.Path.Combine(Directory, Executable),
                string.Format("--definition=\"{0}\" --loop={1} --export=\"{2}\"", definitionPath, loop, logPath)) {
                        WorkingDirectory = Directory, CreateNoWindow = true, UseShellExecute = false });
            // Run blocks here, so the export at logPath is complete when Run returns.
            process.WaitForExit();
            process.Close();
        }
    }
}
