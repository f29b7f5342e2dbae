using System.Collections;
using System.Configuration.Install;
using System.ServiceProcess;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class ServiceUtils
    {
        /// <summary>
        /// Use the Transacted Installer Method that automatically creates IN, Commit and Rollback methods.
        /// </summary>
        /// <param name="serviceInstaller">Implementer of the windows service installer</param>
        public static void InstallService(Installer serviceInstaller)
        {
            // The transacted installer rolls back every installer step if any step throws.
            var trans = new TransactedInstaller();
            trans.Installers.Add(serviceInstaller);
            var assemblyPath = serviceInstaller.GetType().Assembly.Location;
            // The service executable path is passed as the assembly path so the installer
            // registers the assembly that defines the installer type.
            trans.Context = new InstallContext(null, new[] { $"/assemblypath={assemblyPath}" });
            trans.Install(new Hashtable());
        }

        /// <summary>
        /// Use the Transacted Installer Class
        /// </summary>
        /// <param name="serviceInstaller">Implementer of the windows service installer</param>
        public static void UninstallService(Installer serviceInstaller)
        {
            var trans = new TransactedInstaller();
            trans.Installers.Add(serviceInstaller);
            var assemblyPath = serviceInstaller.GetType().Assembly.Location;
            trans.Context = new InstallContext(null, new[] {$"/assemblypath={assemblyPath}"});
            // Uninstall takes a null saved state; the state from install is not kept.
            trans.Uninstall(null);
        }
    }

}
