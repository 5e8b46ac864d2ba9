/*
 * Registers the Windows service with the install tooling: [RunInstaller(true)] lets the installer
 * find this class, and the constructor builds one process installer and one service installer that
 * run together at install and uninstall.
 */
using System.Linq;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

namespace Calvarex.ObdeNo.WinService
{
    [RunInstaller(true)]
    public class BaseStationServiceInstaller : Installer
    {
        private ServiceProcessInstaller process;
        private ServiceInstaller service;

        public BaseStationServiceInstaller()
        {
            process = new ServiceProcessInstaller();
            // Runs as LocalSystem, so installing asks for no user credentials.
            process.Account = ServiceAccount.LocalSystem;
            service = new ServiceInstaller();

            service.ServiceName = "ObdeNoBaseStation_r2";
            service.Description = "This service monitors the WiFi network for ObdeNo devices and imports flight records from IONodes it discovers.";
            service.DisplayName = "Calbefen - ObdeNo Base Station R2";
            service.StartType = ServiceStartMode.Automatic;

            Installers.Add(process);
            Installers.Add(service);
        }
    }
}
