/*
 * Tests the runner's entry point and its Utils helpers against a fake installed package kept in
 * temp folders. Static fields build one package folder, named by its full name, under a
 * WindowsApps directory. That folder holds a manifest and a shell-script Game.exe that writes its
 * own process ID to a pid file. The static constructor points ProgramFiles, PSModulePath and
 * LocalAppData at these folders before any test uses them. Tests invoke the program as a caller
 * would, capture what it prints, and compare the returned process IDs with the one the script
 * wrote.
 */
using System;
using System.IO;
using System.Threading;
using MetroPlayerRunner;
using Xunit;

namespace MetroPlayerRunner.Tests
{
    public class ProgramTests
    {
        const string FullName = "Test.Game_1.0.0.0_x64__testpublisher";
        const string Family = "Test.Game_testpublisher";
        const string Applications = "<Applications><Application Id=\"App\" Executable=\"Game.exe\"/></Applications>";
        static readonly string LocalAppData = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// The constructor uses the temp directory two levels up as ProgramFiles.
        /// </summary>
        static readonly string Package = Path.Combine(Directory.CreateTempSubdirectory().FullName, "WindowsApps", FullName);
        /// <summary>
        /// Field initializers run in order, so this creates the package folder before PidFile is
        /// set and before the constructor writes Game.exe into it.
        /// </summary>
        static readonly string Manifest = WriteManifest("<Package><Identity Name=\"Test.Game\"/>" + Applications + "</Package>", Package);
        static readonly string PidFile = Path.Combine(Package, "pid");

