/*
 * Entry point that parses the startup switches and, if asked, prints the assembly version and
 * exits. Otherwise it copies all console output and errors into a new log file under the temp
 * folder. It then stores the parsed port, factory flag and raw arguments in static App fields and
 * runs the application.
 */
using System;
using System.IO;
using System.Reflection;

namespace BTFlasher
{
    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            args = args ?? new string[0];
            // Parsing happens before any log file exists, so a bad switch only reaches the console
            // and the process exits with code 1.
            if (!StartupCommandLine.TryParse(args, out string optionalPort, out bool allMode, out bool wantsVersion, out string unrecognizedArg))
            {
                Console.WriteLine("ERR: Unrecognized argument: " + unrecognizedArg);
                Environment.Exit(1);
                return;
            }

            string logPath;
            StreamWriter logWriter;
            // The version check comes before log setup, so /version creates no log file; a null
            // version prints an empty line.
            if (wantsVersion)
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                Console.WriteLine(v != null ? v.ToString() : string.Empty);
                return;
            }

            // Pipe Console output to a log file in %TEMP%\BTFlasher
            string logDir = Path.Combine(Path.GetTempPath(), "BTFlasher");
            Directory.CreateDirectory(logDir);
            // Names have one-second resolution, and the writer opens in append mode, so two runs
            // started in the same second share one file.
            logPath = Path.Combine(logDir, string.Format("BTFlasher_{0:yyyyMMdd_HHmmss}.log", DateTime.Now));
            logWriter = new StreamWriter(logPath, true) { AutoFlush = true };
            Console.SetOut(new TeeTextWriter(Console.Out, logWriter));
            Console.SetError(new TeeTextWriter(Console.Error, logWriter));

            if (allMode)
                Console.WriteLine("Log file: " + logPath);

            // These are set before App is constructed so the values are already in place when the
            // instance is created.
            App.StartupArgs = args;
            App.StartupOptionalPort = optionalPort;
            App.StartupAllMode = allMode;

            var application = new App();
            application.Run();
        }
    }
}
