/*
 * xUnit tests that run the installer against Mono's file-backed registry. They check the ixberex
 * node in both the 32-bit and 64-bit registry views, once after install and once after uninstall.
 * The static constructor points the registry at a new temporary folder, so every run starts with
 * no existing keys. NewInstaller supplies padded parameter values so that trimming can be checked.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace OfficeEntry.Installer.Tests
{
    public class OfficeEntryInstallerTests
    {
        const String IxberexNodeName = @"SOFTWARE\JavaSoft\Prefs\ixberex";

        /// <summary>
        /// A static constructor runs before any test in the class, so the variable is set before
        /// the first registry access.
        /// </summary>
        static OfficeEntryInstallerTests()
        {
            // Mono keeps HKEY_LOCAL_MACHINE under this folder: a fresh one for each run.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        static OfficeEntryInstaller NewInstaller()
        {
            OfficeEntryInstaller installer = new OfficeEntryInstaller();
            installer.Context = new InstallContext();
            // These values carry surrounding spaces, a tab and a newline, and
            // InstallWritesTrimmedValuesInBothViews expects them removed.
            installer.Context.Parameters["programFilesDir"] = " C:\\Office\\ ";
            installer.Context.Parameters["databaseDir"] = "\tD:\\Data\\db ";
            installer.Context.Parameters["Version"] = " 2.0\n";
            return installer;
        }

        static RegistryKey OpenIxberex(RegistryView view)
        {
            // The key is opened writable so the uninstall test can create office_entry through it.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(IxberexNodeName, true);
        }

        [Fact]
        public void InstallWritesTrimmedValuesInBothViews()
        {
            NewInstaller().Install(new Hashtable());

            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                using (RegistryKey office = OpenIxberex(view).OpenSubKey("office"))
                {
                    Assert.Equal("C:\\Office\\", office.GetValue("installation_directory"));
                    Assert.Equal("D:\\Data\\db", office.GetValue("database_directory"));
                    Assert.Equal("2.0", office.GetValue("version"));
                }
            }
        }

        [Fact]
        public void UninstallDeletesOfficeNodeAndKeepsOfficeEntry()
        {
            OfficeEntryInstaller installer = NewInstaller();
            installer.Install(new Hashtable());
            // A sibling office_entry node is added with its own value, so the test can show that
            // uninstall leaves it alone.
            using (RegistryKey ixberex = OpenIxberex(RegistryView.Registry64))
                ixberex.CreateSubKey("office_entry").SetValue("database_directory", "D:\\Old\\db");

            installer.Uninstall(null);
            // A second Uninstall runs after office is already gone, and the test passes only if it
            // does not throw.
            installer.Uninstall(null);

            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                using (RegistryKey ixberex = OpenIxberex(view))
                {
                    // OpenSubKey returns null for a missing key, so this asserts that office was
                    // deleted.
                    Assert.Null(ixberex.OpenSubKey("office"));
                    Assert.Equal("D:\\Old\\db", ixberex.OpenSubKey("office_entry").GetValue("database_directory"));
                }
            }
        }
    }
}
