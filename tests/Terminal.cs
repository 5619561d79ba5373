/*
 * Starts a command in its own tmux server and lets tests read its screen and type into it until
 * Dispose kills that server. WaitFor polls: it captures the pane every 100 ms until the text
 * appears or the time runs out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
    // Runs one command from the project's root in a detached tmux session of its own, as a user
    // runs it in a terminal. "[ended]" is printed when the command ends.
    sealed class Terminal : IDisposable
    {
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        /// <summary>
        /// A unique socket name gives each Terminal its own tmux server, so kill-server ends only
        /// this one.
        /// </summary>
        readonly string m_server = "tests-" + Guid.NewGuid().ToString("N");

        public Terminal(string command)
        {
            // The trailing sleep keeps the pane open after the command ends, so its last output
            // can still be captured.
            Tmux("new-session", "-d", "-x", "100", "-y", "30", "-c", Root, command + "; echo '[ended]'; sleep 600");
        }

        /// <summary>
        /// -J joins lines wrapped at the 100 columns and -S - starts from the first history line,
        /// so text that wrapped or scrolled away is still found.
        /// </summary>
        public string Screen => Tmux("capture-pane", "-p", "-J", "-S", "-");

        public void SendKeys(string keys) => Tmux("send-keys", keys);

        public string WaitFor(string text, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            string screen;
            while (!(screen = Screen).Contains(text))
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("'" + text + "' is not on the screen:\n" + screen);
                Thread.Sleep(100);
            }
            return screen;
        }

        string Tmux(params string[] args)
        {
            var info = new ProcessStartInfo("tmux") { RedirectStandardOutput = true };
            info.ArgumentList.Add("-L");
            info.ArgumentList.Add(m_server);
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            using var tmux = Process.Start(info);
            // Output is read to the end before waiting for exit, so tmux never blocks on a full
            // pipe.
            string output = tmux.StandardOutput.ReadToEnd();
            tmux.WaitForExit();
            return output;
        }

        public void Dispose() => Tmux("kill-server");

        /// <summary>
        /// BaseDirectory ends in a slash, and the trim makes GetDirectoryName return the parent
        /// instead of the same directory; the search climbs until the solution file is there.
        /// </summary>
        static string FindRoot(string dir) =>
            File.Exists(Path.Combine(dir, "ConsolePrograms.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
    }
}
