/*
 * Integration tests that run the Loader in-process and as a mono child process against
 * UpdateServer on a loopback port. The constructor picks a free port and copies the served data
 * and update.xml into a fresh temp tree, rewriting the address and %HOME% in XML files. It then
 * starts the server and makes the work folder current, where the Loader looks for update.xml, as
 * the last test's message shows. Dispose closes the server and deletes the tree. Tests check
 * status, LastMessage, installed files and launched.txt, which records the arguments of a launch.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TIR_Loader;
using Xunit;

namespace TIR.Tests
{
    /// <summary>
    /// Runs the loader against the stand-in server on a free loopback port, serving a copy of its
    /// data whose addresses and folders point at this port and a temp folder.
    /// </summary>
    public class LoaderTests : IDisposable
    {
        private readonly String _root = Path.Combine(Path.GetTempPath(), "tir-loader-" + Guid.NewGuid().ToString("N"));
        private readonly String _served;
        private readonly String _work;
        private readonly String _install;
        private readonly String _user;
        private readonly HttpListener _server;

        public LoaderTests()
        {
            // Binding port 0 lets the system choose a free port; the probe is stopped so the
            // server can bind the same number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Int32 port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            String home = Path.Combine(_root, "home");
            _install = Path.Combine(home, "TuneIntoReading", "install");
            _user = Path.Combine(home, "TuneIntoReading", "user");
            _served = Path.Combine(_root, "served");
            _work = Path.Combine(_root, "work");
            String bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach(String file in Directory.GetFiles(Path.Combine(bin, "data"), "*", SearchOption.AllDirectories))
                Copy(file, Path.Combine(_served, file.Substring(Path.Combine(bin, "data").Length + 1)), port, home);
            Copy(Path.Combine(bin, "update.xml"), Path.Combine(_work, "update.xml"), port, home);
            _server = UpdateServer.Program.Start(port, _served);
            Environment.CurrentDirectory = _work;
        }

        private static void Copy(String source, String target, Int32 port, String home)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Only .xml files are rewritten, so their server address and home folder match this
            // run; other files, such as zips, are copied byte for byte.
            if(source.EndsWith(".xml"))
                File.WriteAllText(target, File.ReadAllText(source).Replace("localhost:8080", "localhost:" + port).Replace("%HOME%", home));
            else
                File.Copy(source, target);
        }

        public void Dispose()
        {
            _server.Close();
            // The current directory is moved out of the tree before it is deleted.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(_root, true);
        }

        private String Launched()
        {
            String file = Path.Combine(_user, "launched.txt");
            // Polls up to 100 times at 100 ms, about ten seconds; the extra 200 ms gives the
            // writer time to finish. If the file never appears, ReadAllText throws and fails the
            // test.
            for(Int32 i = 0; i < 100 && !File.Exists(file); i++)
                Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllText(file);
        }

        [Fact]
        public void UpdateInstallsAndLaunchesThenFindsTheFilesUpToDate()
        {
            Loader loader = new Loader();
            String title = null;
            loader.OnTitleReceived += (t, label1, label2) => title = t;
            loader.Work("CODE");

            Assert.Equal(LoaderStatus.Completed, loader.Status);
            Assert.Equal(100, loader.CurrentProgress);
            Assert.Equal("Tune Into Reading", title);
            Assert.Equal(File.ReadAllText(Path.Combine(_served, "codebase", "data", "welcome.txt")), File.ReadAllText(Path.Combine(_install, "data", "welcome.txt")));
            Assert.True(File.Exists(Path.Combine(_install, "TIR8.sh")));
            Assert.True(File.Exists(Path.Combine(_install, "lessons", "lesson1.txt")));
            Assert.False(Directory.Exists(Path.Combine(_user, "temp")));
            String launched = Launched();
            // The record holds one argument per line: -cl with the link code, then -u with the
            // loader's path in the user folder.
            Assert.Contains("-cl\nCODE\n-u\n" + Path.Combine(_user, "TIR_Loader.exe") + "\n", launched);

            // With the files gone from the server, only a run that finds them up to date launches.
            foreach(String file in new[] { "TIR8.sh", "content.zip", Path.Combine("data", "welcome.txt") })
                File.Delete(Path.Combine(_served, "codebase", file));
            File.Delete(Path.Combine(_user, "launched.txt"));
            // Runs the built loader as its own process with a single link argument, so Program
            // passes LINK as the link code.
            Run.Program("TIR_Loader.exe", "tuneintoreading:LINK", _work);
            Assert.Contains("-cl\nLINK\n", Launched());
        }

        [Fact]
        public void RegisterWritesSchoolIniAndUnknownCouponCrashes()
        {
            // Given as one string, "-r ABC-123" reaches Program as two arguments, so ABC-123 is
            // registered. USER supplies the username that the server writes into school.ini, here
            // with a non-ASCII letter.
            Run.Program("TIR_Loader.exe", "-r ABC-123", _work, null, "Zoë");
            String ini = File.ReadAllText(Path.Combine(_install, "TIR8_Data", "school.ini"));
            Assert.Contains("name=Springfield Elementary", ini);
            Assert.Contains("username=Zoë", ini);
            Assert.False(Directory.Exists(Path.Combine(_user, "temp")));

            Loader loader = new Loader();
            // The server answers 404 "Unknown coupon" for a code missing from its coupons file,
            // and the Loader ends in Crash with that text.
            loader.Work(String.Empty, "NO-SUCH");
            Assert.Equal(LoaderStatus.Crash, loader.Status);
            Assert.Contains("Unknown coupon", loader.LastMessage);
        }

        [Fact]
        public void NoServerEndsInDownloadError()
        {
            // With the listener closed, every request fails without a server response.
            _server.Close();
            Loader loader = new Loader();
            loader.Work("CODE");

            Assert.Equal(LoaderStatus.Error, loader.Status);
            Assert.Equal("Fetch remote config error: download error", loader.LastMessage);
        }

        [Fact]
        public void RemoteConfigThatIsNotXmlEndsInError()
        {
            File.WriteAllText(Path.Combine(_served, "config", "remoteConfig.xml"), "not xml");
            Loader loader = new Loader();
            loader.Work("CODE");

            Assert.Equal(LoaderStatus.Error, loader.Status);
            Assert.StartsWith("Error init remote config", loader.LastMessage);
        }

        [Fact]
        public void MissingListedFileEndsInErrorAndLaunchesNothing()
        {
            // One listed file is removed so its download fails. The checks show nothing installed
            // and, after half a second, nothing launched.
            File.Delete(Path.Combine(_served, "codebase", "data", "welcome.txt"));
            Loader loader = new Loader();
            loader.Work("CODE");

            Assert.Equal(LoaderStatus.Error, loader.Status);
            Assert.Equal("Fetch file 'welcome.txt' failed.", loader.LastMessage);
            Assert.Empty(Directory.GetFiles(_install, "*", SearchOption.AllDirectories));
            Thread.Sleep(500);
            Assert.False(File.Exists(Path.Combine(_user, "launched.txt")));
        }

        [Fact]
        public void ZipEntryOutsideItsFolderFailsUnpackAndWritesNothingOutside()
        {
            String served = Path.Combine(_served, "codebase", "content.zip");
            File.Delete(served);
            // Builds a zip whose only entry climbs out of its folder with ../, so unpacking must
            // fail and leave both the user and install folders untouched.
            using(ZipArchive zip = ZipFile.Open(served, ZipArchiveMode.Create))
            using(StreamWriter writer = new StreamWriter(zip.CreateEntry("../outside.txt").Open()))
                writer.Write("outside");
            Loader loader = new Loader();
            loader.Work("CODE");

            Assert.Equal(LoaderStatus.Error, loader.Status);
            Assert.StartsWith("Unpack failed", loader.LastMessage);
            Assert.False(File.Exists(Path.Combine(_user, "outside.txt")));
            Assert.Empty(Directory.GetFiles(_install, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void MissingUpdateXmlStopsWithError()
        {
            // The Loader constructor alone reports the missing file; Work is never called.
            File.Delete(Path.Combine(_work, "update.xml"));
            Loader loader = new Loader();

            Assert.Equal(LoaderStatus.Error, loader.Status);
            Assert.Equal(String.Format("Config file '{0}' does not exist, stopping.", Path.Combine(_work, "update.xml")), loader.LastMessage);
        }
    }
}
