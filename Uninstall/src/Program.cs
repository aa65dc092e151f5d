/*
 * Looks up an installed product's MSI product code in the local machine registry and starts
 * msiexec to uninstall it in a hidden window, without waiting for it to finish.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;

namespace Uninstall
{
    class Program
    {
        static void Main()
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.CreateNoWindow = true;
            psi.FileName = "msiexec";
            psi.Arguments = "/x ";
            // The code is quoted so msiexec receives it as a single argument after /x.
            psi.Arguments += "\"" + GetProductCode() + "\"";

            // Disposing the Process releases only its handle; msiexec keeps running after Main
            // returns.
            using (Process msiexecProcess = new Process())
            {
                msiexecProcess.StartInfo = psi;
                msiexecProcess.Start();
            }
        }

        public static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            if (identity != null)
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }

            return false;
        }

        public static string GetProductCode()
        {
            string wow6432Node;
            // On 64-bit Windows, the key is looked for under Wow6432Node, where 32-bit products
            // register.
            if (Environment.Is64BitOperatingSystem)
            {
                wow6432Node = @"\Wow6432Node";
            }
            else
            {
                wow6432Node = string.Empty;
            }

            using (var productKey = Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE{0}\Fabrikam Vendor\Fabrikam MFP Address Setup", wow6432Node))) {
                // A missing key or value makes this line throw, so Main ends before msiexec
                // starts.
                return productKey.GetValue("ProductCode").ToString();
            }     
        } 
    }
}
