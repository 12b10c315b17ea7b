/*
 * Sets up the application on Windows as an installer component that the setup host drives through
 * Install, Commit and Uninstall, each reading its paths and version from the installer context
 * parameters. Install writes the installation directory, database directory and version under a
 * preferences registry node in both the 32-bit and 64-bit views, and Uninstall deletes that node
 * from both. Commit runs afterwards: it grants the built-in Users group full control over the
 * program data directory and everything under it. If the migration checkbox was ticked, it also
 * finds an earlier installation's database directory and runs a Java migration tool that copies
 * data into the new database directory.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

namespace OfficeEntry.Installer
{
    /// <summary>
    /// RunInstaller(true) lets the installer tooling find this class and call its overrides on
    /// install, commit, rollback and uninstall.
    /// </summary>
    [RunInstaller(true)]
    public class OfficeEntryInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Created in InitializeComponent and released in Dispose.
        /// </summary>
        private IContainer components;

        public OfficeEntryInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Migration
        /// </summary>
        /// <param name="savedState"></param>
        public override void Commit(IDictionary savedState)
        {
            // The base Commit runs first, so the Install step has already written the registry
            // values before permissions and migration are handled.
            base.Commit(savedState);

            // Allow users to process files.
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // Parameters returns null for a key the setup did not pass, so a missing
            // programDataDir would throw at Trim.
            String programDataDir = Context.Parameters["programDataDir"].Trim();
            FileSystemAccessRule accessRule =
                new FileSystemAccessRule(
                    sid, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
            DirectoryInfo dinfo = new DirectoryInfo(programDataDir);
            DirectorySecurity dSecurity = dinfo.GetAccessControl(AccessControlSections.Access);
            bool result;
            // Set replaces any allow rules the Users SID already has on this directory with a
            // single FullControl rule that applies to the directory itself only. A false result
            // throws before anything is written to disk.
            dSecurity.ModifyAccessRule(AccessControlModification.Set, accessRule, out result);
            if (!result)
                throw new InvalidOperationException("Failed to give permission to all users for path " + programDataDir);
            FileSystemAccessRule inheritedAccessRule =
                new FileSystemAccessRule(
                    sid,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.InheritOnly,
                    AccessControlType.Allow);
            bool modified;
            // This second rule is InheritOnly with container and object inheritance, so it reaches
            // subfolders and files but not the directory itself. Together with the first rule,
            // Users get full control over the whole tree.
            dSecurity.ModifyAccessRule(AccessControlModification.Add, inheritedAccessRule, out modified);
            if (!modified)
                throw new InvalidOperationException("Failed to give permission inheritance to all users for " + programDataDir);
            // The two rule changes exist only in the in-memory DirectorySecurity until this call
            // writes them to the directory.
            dinfo.SetAccessControl(dSecurity);

            String migration = Context.Parameters["selectCheckboxA1"].Trim();
            if (migration != null && migration.Equals("1"))
            {
                // The old directory is looked up in a fixed order, and the first hit wins: a text
                // file under Program Files, then the same file under Program Files (x86), then the
                // registry in the 32-bit view, then the 64-bit view. If none is found, no
                // migration runs.
                string databaseSrcDir = null;

                // IxbeRex Entry 1.1.1 or older
                string databaseDirFile = "C:\\Program Files\\IxbeRex Office Entry\\Database";
                if (File.Exists(databaseDirFile))
                    databaseSrcDir = File.ReadAllText(databaseDirFile);

                // IxbeRex Entry 1.1.1 or older(x86)
                if (databaseSrcDir == null)
                {
                    databaseDirFile = "C:\\Program Files (x86)\\IxbeRex Office Entry\\Database";
                    if (File.Exists(databaseDirFile))
                        databaseSrcDir = File.ReadAllText(databaseDirFile);
                }

                // IxbeRex Entry 1.1.2 or newer
                if (databaseSrcDir == null)
                    databaseSrcDir = RegGetOfficeEntryDir(RegistryView.Registry32);

                // IxbeRex Entry 1.1.2 or newer(x64)
                if (databaseSrcDir == null)
                    databaseSrcDir = RegGetOfficeEntryDir(RegistryView.Registry64);

                if (databaseSrcDir != null)
                {
                    string databaseDestDir = Context.Parameters["databaseDir"].Trim();
                    string programFilesDir = Context.Parameters["programFilesDir"].Trim();

                    Migrate(programFilesDir, databaseSrcDir, databaseDestDir);
                }
            }
        }

        /// <summary>
        /// The same three values go into both registry views so that 32-bit and 64-bit processes
        /// reading HKLM find the same settings.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            String prefsNodeName = @"SOFTWARE\JavaSoft\Prefs\ixberex\office";
            String installationDirectoryKeyName = "installation_directory";
            String programFilesDir = Context.Parameters["programFilesDir"].Trim();
            String databaseDirectoryKeyName = "database_directory";
            String databaseDir = Context.Parameters["databaseDir"].Trim();
            String versionKeyName = "version";
            String version = Context.Parameters["Version"].Trim();

            // Registry key to find IxbeRex Office
            RegistryKey localMachine = null;

            // x86
            localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            if (localMachine != null)
            {
                // CreateSubKey opens the node if it already exists, so reinstalling overwrites the
                // three values in place.
                RegistryKey prefKey = localMachine.CreateSubKey(prefsNodeName);

                prefKey.SetValue(installationDirectoryKeyName, programFilesDir);
                prefKey.SetValue(databaseDirectoryKeyName, databaseDir);
                prefKey.SetValue(versionKeyName, version);

                prefKey.Close();
                localMachine.Close();
            }

            // x64
            localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            if (localMachine != null)
            {
                RegistryKey prefKey = localMachine.CreateSubKey(prefsNodeName);

                prefKey.SetValue(installationDirectoryKeyName, programFilesDir);
                prefKey.SetValue(databaseDirectoryKeyName, databaseDir);
                prefKey.SetValue(versionKeyName, version);

                prefKey.Close();
                localMachine.Close();
            }
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            RegistryKey prefsKey = null;
            RegistryKey localMachine = null;

            // x86
            localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            if (localMachine != null)
            {
                prefsKey = localMachine.OpenSubKey(@"SOFTWARE\JavaSoft\Prefs\ixberex", true);
                if (prefsKey != null)
                {
                    // Passing false means an absent subtree is not an error. Only the office node
                    // is removed, and the parent ixberex key is left in place.
                    prefsKey.DeleteSubKeyTree("office", false);
                    prefsKey.Close();
                }
                localMachine.Close();
            }

            // x64
            localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            if (localMachine != null)
            {
                prefsKey = localMachine.OpenSubKey(@"SOFTWARE\JavaSoft\Prefs\ixberex", true);
                if (prefsKey != null)
                {
                    prefsKey.DeleteSubKeyTree("office", false);
                    prefsKey.Close();
                }
                localMachine.Close();
            }
        }

        private void Migrate(string programFilesDir, string databaseSrcDir, string databaseDestDir)
        {
            // Paths are joined by plain concatenation, so programFilesDir is expected to end with
            // a backslash. For example, C:\App\ gives C:\App\bin\jre, java.exe at
            // C:\App\bin\jre\bin\java.exe, and the log at C:\App\installer.log.
            string javaDir = programFilesDir + @"bin\jre";

            LOG(programFilesDir, "Migration::javaDir=" + javaDir);
            LOG(programFilesDir, "Migration::programFilesDir=" + programFilesDir);
            LOG(programFilesDir, "Migration::databaseSrcDir=" + databaseSrcDir);
            LOG(programFilesDir, "Migration::databaseDestDir=" + databaseDestDir);

            if (javaDir != null && databaseSrcDir != null && databaseDestDir != null)
            {
                string javaPath = javaDir + "\\bin\\java.exe";
                // Classpath entries are relative to the working directory set below: the migration
                // folder itself, the migration jar in it, and a jar one level up in bin.
                string javaArgs = "-Xmx256M -cp \".;IxbeRexOfficeMigration.jar;..\\h2.jar\" IxbeRexOfficeMigration" +
                                  " -srcDatabase " + QuoteArgument(databaseSrcDir) +
                                  " -dstDatabase " + QuoteArgument(databaseDestDir);
                ProcessStartInfo startInfo = new ProcessStartInfo(javaPath, javaArgs);
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.WorkingDirectory = programFilesDir + "\\bin\\migration";

                // Process.Start returning null is turned into an exception. WaitForExit keeps
                // Commit blocked until the migration tool has finished.
                Process process = Process.Start(startInfo);
                if (process == null)
                    throw new InvalidOperationException();
                process.WaitForExit();
                process.Close();
            }
        }

        private static string QuoteArgument(string value)
        {
            // Embedded double quotes are removed, and trailing backslashes are doubled so the
            // closing quote is not read as escaped. For example, C:\db\ has one trailing backslash
            // and becomes "C:\db\\".
            string cleaned = value.Replace("\"", string.Empty);
            int trailingBackslashes = cleaned.Length - cleaned.TrimEnd('\\').Length;
            return "\"" + cleaned + new string('\\', trailingBackslashes) + "\"";
        }

        /// <summary>
        /// Reads CurrentVersion from the runtime key, then JavaHome from the subkey of that name.
        /// It returns null when the runtime key or version subkey is absent.
        /// </summary>
        private string RegGetJavaDir(RegistryView registryView = RegistryView.Registry32)
        {
            string javaDir = null;

            RegistryKey localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            if (localMachine != null)
            {
                RegistryKey jreKey = localMachine.OpenSubKey(@"SOFTWARE\JavaSoft\Java Runtime Environment");
                if (jreKey != null)
                {
                    String currentVersion = jreKey.GetValue("CurrentVersion").ToString();
                    if (currentVersion != null)
                    {
                        RegistryKey currentVersionKey = jreKey.OpenSubKey(currentVersion);
                        if (currentVersionKey != null)
                        {
                            javaDir = currentVersionKey.GetValue("JavaHome").ToString();
                            currentVersionKey.Close();
                        }
                    }
                    jreKey.Close();
                }
                localMachine.Close();
            }
            return javaDir;
        }

        /// <summary>
        /// Returns the database_directory value from the office_entry preferences node in the given
        /// view, or null when that node does not exist.
        /// </summary>
        private string RegGetOfficeEntryDir(RegistryView registryView = RegistryView.Registry32)
        {
            string databaseDir = null;

            RegistryKey localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            if (localMachine != null)
            {
                RegistryKey officeEntryKey = localMachine.OpenSubKey(@"SOFTWARE\JavaSoft\Prefs\ixberex\office_entry");
                if (officeEntryKey != null)
                {
                    databaseDir = officeEntryKey.GetValue("database_directory").ToString();
                    officeEntryKey.Close();
                }
                localMachine.Close();
            }
            return databaseDir;
        }

        private void LOG(string programFilesDir, string message)
        {
            // AppendAllText creates the log file on first use and adds one line per message.
            File.AppendAllText(programFilesDir + "installer.log", message + Environment.NewLine);
        }

        /// <summary>
        /// Follows the designer dispose pattern: the components container is disposed only on an
        /// explicit Dispose, never from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container that Dispose later releases.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
