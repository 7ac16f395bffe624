/*
 * Registers a URL protocol key under HKLM Software\Classes whose shell open command is the path
 * passed after "-cp", then prints whether the registry writes succeeded.
 */
using Microsoft.Win32;
using System;

namespace WinReg{
internal class Program
{
    // Reg Protocol  >  https://msdn.microsoft.com/en-us/library/aa767914(v=vs.85).aspx
    private static void Main(string[] args)
    {
        if (args == null || args.Length < 2) return;

        string pathlauncher = string.Empty;
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Any later "-cp" overrides an earlier one; a trailing "-cp" makes args[i + 1]
                // throw, which the catch reports as Fail.
                if (args[i] == "-cp") pathlauncher = args[i + 1];
            }

            if (string.IsNullOrEmpty(pathlauncher)) return;

            // Without write access to HKLM this throws, so nothing is written.
            RegistryKey classes = Registry.LocalMachine.CreateSubKey(@"Software\Classes\tuneintoreading");
            classes.SetValue(null, "\"URL:TuneIntoReading\"");
            // The presence of a "URL Protocol" value marks this key as a URL protocol handler.
            classes.SetValue("URL Protocol", "\"\"");
            RegistryKey defaultIcon = classes.CreateSubKey("DefaultIcon");
            defaultIcon.SetValue(null, "\"TIR Launcher.exe, 1\"");
            RegistryKey shell = classes.CreateSubKey("shell");
            RegistryKey open = shell.CreateSubKey("open");
            RegistryKey command = open.CreateSubKey("command");
            // The command line is stored exactly as passed, with no quoting or validation.
            command.SetValue(null, pathlauncher);
            Console.WriteLine("Registry.LocalMachine: OK");
        } catch (Exception ex) {
            Console.WriteLine("Registry.LocalMachine: Fail");
            Console.WriteLine(ex.ToString());
        }
    }
}}
