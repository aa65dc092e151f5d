// Stand-in for the installed tool AddrRegisterUI.exe: a PE file that Installer1 can sign and start,
// and that stays running until it is closed.
namespace AddrRegisterUI
{
    class Program
    {
        static void Main()
        {
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
