/*
 * Parses an app package manifest into static fields, looks up the installed package through
 * PowerShell to build an app user model ID, and launches the app through a native helper. The
 * state is static and shared, so the last call to ParseManifestFile decides what
 * RunMetroApplicationFromManifest launches. That method refuses to run unless a parse has
 * succeeded. Failures are printed to the console and returned as false or 0 instead of being
 * thrown.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Runner;

namespace MetroPlayerRunner
{
    public static class Utils
    {
        private static string packageName;
        public static string PackageName { get { return packageName; } }

        private static string appID;
        public static string AppID { get { return appID; } }

        private static string appUserModelID;
        public static string AppUserModelID { get { return appUserModelID; } }

        private static string executableName;
        public static string ExecutableName { get { return executableName; } }

        private static string manifestDirectory;
        public static string ManifestDirectory { get { return manifestDirectory; } }

        private static bool manifestValid = false;
        public static bool ManifestValid { get { return manifestValid; } }

        public static bool ParseManifestFile(string manifestPath)
        {
            XmlDocument xmlDocument = new XmlDocument();
            try {
                // The flag is cleared before any work, so a failed reparse leaves it false even
                // after an earlier success, while the other fields may keep partial values from
                // this attempt.
                manifestValid = false;
                manifestDirectory = Path.GetDirectoryName(manifestPath);
                xmlDocument.Load(manifestPath);

                // Only the first Identity element is read; if none exists the indexer yields null
                // and the resulting exception is caught below, returning false.
                XmlNode identityNode = xmlDocument.DocumentElement.GetElementsByTagName("Identity")[0];
                packageName = identityNode.Attributes["Name"].Value;

                XmlElement applicationsElement = xmlDocument.DocumentElement.GetElementsByTagName("Applications")[0] as XmlElement;
                // Reads the first child node of Applications, so only the first application is
                // used.
                appID = applicationsElement.FirstChild.Attributes["Id"].Value;
                executableName = applicationsElement.FirstChild.Attributes["Executable"].Value;

                // The package must already be installed: with no match the output is empty,
                // Substring gets -1 and throws, and the parse fails.
                appUserModelID = GetAppUserModelID(packageName);

                // good to go!
                manifestValid = true;
                return true;
            } catch(System.Exception ex) {
                System.Console.WriteLine(ex.Message);
            }
            return false;
        }

        #region Public Methods

        public static uint RunMetroApplicationFromManifest()
        {
            try {
                if(!manifestValid) {
                    throw new System.Exception("Manifest isn't valid");
                }
                // The launch target has the form "<AppUserModelID>!<AppID>".
                return UtilsNative.RunMetroApplication(AppUserModelID + "!" + AppID);
            }
            catch(System.Exception ex) {
                System.Console.WriteLine(ex.Message);
            }
            return 0;
        }

        public static uint RunMetroApplicationFromDirectly(string fullPackageName)
        {
            try {
                return UtilsNative.RunMetroApplication(fullPackageName);
            } catch(System.Exception ex) {
                System.Console.WriteLine(ex.Message);
            }
            return 0;
        }

        #endregion

        #region Helper Methods

        public static string ExecutePowerShell(string scriptText)
        {
            // The using declaration disposes the runspace when the method returns.
            using var runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();
            Pipeline pipeline = runspace.CreatePipeline();
            pipeline.Commands.AddScript(scriptText);
            // Out-String turns the table output into text lines before it is collected.
            pipeline.Commands.Add("Out-String");
            Collection<PSObject> results = pipeline.Invoke();
            runspace.Close();

            StringBuilder stringBuilder = new StringBuilder();
            foreach(PSObject obj in results) {
                stringBuilder.AppendLine(obj.ToString());
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Doubles each single quote, including the typographic variants PowerShell also treats as
        /// quotes, so the value stays a literal inside '...'; for example a'b becomes a''b. Null
        /// becomes an empty string.
        /// </summary>
        private static string QuotePowerShellLiteral(string value)
        {
            if(value == null) {
                return string.Empty;
            }
            StringBuilder quoted = new StringBuilder(value.Length);
            foreach(char ch in value) {
                if(ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B') {
                    quoted.Append(ch);
                }
                quoted.Append(ch);
            }
            return quoted.ToString();
        }

        public static string GetPackageFullName(string packageName)
        {
            // Hidden headers leave just the full name, which Trim strips of blank lines; several
            // matching packages would give several lines.
            string fullName = ExecutePowerShell(string.Format("Get-AppxPackage | Where-Object {{ $_.Name -eq '{0}' }} | format-table PackageFullName -HideTableHeaders", QuotePowerShellLiteral(packageName)));
            return fullName.Trim();
        }

        public static string GetAppUserModelID(string packageName)
        {
            string packageFullName = ExecutePowerShell(string.Format("Get-AppxPackage | Where-Object {{ $_.Name -eq '{0}' }} | format-table PackageFullName -HideTableHeaders", QuotePowerShellLiteral(packageName)));
            packageFullName = packageFullName.Trim();
            int startIndex = packageFullName.IndexOf("_");
            int lastIndex = packageFullName.LastIndexOf("_");
            packageFullName = packageFullName.Substring(0, startIndex) + packageFullName.Substring(lastIndex);
            return packageFullName;
        }

        #endregion
    }
}