        static ProgramTests()
        {
            // The stand-ins read installed packages from %ProgramFiles%/WindowsApps; PowerShell finds the Appx stub on PSModulePath.
            File.WriteAllText(Path.Combine(Package, "Game.exe"), "#!/bin/sh\necho $$ > pid\n");
            // Setting the mode replaces all the permission bits, leaving the script readable and
            // executable by its owner only. SetUnixFileMode throws on Windows, so these tests need
            // a Unix host.
            File.SetUnixFileMode(Path.Combine(Package, "Game.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            // The two GetDirectoryName calls strip off the full name and then WindowsApps. This
            // makes ProgramFiles/WindowsApps the folder that holds the package.
            Environment.SetEnvironmentVariable("ProgramFiles", Path.GetDirectoryName(Path.GetDirectoryName(Package)));
            // The path is resolved relative to the test build output folder, so it depends on how
            // deep that folder is.
            Environment.SetEnvironmentVariable("PSModulePath", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs")));
            Environment.SetEnvironmentVariable("LocalAppData", LocalAppData);
        }

        // Calls as a user or caller does, returning what the call returns and what it prints.
        static (int, string) Capture(Func<int> call)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // The console is swapped only for the call and restored in finally even if the call
            // throws, so later output goes to the real console.
            Console.SetOut(output);
            try {
                return (call(), output.ToString());
            } finally {
                Console.SetOut(console);
            }
        }

        static (int, string) Run(params string[] args)
        {
            // Invokes the entry point by reflection with args as its one string-array parameter.
            // The result is unboxed to int, so the entry point must return int.
            return Capture(() => (int) typeof(Utils).Assembly.EntryPoint.Invoke(null, new object[] { args }));
        }

        static string WriteManifest(string xml, string folder = null)
        {
            // Without a folder, each manifest gets a new temp directory, so manifests written by
            // different tests never overwrite each other.
            string path = Path.Combine(folder ?? Directory.CreateTempSubdirectory().FullName, "AppxManifest.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, xml);
            return path;
        }

        // Waits for the started Game.exe to write its pid, and removes the file for the next start.
        static int StartedPid()
        {
            // Polls 100 times at 100 ms each, about ten seconds, before giving up.
            for(int i = 0; i < 100; i++) {
                // A missing file and an empty one both keep polling, since the script may create
                // the file before its echo fills it.
                string pid = File.Exists(PidFile) ? File.ReadAllText(PidFile).Trim() : "";
                if(pid != "") {
                    // Deleting the file keeps this pid from being read again for the next start.
                    File.Delete(PidFile);
                    return int.Parse(pid);
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("Game.exe did not run");
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            var (ret, output) = Run();
            Assert.Equal(-1, ret);
            Assert.Contains("Usage: MetroPlayerRunner [-dontLaunchApp] <manifestFile>", output);
        }

        [Fact]
        public void ManifestThatFailsTheParseIsNotValid()
        {
            // The three cases are a path that doesn't exist, a manifest with no Identity, and one
            // with a comment node before Application.
            string[] manifests = {
                Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "AppxManifest.xml"),
                WriteManifest("<Package>" + Applications + "</Package>"),
                WriteManifest("<Package><Identity Name=\"Test.Game\"/><Applications><!-- first --><Application Id=\"App\" Executable=\"Game.exe\"/></Applications></Package>"),
            };
            foreach(string manifest in manifests) {
                var (ret, output) = Run(manifest);
                Assert.Equal(-1, ret);
                Assert.Contains("Manifest files is not valid:" + manifest, output);
            }
        }

        [Fact]
        public void DontLaunchAppPrintsLogPathOnly()
        {
            var (ret, output) = Run("-dontLaunchApp", Manifest);
            Assert.Equal(0, ret);
            // The log path joins LocalAppData with '/' and the rest with backslashes, and uses the
            // family name, not the full name.
            Assert.Contains(LocalAppData + "/Packages\\" + Family + "\\TempState\\UnityPlayer.log", output);
            // The pause gives a wrongly started Game.exe time to write its pid.
            Thread.Sleep(500);
            Assert.False(File.Exists(PidFile));
        }

        [Fact]
        public void LaunchStartsTheApp()
        {
            var (ret, output) = Run(Manifest);
            Assert.Contains(LocalAppData + "/Packages\\" + Family + "\\TempState\\UnityPlayer.log", output);
            Assert.Contains("Success", output);
            // On success the entry point returns the started process ID.
            Assert.Equal(StartedPid(), ret);
            // Same package, but with an Application Id the activation can't match. It fails with
            // 0x80070490, and the run returns -1.
            string missing = WriteManifest(File.ReadAllText(Manifest).Replace("Id=\"App\"", "Id=\"Missing\""));
            (ret, output) = Run(missing);
            Assert.Equal(-1, ret);
            Assert.Contains("0x80070490", output);
            Assert.DoesNotContain("Success", output);
        }

        [Fact]
        public void GetPackageFullNameFindsTheInstalledPackage()
        {
            Assert.Equal(FullName, Utils.GetPackageFullName("Test.Game"));
            // A name with no installed package, here one containing an apostrophe, gives an empty
            // string.
            Assert.Equal("", Utils.GetPackageFullName("O'Brien"));
        }

        [Fact]
        public void RunMetroApplicationFromDirectlyStartsTheApp()
        {
            var (pid, _) = Capture(() => (int) Utils.RunMetroApplicationFromDirectly(Family + "!App"));
            Assert.Equal(StartedPid(), pid);
            // For a family not found under WindowsApps, the method prints the failing HRESULT and
            // returns 0 instead of throwing.
            var (ret, output) = Capture(() => (int) Utils.RunMetroApplicationFromDirectly("Other.Game_testpublisher!App"));
            Assert.Equal(0, ret);
            Assert.Contains("0x80070490", output);
        }

        [Fact]
        public void UninstalledPackageIsNotValidAndIsNotLaunched()
        {
            string manifest = WriteManifest("<Package><Identity Name=\"Other.Game\"/>" + Applications + "</Package>");
            Assert.Equal(0, Run("-dontLaunchApp", Manifest).Item1);
            var (ret, output) = Run(manifest);
            Assert.Equal(-1, ret);
            Assert.Contains("Manifest files is not valid:" + manifest, output);
            (ret, output) = Capture(() => (int) Utils.RunMetroApplicationFromManifest());
            Assert.Equal(0, ret);
            Assert.Contains("Manifest isn't valid", output);
        }
    }
}
