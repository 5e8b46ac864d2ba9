using System.ServiceProcess;

namespace Calvarex.ObdeNo.WinService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            Logger.SetImplementation(new Calvarex.ObdeNo.Win.FileLogger());
            // Hands the single service to the service control manager; this blocks until the
            // service stops.
            ServiceBase.Run(new ServiceBase[]
            { 
                new BaseStationService() 
            });
        }
    }
}
