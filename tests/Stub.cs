/*
 * Runs one python3 script from the test output folder and queues each line it prints, so tests can
 * read them one at a time. The first line, the address, is taken in the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DALVOLIO.Tests
{
    /// <summary>
    /// Runs one of the python3 stand-ins in stubs/ and hands out the lines that it prints; the
    /// first, its address, is kept apart.
    /// </summary>
    sealed class Stub : IDisposable
    {
        readonly Process process;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public readonly string Address;

        public Stub(string script, string argument)
        {
            var start = new ProcessStartInfo("python3") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, script));
            start.ArgumentList.Add(argument);
            process = Process.Start(start);
            // Lines are queued on the output thread, and null data, which marks end of output, is
            // skipped.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            Address = NextLine();
        }

        public string NextLine()
        {
            // Fails after 10 seconds without a line rather than blocking forever.
            Assert.True(lines.TryTake(out string line, 10000), "the stand-in printed nothing");
            return line;
        }

        /// <summary>
        /// Sends a line to the script's standard input.
        /// </summary>
        public void WriteLine(string line) => process.StandardInput.WriteLine(line);

        public void Dispose()
        {
            // The script is killed outright, since it does not stop on its own.
            process.Kill();
            process.Dispose();
        }
    }
}
