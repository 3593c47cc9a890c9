/*
 * A bootstrapper that runs Lorvevo.Windows.msi with msiexec and applies the transforms for the
 * user's UI language.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Setup
{
    class Program
    {
        static void Main(string[] args)
        {
            string language = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();

            // Any other language falls back to English, which uses the base MSI with no
            // transforms. For example, a German culture gives "de" and adds
            // TRANSFORMS=de_strings.mst;de.mst.
            if (language != "fr" && // French
                language != "it" && // Italian
                language != "de" && // German
                language != "es")   // Spanish
            {
                language = "en";
            }

            string commandLine = "msiexec /i Lorvevo.Windows.msi";

            if (language != "en")
            {
                commandLine += " TRANSFORMS=" + language + "_strings.mst;" + language + ".mst";
            }

            // This property stops Windows Installer from using Restart Manager to close running
            // applications.
            commandLine += " MSIRESTARTMANAGERCONTROL=Disable";

            // cmd /C runs the command line hidden. The MSI name is resolved against the current
            // directory, and Start returns without waiting for msiexec.
            ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe", "/C " + commandLine)
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = true
            };

            Process.Start(startInfo);
        }
    }
}
