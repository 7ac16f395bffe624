/*
 * Tests the WinReg program under mono with MONO_REGISTRY_PATH pointing at a temp folder for each
 * test, so Mono's file-backed registry is written there. -cp with a command must create the
 * tuneintoreading protocol keys, which are read back in-process. -cp without a value, or another
 * switch, must print nothing and create no registry folder.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace TIR.Tests
{
    public class WinRegTests : IDisposable
    {
        private readonly String _registry = Path.Combine(Path.GetTempPath(), "tir-registry-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if(Directory.Exists(_registry))
                Directory.Delete(_registry, true);
        }

        [Fact]
        public void CpWritesTheLinkProtocolKeys()
        {
            String output = Run.Program("WinReg.exe", "-cp \"mono /opt/tir/TIR_Loader.exe %1\"", Path.GetTempPath(), _registry);

            Assert.Contains("Registry.LocalMachine: OK", output);
            // Points this process's Mono registry at the folder WinReg wrote, so the keys can be
            // opened here; the variable stays set afterwards.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", _registry);
            using(RegistryKey protocol = Registry.LocalMachine.OpenSubKey(@"Software\Classes\tuneintoreading"))
            {
                Assert.Equal("\"URL:TuneIntoReading\"", protocol.GetValue(null));
                Assert.Equal("\"\"", protocol.GetValue("URL Protocol"));
                Assert.Equal("\"TIR Launcher.exe, 1\"", protocol.OpenSubKey("DefaultIcon").GetValue(null));
                // The command value is stored as given, without the extra quotes that the other
                // values carry.
                Assert.Equal("mono /opt/tir/TIR_Loader.exe %1", protocol.OpenSubKey(@"shell\open\command").GetValue(null));
            }
        }

        [Theory]
        [InlineData("-cp")]
        [InlineData("-x \"mono TIR_Loader.exe\"")]
        public void WithoutCpAndItsValueWritesNothing(String arguments)
        {
            String output = Run.Program("WinReg.exe", arguments, Path.GetTempPath(), _registry);

            // Output is empty, so WinReg also prints nothing here, not even an error line.
            Assert.Equal(String.Empty, output);
            Assert.False(Directory.Exists(_registry));
        }
    }
}
