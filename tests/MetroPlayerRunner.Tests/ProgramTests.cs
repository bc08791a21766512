using System;
using System.IO;
using MetroPlayerRunner;
using Xunit;

namespace MetroPlayerRunner.Tests
{
    public class ProgramTests
    {
        static (int, string) Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try {
                int ret = (int) typeof(Utils).Assembly.EntryPoint.Invoke(null, new object[] { args });
                return (ret, output.ToString());
            } finally {
                Console.SetOut(console);
            }
        }

        static string WriteManifest(string xml)
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "AppxManifest.xml");
            File.WriteAllText(path, xml);
            return path;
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
            string[] manifests = {
                Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "AppxManifest.xml"),
                WriteManifest("<Package><Applications><Application Id=\"App\" Executable=\"Game.exe\"/></Applications></Package>"),
                WriteManifest("<Package><Identity Name=\"Sample.Game\"/><Applications><!-- first --><Application Id=\"App\" Executable=\"Game.exe\"/></Applications></Package>"),
            };
            foreach(string manifest in manifests) {
                var (ret, output) = Run(manifest);
                Assert.Equal(-1, ret);
                Assert.Contains("Manifest files is not valid:" + manifest, output);
            }
        }
    }
}
