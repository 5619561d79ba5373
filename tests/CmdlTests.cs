/*
 * Runs cmdl against a local WebHost and a fresh temp folder, then checks the screen text and the
 * bytes on disk. xUnit builds a new instance for each test, so each test gets its own host, folder
 * and served file, and Dispose tears the host and folder down afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    // Drives the built cmdl.exe in a terminal, started as the README starts it.
    public sealed class CmdlTests : IDisposable
    {
        readonly WebHost m_host = new WebHost();
        readonly string m_folder = Directory.CreateTempSubdirectory("cmdl-").FullName;
        readonly byte[] m_served = new byte[3 * 1024 * 1024];

        public CmdlTests()
        {
            // Seed 1 makes the 3 MB body the same on every run, so any byte that goes missing or
            // changes shows up in the comparison.
            new Random(1).NextBytes(m_served);
            m_host.Files["some.file"] = m_served;
        }

        static Terminal Cmdl(string args) =>
            new Terminal("MONO_IOMAP=all mono CommandPromptDownload/bin/Debug/net48/cmdl.exe " + args);

        [Fact]
        public void DownloadsTheFileIntoTheFolder()
        {
            using var cmdl = Cmdl(m_host.Url("some.file") + " " + m_folder);
            cmdl.WaitFor("File was downloaded completely.");
            Assert.Equal(m_served, File.ReadAllBytes(Path.Combine(m_folder, "some.file")));
        }

        [Fact]
        public void AsksBeforeOverwriting()
        {
            string path = Path.Combine(m_folder, "some.file");
            File.WriteAllText(path, "mine");

            using (var no = Cmdl(m_host.Url("some.file") + " " + m_folder))
            {
                no.WaitFor("File 'some.file' already exists. Overwrite (y/n)?");
                no.SendKeys("n");
                no.WaitFor("[ended]");
            }
            Assert.Equal("mine", File.ReadAllText(path));
            // No request reached the host, so answering n stops cmdl before any download starts.
            Assert.Equal(0, m_host.Requests);

            using var yes = Cmdl(m_host.Url("some.file") + " " + m_folder);
            yes.WaitFor("Overwrite (y/n)?");
            yes.SendKeys("y");
            yes.WaitFor("File was downloaded completely.");
            Assert.Equal(m_served, File.ReadAllBytes(path));
        }

        [Fact]
        public void CancelsARunningDownloadOnC()
        {
            // The 3 MB body is 48 pieces of 64 KB with 200 ms after each, about 9.6 seconds in
            // all, which leaves time to press c mid-download.
            m_host.PauseMilliseconds = 200;
            using var cmdl = Cmdl(m_host.Url("some.file") + " " + m_folder);
            cmdl.WaitFor("Total Bytes to receive: " + m_served.Length);
            cmdl.SendKeys("c");
            // WaitFor returns the screen it matched, so the completion message is checked against
            // that same capture.
            Assert.DoesNotContain("File was downloaded completely.", cmdl.WaitFor("Download was canceled."));
        }

        [Theory]
        [InlineData("{url}/missing.file {folder}", "There was some problem")]
        [InlineData("", "Usage: cmdl.exe uri downloaddir")]
        [InlineData("not-a-uri {folder}", "Bad URI.")]
        public void ReportsFailures(string args, string message)
        {
            using var cmdl = Cmdl(args.Replace("{url}/", m_host.Url("")).Replace("{folder}", m_folder));
            cmdl.WaitFor(message);
        }

        public void Dispose()
        {
            m_host.Dispose();
            Directory.Delete(m_folder, true);
        }
    }
}
