/*
 * Reads an app package manifest, prints where the installed package's UnityPlayer.log lives under
 * the local app data folder, and optionally launches the app. Utils.ParseManifestFile must succeed
 * first, because it fills the static AppUserModelID used for both the log path and the launch.
 */
using System;

namespace MetroPlayerRunner
{
    class Program
    {
        static int Main(string[] args)
        {
            if(args.Length < 1)
            {
                Console.WriteLine("Usage: MetroPlayerRunner [-dontLaunchApp] <manifestFile>");
                return -1;
            }

            bool dontLaunchApp = false;
            // The flag is recognised only as the first argument; the manifest path is always taken
            // from the last one.
            if(args[0] == "-dontLaunchApp")
            {
                dontLaunchApp = true;
            }

            if(!Utils.ParseManifestFile(args[args.Length - 1]))
            {
                Console.WriteLine("Manifest files is not valid:" + args[args.Length - 1]);
                return -1;
            }

            string LocalAppData = Environment.GetEnvironmentVariable("LocalAppData");
            // The log path is printed even when launching is skipped.
            Console.WriteLine(System.IO.Path.Combine(LocalAppData, "Packages\\" + Utils.AppUserModelID + "\\TempState\\UnityPlayer.log"));

            if(dontLaunchApp)
            {
                return 0;
            }

            // A failed launch returns 0 from the helper, after it has printed why.
            int ret = (int) Utils.RunMetroApplicationFromManifest();
            if(ret == 0)
            {
                return -1;
            }
            Console.WriteLine("Success");
            // The helper's nonzero result becomes the process exit code.
            return ret;
        }
    }
}
