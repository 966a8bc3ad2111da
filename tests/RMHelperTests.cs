/*
 * Tests RMHelper's listing, fetching, uploading and error mail against real servers run by the
 * Servers fixture, which xUnit creates once for the class and disposes after its last test.
 * Dispose kills both server processes and deletes the fixture's temp folders. The listing test
 * writes the same files to a local folder and to the FTP root, so both kinds of source are checked
 * against one expectation. The mail test reads what the SMTP server stored as files under the
 * maildir.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace TORLATIX.ValvaRia.RM.Tests
{
    /// <summary>
    /// An FTP server on a free loopback port and an SMTP server on 127.0.0.1:25, from Debian's
    /// python3-pyftpdlib and python3-aiosmtpd.
    /// </summary>
    public sealed class Servers : IDisposable
    {
        /// <summary>
        /// The maildir lies inside Root, so deleting Root in Dispose also removes the stored mails.
        /// </summary>
        public readonly string Root = Temp();
        public readonly string FtpRoot = Temp();
        public readonly string Maildir;
        public readonly string Ftp;
        private readonly Process[] m_processes;

        public static string Temp()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        public Servers()
        {
            // Binding port 0 lets the system pick a free port; the listener is stopped again so
            // the FTP server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Ftp = "ftp://127.0.0.1:" + port + "/";
            Maildir = Path.Combine(Root, "maildir");
            m_processes = new[]
            {
                Start("-m pyftpdlib -i 127.0.0.1 -p " + port + " -d " + FtpRoot + " -w", port),
                Start("-m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox " + Maildir, 25)
            };
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms, about ten seconds, until the port accepts a connection,
        /// then returns the process.
        /// </summary>
        private static Process Start(string arguments, int port)
        {
            var process = Process.Start(new ProcessStartInfo("/usr/bin/python3", arguments) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // A successful connection means the server is listening; the client is closed
                    // at once.
                    using (new TcpClient("127.0.0.1", port)) return process;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("no server on port " + port + ": " + arguments);
        }

        public void Dispose()
        {
            foreach (Process process in m_processes)
            {
                // Waiting for the exit after Kill makes sure the process is gone before its
                // folders are deleted.
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(Root, true);
            Directory.Delete(FtpRoot, true);
        }
    }

    public class RMHelperTests : IClassFixture<Servers>
    {
        private readonly Servers m_servers;

        public RMHelperTests(Servers servers)
        {
            m_servers = servers;
        }

        /// <summary>
        /// GetSourceFile returns the path of a local copy, which is deleted after reading; the
        /// upload test later reuses the original source, which shows the copy is a separate file.
        /// </summary>
        private string Fetched(string server)
        {
            string path = RMHelper.GetSourceFile(server, "anonymous", "x");
            string text = File.ReadAllText(path);
            File.Delete(path);
            return text;
        }

        [Fact]
        public void GetFileListFiltersLocalAndFtpFolders()
        {
            string folder = Path.Combine(m_servers.Root, "list");
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Path.Combine(m_servers.FtpRoot, "sub"));
            foreach (string name in new[] { "a.xml", "b.csv", "c.txt", "my file.xml", "noext" })
            {
                File.WriteAllText(Path.Combine(folder, name), name);
                File.WriteAllText(Path.Combine(m_servers.FtpRoot, name), name);
            }

            var expected = new[] { Path.Combine(folder, "a.xml"), Path.Combine(folder, "b.csv"), Path.Combine(folder, "my file.xml") };
            // Extensions are separated by ";": "c.txt" and the file without an extension are left
            // out, a name with a space is kept, and sorting makes the comparison independent of
            // listing order.
            Assert.Equal(expected, RMHelper.GetFileList(folder, null, null, ".xml;.csv").OrderBy(f => f));
            // Passing a user and password gives the same list.
            Assert.Equal(expected, RMHelper.GetFileList(folder, "user", "pw", ".xml;.csv").OrderBy(f => f));
            // A missing folder gives null, not an empty list.
            Assert.Null(RMHelper.GetFileList(Path.Combine(folder, "missing"), null, null, ".xml"));
            // FTP entries come back as the server URL plus the file name, and the "sub" folder is
            // not listed.
            Assert.Equal(new[] { m_servers.Ftp + "a.xml", m_servers.Ftp + "b.csv", m_servers.Ftp + "my file.xml" },
                RMHelper.GetFileList(m_servers.Ftp, "anonymous", "x", ".xml;.csv").OrderBy(f => f));
        }

        [Fact]
        public void GetSourceFileAndPutFileMoveTheContent()
        {
            string source = Path.Combine(m_servers.Root, "source.txt");
            File.WriteAllText(source, "content");
            Assert.Equal("content", Fetched(source));
            // A missing source file gives null.
            Assert.Null(RMHelper.GetSourceFile(Path.Combine(m_servers.Root, "missing.txt"), null, null));

            // An empty string means success; the file lands in the FTP root under the given name.
            Assert.Equal("", RMHelper.PutFile(m_servers.Ftp, "up.txt", source, "anonymous", "x"));
            Assert.Equal("content", File.ReadAllText(Path.Combine(m_servers.FtpRoot, "up.txt")));
            Assert.Equal("content", Fetched(m_servers.Ftp + "up.txt"));

            string target = Path.Combine(m_servers.Root, "new", "folder");
            // A local target with no file name creates the missing folders and keeps the source's
            // file name.
            Assert.Equal("", RMHelper.PutFile(target, null, source, null, null));
            Assert.Equal("content", File.ReadAllText(Path.Combine(target, "source.txt")));
        }

        [Fact]
        public void SendErrorEmailMailsEachRecipientOnceWithTheInnerException()
        {
            var error = new Exception("outer", new Exception("inner cause"));
            RMHelper.SendErrorEmail("Step failed", "Error", error, "a@x.org,b@x.org,a@x.org", "127.0.0.1:25", "", "", "rm@x.org", null);

            string[] mails = Directory.GetFiles(Path.Combine(m_servers.Maildir, "new")).Select(File.ReadAllText).ToArray();
            // Two files for three addresses: the repeated recipient is mailed only once.
            Assert.Equal(2, mails.Length);
            // Each mail contains the inner exception's message, not only the outer one.
            Assert.All(mails, mail => Assert.Contains("inner cause", mail));
        }
    }
}
