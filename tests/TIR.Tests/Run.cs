/*
 * Starts a built program under mono from the test binary folder, with optional MONO_REGISTRY_PATH
 * and USER overrides. It closes standard input and returns standard output. Parallel runs are
 * disabled for the assembly because the tests change the process's current directory and
 * environment.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TIR.Tests
{
    internal static class Run
    {
        /// <summary>
        /// Runs a program of the build output under mono, as the README starts it, and returns what it printed.
        /// </summary>
        public static String Program(String exe, String arguments, String workDir, String registryPath = null, String user = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", String.Format("\"{0}\" {1}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), arguments))
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            if(registryPath != null)
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryPath;
            if(user != null)
                info.EnvironmentVariables["USER"] = user;
            using(Process process = Process.Start(info))
            {
                // Closing input at once answers the Console.ReadLine that the loader's Main ends
                // with, so the process exits instead of waiting.
                process.StandardInput.Close();
                // Output is read to the end before waiting, so a full pipe cannot stall the child;
                // the wait is capped at 60 seconds.
                String output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return output;
            }
        }
    }
}
