using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Tests
{
    public sealed class AsyncPipeClientTests
    {
        // Each client closes its pipe only after it has read the echo, so the stub's 1000 reports
        // while the client still runs show that every cycle ran; then a key ends the client.
        [Fact]
        public void ThousandClientsGetTheirEchoAndAKeyEndsIt()
        {
            int echoes = 0;
            var info = new ProcessStartInfo("mono", "stubs/EchoServer/bin/Debug/net48/EchoServer.exe")
            {
                WorkingDirectory = Terminal.Root,
                RedirectStandardOutput = true,
            };
            using var server = Process.Start(info);
            server.OutputDataReceived += (sender, line) =>
            {
                if (line.Data != null && line.Data.EndsWith(" echoed 4000 bytes."))
                    Interlocked.Increment(ref echoes);
            };
            server.BeginOutputReadLine();
            try
            {
                using var client = new Terminal("mono AsyncPipeClient/bin/Debug/net48/AsyncPipeClient.exe");
                var watch = Stopwatch.StartNew();
                while (Volatile.Read(ref echoes) < 1000 && watch.Elapsed.TotalSeconds < 60)
                    Thread.Sleep(100);

                Assert.Equal(1000, echoes);
                Assert.DoesNotContain("[ended]", client.Screen);
                client.SendKeys("x");
                client.WaitFor("[ended]");
            }
            finally
            {
                server.Kill();
            }
        }
    }
}
