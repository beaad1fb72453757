/*
 * Decides whether the Android device looks rooted by running five separate checks and reporting
 * true if any one of them fires. Root.isDeviceRooted tries, in turn, the build tags, a fixed
 * superuser APK path, a shell lookup of su through ExecShell, an installed-package query and a
 * scan of common binary folders. ExecShell starts an external process and collects its standard
 * output lines, and Root takes any non-empty output as a sign of root. The checks share no state,
 * so each can be called alone.
 */
using Android.Content;
using Android.OS;
using System;
using System.Collections.Generic;
using System.IO;

namespace Core
{
    public class Root
    {
        public Root() { }
        public bool isDeviceRooted(Context context)
        {
            // The || operator stops at the first true check, so later ones, including starting a
            // process, are skipped once a sign of root is found.
            return checkRootMethod1()
                || checkRootMethod2()
                || checkRootMethod3()
                || checkRootMethod4(context)
                || checkRootMethod5();
        }

        public bool checkRootMethod1()
        {
            string buildTags = Build.Tags;
            // A null Build.Tags gives false instead of throwing.
            return buildTags != null && buildTags.Contains("test-keys");
        }

        public bool checkRootMethod2()
        {
            try
            {
                return File.Exists("/system/app/Superuser.apk");
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool checkRootMethod3()
        {
            List<String> response = new ExecShell().executeCommand(ExecShell.SHELL_CMD.check_su_binary);
            // A null result means the process could not start, and an empty list means which
            // printed nothing; both count as not rooted, while output such as "/system/xbin/su"
            // gives Count 1 and so true.
            return response != null && response.Count > 0;
        }
        private bool checkRootMethod4(Context context)
        {
            return isPackageInstalled("eu.chainfire.supersu", context);
        }

        private bool checkRootMethod5()
        {
            return findBinary("su");
        }

        public bool findBinary(String binaryName)
        {
            bool found = false;
            if (!found)
            {
                String[] places = { "/sbin/", "/system/bin/", "/system/xbin/",
                        "/data/local/xbin/", "/data/local/bin/",
                        "/system/sd/xbin/", "/system/bin/failsafe/", "/data/local/" };
                // Each folder ends with a slash, so joining it with "su" gives a full path such as
                // "/sbin/su"; the first path that exists ends the scan.
                foreach (String where in places)
                {
                    if (File.Exists(where + binaryName))
                    {
                        found = true;
                        break;
                    }
                }
            }
            return found;
        }

        private bool isPackageInstalled(String packagename, Context context)
        {
            var pm = context.PackageManager;
            try
            {
                // GetPackageInfo throws when the package is absent, and the catch turns any
                // exception into false.
                pm.GetPackageInfo(packagename, Android.Content.PM.PackageInfoFlags.Activities);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public class ExecShell
    {
        public static class SHELL_CMD
        {
            /// <summary>
            /// executeCommand reads the first element as the program and the second as its argument
            /// string.
            /// </summary>
            public static String[] check_su_binary = {"/system/xbin/which", "su"};

        }

        public ExecShell()
        {
        }

        public List<String> executeCommand(String[] shellCmd)
        {
            String line = null;
            List<String> fullResponse = new List<string>();
            System.Diagnostics.Process localProcess = null;
            try
            {
                // Only the first two elements are read; an array shorter than two throws inside
                // this try and returns null.
                var startInfo = new System.Diagnostics.ProcessStartInfo(shellCmd[0], shellCmd[1]);
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                localProcess = System.Diagnostics.Process.Start(startInfo);
            }
            catch
            {
                // Returning null keeps a failed start apart from a command that ran but printed
                // nothing.
                return null;
            }
            try
            {
                // Reads until the output stream ends; a read error is logged and the lines
                // gathered so far are still returned.
                while ((line = localProcess.StandardOutput.ReadLine()) != null)
                {
                    Utilities.ConsoleLog(GetType().Name + "--> Line received: " + line);
                    fullResponse.Add(line);
                }
            }
            catch (Exception e)
            {
                Utilities.ConsoleLog(e.StackTrace);
            }
            finally
            {
                localProcess?.Dispose();
            }
            Utilities.ConsoleLog(GetType().Name + "--> Full response was: " + fullResponse);
            return fullResponse;
        }
    }
}
