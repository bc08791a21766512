// Stand-in for Windows' COM application activation manager, compiled in place of src/ApplicationActivationManager.cs
// off Windows. It activates "<family name>!<application Id>" from the packages installed under
// %ProgramFiles%/WindowsApps, one a folder named by the package's full name with its AppxManifest.xml inside.
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace Runner
{
    public class ApplicationActivationManager : IApplicationActivationManager
    {
        const int NotFound = unchecked((int) 0x80070490);

        public int ActivateApplication(string appUserModelId, string arguments, ActivateOptions options, out uint processId)
        {
            processId = 0;
            string[] parts = appUserModelId.Split('!');
            if(parts.Length != 2) {
                return NotFound;
            }
            foreach(string folder in Directory.GetDirectories(Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "WindowsApps"))) {
                // The family name is the full name's first field and its last, "Name_PublisherId".
                string[] fields = Path.GetFileName(folder).Split('_');
                if(fields[0] + "_" + fields[fields.Length - 1] != parts[0]) {
                    continue;
                }
                XmlDocument manifest = new XmlDocument();
                manifest.Load(Path.Combine(folder, "AppxManifest.xml"));
                foreach(XmlElement application in manifest.GetElementsByTagName("Application")) {
                    if(application.GetAttribute("Id") == parts[1]) {
                        ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(folder, application.GetAttribute("Executable")), arguments ?? "");
                        startInfo.WorkingDirectory = folder;
                        processId = (uint) Process.Start(startInfo).Id;
                        return 0;
                    }
                }
            }
            return NotFound;
        }
    }
}
