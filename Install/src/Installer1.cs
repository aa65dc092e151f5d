/*
 * Installer hooks for the install framework. After install, the two executables next to this
 * assembly are signed with the signtool.exe and certificate in the CodeSign subfolder, that folder
 * is deleted, and AddrRegisterUI.exe is started. Before uninstall, matching UI processes are
 * killed and the Logs folder is removed. All paths come from the directory of the running
 * assembly.
 */
namespace Install
{
    using System;
    using System.Collections;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// RunInstaller(true) lets the install framework find this class in the assembly and call its
    /// hooks.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class Installer1 : System.Configuration.Install.Installer
    {
        private const string productName = "Northwind MFP Address Setup";

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion

        public Installer1()
        {
            InitializeComponent();
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            // The install folder is the one holding this assembly, so the hooks work wherever the
            // product was installed.
            string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string executablePath = Path.Combine(currentPath, @"AddrRegisterUI.exe");

            // Signing has to happen before the CodeSign folder is deleted below, because both the
            // tool and cert.pfx are read from there; the false returned on failure is not checked.
            this.SetCodeSign(currentPath, "AddrRegisterUI.exe");
            this.SetCodeSign(currentPath, "Uninstall.exe");

            // clean up installed folder
            if (Directory.Exists(Path.Combine(currentPath, "CodeSign")))
            {
                Directory.Delete(Path.Combine(currentPath, "CodeSign"), true);
            }

            // wait for stability
            Thread.Sleep(1000);

            // set run path as AddrRegisterUI.exe's path
            Directory.SetCurrentDirectory(currentPath);

            // Started after the current directory is changed, so the new process inherits the
            // install folder as its working directory.
            Process.Start(executablePath);
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Process[] processes = Process.GetProcesses();

            foreach (Process proc in processes)
            {
                // This is a prefix match, so a process named AddrRegisterUI or any longer name
                // starting with it is killed.
                if (proc.ProcessName.StartsWith("AddrRegisterUI"))
                {
                    proc.Kill();
                }
            }

            if (Directory.Exists(currentPath + "\\Logs"))
            {
                Directory.Delete(currentPath + "\\Logs", true);
            }

            // The base handler runs last, after the processes have stopped and the logs are gone.
            base.OnBeforeUninstall(savedState);
        }

        /// <summary>
        /// Runs rootPath\CodeSign\signtool.exe on rootPath\appName and waits for it to exit. It
        /// returns false only when starting or waiting throws, so a nonzero exit code from signtool
        /// still gives true.
        /// </summary>
        public bool SetCodeSign(string rootPath, string appName)
        {
            string codeSignPath = Path.Combine(rootPath, "CodeSign");
            string targetPath = Path.Combine(rootPath, appName);

            string strSignArguments = string.Format(@"sign /f ""{0}\cert.pfx"" /p ""<PFX_PASSWORD>"" ""{1}""", codeSignPath, targetPath);

            try
            {
                Process process = new Process
                {
                    EnableRaisingEvents = false,
                    StartInfo = new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        FileName = Path.Combine(codeSignPath, "signtool.exe"),
                        Arguments = strSignArguments,
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        Verb = "runas"
                    }
                };

                try
                {
                    process.StartInfo.Verb = "runas";
                    process.Start();
                    // Closing standard input signals end of input, so the tool cannot block
                    // waiting for keyboard input.
                    process.StandardInput.Close();

                    process.WaitForExit();

                    process.Close();
                }
                finally
                {
                    if (process != null)
                    {
                        process.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
