/*
 * Hands control to the service host, which runs one elriDor service until stopped.
 */
using System.ServiceProcess;

namespace elriDor
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new elriDor() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
