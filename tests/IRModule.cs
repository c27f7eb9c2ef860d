/*
 * Starts the module program on a unique path and removes it on Dispose, so each test class owns
 * its own port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Runs stubs/ir-module on a fresh path under the temp folder until disposed.
    /// </summary>
    sealed class IRModule : IDisposable
    {
        /// <summary>
        /// The random hex name keeps tests that run in parallel from sharing a port path.
        /// </summary>
        public readonly string PortName = Path.Combine(Path.GetTempPath(), "ir-module-" + Guid.NewGuid().ToString("N"));
        readonly Process process;

        public IRModule()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "ir-module")))
                dir = Directory.GetParent(dir).FullName;
            process = Process.Start(new ProcessStartInfo(Path.Combine(dir, "stubs", "ir-module"), PortName) { UseShellExecute = false });
            // Waits at most 100 × 50 ms = 5 s for the module to create the path, without failing
            // if it never appears.
            for (int i = 0; i < 100 && !File.Exists(PortName); i++)
                Thread.Sleep(50);
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            File.Delete(PortName);
        }
    }
}
