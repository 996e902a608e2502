/*
 * Entry point: runs one AutoBackUpService instance under the Windows service control manager.
 */
using System.ServiceProcess;

namespace LanteVik
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new AutoBackUpService());
        }
    }
}
