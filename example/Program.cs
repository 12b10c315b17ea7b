/*
 * Turns command-line arguments into installer context parameters, then runs an
 * OfficeEntryInstaller through Install followed by Commit, or through Uninstall alone when /u is
 * given. Any exception is printed with the phase it happened in. Rollback runs only if Install
 * itself failed. The exit code is 0 on success and 1 on failure.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using OfficeEntry.Installer;

namespace OfficeEntry.Example
{
    /// <summary>
    /// Does the host's part as InstallUtil does it on Windows:
    /// mono OfficeEntry.Example.exe [/u] name=value ...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            OfficeEntryInstaller installer = new OfficeEntryInstaller();
            installer.Context = new InstallContext();
            bool uninstall = false;
            foreach (string arg in args)
            {
                if (arg == "/u")
                {
                    uninstall = true;
                    continue;
                }
                // Leading slashes and dashes are stripped, and the split stops at the first '=',
                // so "/databaseDir=a=b" gives key databaseDir and value "a=b". An argument without
                // '=' stores an empty string, and a repeated name overwrites the earlier value.
                string[] pair = arg.TrimStart('/', '-').Split(new[] { '=' }, 2);
                installer.Context.Parameters[pair[0]] = pair.Length > 1 ? pair[1] : String.Empty;
            }

            // Install, Commit and Rollback all receive this same dictionary.
            IDictionary state = new Hashtable();
            String phase = uninstall ? "Uninstall" : "Install";
            try
            {
                Console.WriteLine(phase);
                if (uninstall)
                {
                    installer.Uninstall(null);
                    return 0;
                }
                installer.Install(state);
                phase = "Commit";
                Console.WriteLine(phase);
                installer.Commit(state);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(phase + " failed: " + e.GetType().FullName + ": " + e.Message);
                // A Commit failure leaves phase as "Commit", so it returns 1 without rolling back.
                if (phase == "Install")
                {
                    Console.WriteLine("Rollback");
                    installer.Rollback(state);
                }
                return 1;
            }
        }
    }
}
