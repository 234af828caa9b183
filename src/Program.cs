/*
 * Entry point that hands a single MainService instance to ServiceBase.Run, which runs it under the
 * Windows service control manager.
 */
using System.ServiceProcess;

namespace NtMobileService
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            { 
                new MainService() 
            };
            ServiceBase.Run(ServicesToRun);
        }

    }
}
