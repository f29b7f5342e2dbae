using System;
using System.Linq;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Tells whether the machine is a virtual machine from the manufacturer and model that
    /// Win32_ComputerSystem reports.
    /// </summary>
    public class ElevatedProcessVerifier
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ElevatedProcessVerifier));

        private const string COMPUTER_SYSTEM_PATH = "root\\cimv2:Win32_ComputerSystem";

        /// <summary>
        /// Lower-case fragments that hypervisors put in the manufacturer or model, for example
        /// "Microsoft Corporation" / "Virtual Machine", "VMware, Inc." / "VMware Virtual Platform",
        /// "innotek GmbH" / "VirtualBox", "QEMU", "Xen", "Parallels Software International Inc.".
        /// </summary>
        private static readonly string[] VirtualMachineMarkers = { "virtual", "vmware", "innotek", "qemu", "kvm", "xen", "parallels" };

        /// <summary>
        /// False when the values cannot be read: the failure is logged and the machine is taken
        /// as physical.
        /// </summary>
        public static bool IsVirtualMachine()
        {
            try
            {
                string manufacturer = WmiUtils.GetSingleWmiValue<string>(COMPUTER_SYSTEM_PATH, "Manufacturer") ?? string.Empty;
                string model = WmiUtils.GetSingleWmiValue<string>(COMPUTER_SYSTEM_PATH, "Model") ?? string.Empty;
                string system = (manufacturer + " " + model).ToLowerInvariant();

                bool isVirtual = VirtualMachineMarkers.Any(system.Contains);
                LOG.Debug(string.Format("Manufacturer '{0}', model '{1}': virtual machine {2}", manufacturer, model, isVirtual));
                return isVirtual;
            }
            catch (Exception ex)
            {
                LOG.Warn("Unable to tell whether this is a virtual machine. Error " + ex.Message);
                return false;
            }
        }
    }
}
