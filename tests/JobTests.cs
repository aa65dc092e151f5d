/*
 * xUnit tests that copy the built Install.exe, Uninstall.exe and AddrRegisterUI.exe into fresh
 * temp folders and run them under Mono and installutil. Each test checks what those runs leave
 * behind: processes, folders, signatures or output. NewFolder gives each test its own folder, and
 * InstallFolder adds a CodeSign folder holding the signtool stub and a newly made cert.pfx. Run
 * starts every external command and fails the test unless it exits with 0. Environment variables
 * set by one test stay set for the rest of the test process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Xunit;

public class JobTests
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Four directories above the output folder, where the stub programs live.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
    const string Installutil = "/usr/lib/mono/4.5/installutil.exe";

    [Fact]
    public void UninstallStartsMsiexecWithTheRecordedProductCode()
    {
        string productCode = Guid.NewGuid().ToString("B");
        // Points Mono's registry at an empty folder, so the key written below is the only one the
        // uninstaller finds.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Fabrikam Vendor\Fabrikam MFP Address Setup"))
        {
            key.SetValue("ProductCode", productCode);
        }

        // Puts Stubs first on the Unix search path, so programs that Uninstall.exe starts by name
        // are looked up there first; child processes inherit this variable.
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        Assert.Contains("removing product " + productCode, Run("mono", Path.Combine(Bin, "Uninstall.exe"), Bin, true));
    }

    [Fact]
    public void IsAdministratorIsTrueForRoot()
    {
        // Passes only when the test process runs as root.
        Assert.True(Uninstall.Program.IsAdministrator());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SetCodeSignTellsWhetherSigntoolCouldBeStarted(bool withSigntool)
    {
        string folder = NewFolder();
        if (withSigntool)
        {
            Directory.CreateDirectory(Path.Combine(folder, "CodeSign"));
            File.Copy(Path.Combine(Stubs, "signtool.exe"), Path.Combine(folder, "CodeSign", "signtool.exe"));
        }

        // With no cert.pfx signtool fails, yet it ran: only a failed start gives false.
        Assert.Equal(withSigntool, new Install.Installer1().SetCodeSign(folder, "Uninstall.exe"));
    }

    [Fact]
    public void InstallSignsBothFilesDeletesCodeSignAndStartsTheTool()
    {
        string folder = InstallFolder();
        Run("mono", Installutil + " Install.exe", folder, false);

        string toolPath = Path.Combine(folder, "AddrRegisterUI.exe");
        // Single throws unless exactly one process has the tool path in its command line; the kill
        // keeps that process from outliving the test.
        Process.GetProcesses().Single(p => CommandLine(p).Contains(toolPath)).Kill();
        Assert.False(Directory.Exists(Path.Combine(folder, "CodeSign")));
        foreach (string exe in new[] { "AddrRegisterUI.exe", "Uninstall.exe" })
        {
            Assert.Equal("CN=Installer1 Test", X509Certificate.CreateFromSignedFile(Path.Combine(folder, exe)).Subject);
        }
    }

    [Fact]
    public void UninstallKillsTheToolAndDeletesLogs()
    {
        string folder = InstallFolder();
        Directory.CreateDirectory(Path.Combine(folder, "Logs"));
        // A copy of sleep named AddrRegisterUI, given 60 seconds, gives the uninstaller a running
        // process to end within the 5000 ms wait.
        File.Copy("/bin/sleep", Path.Combine(folder, "AddrRegisterUI"));
        using (Process tool = Process.Start(Path.Combine(folder, "AddrRegisterUI"), "60"))
        {
            Run("mono", Installutil + " /u Install.exe", folder, false);
            Assert.True(tool.WaitForExit(5000));
        }

        Assert.False(Directory.Exists(Path.Combine(folder, "Logs")));
    }

    static string InstallFolder()
    {
        string folder = NewFolder();
        string codeSign = Directory.CreateDirectory(Path.Combine(folder, "CodeSign")).FullName;
        foreach (string exe in new[] { "Install.exe", "Uninstall.exe", "AddrRegisterUI.exe" })
        {
            File.Copy(Path.Combine(Bin, exe), Path.Combine(folder, exe));
        }

        File.Copy(Path.Combine(Stubs, "signtool.exe"), Path.Combine(codeSign, "signtool.exe"));
        // Self-signed key and certificate valid for one day; the subject is the one checked in the
        // signing test.
        Run("openssl", "req -x509 -newkey rsa:2048 -nodes -subj \"/CN=Installer1 Test\" -days 1 -keyout key.pem -out cert.pem", codeSign, true);
        Run("openssl", "pkcs12 -export -inkey key.pem -in cert.pem -out cert.pfx -passout \"pass:<PFX_PASSWORD>\"", codeSign, true);
        return folder;
    }

    static string NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }

    static string CommandLine(Process process)
    {
        try
        {
            // Arguments in /proc cmdline are separated by NUL bytes, yet Contains still finds a
            // whole path argument.
            return File.ReadAllText("/proc/" + process.Id + "/cmdline");
        }
        catch (IOException)
        {
            // A process that exited in the meantime gives an empty string, which never matches.
            return string.Empty;
        }
    }

    // installutil's output is not read: the tool it starts inherits it and keeps it open.
    static string Run(string file, string arguments, string folder, bool readOutput)
    {
        var startInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardOutput = readOutput };
        using (Process process = Process.Start(startInfo))
        {
            // Output is read to the end before waiting, so a full pipe cannot block the child
            // while this waits for it.
            string output = readOutput ? process.StandardOutput.ReadToEnd() : null;
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }
}
