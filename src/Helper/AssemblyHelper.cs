/*
 * Loads an assembly from a file only after SecurityUtils confirms that the file's signature
 * matches the embedded certificate hash. Both methods share the same check and return null when it
 * fails. They differ in the load call used and in how failures are logged: LoadHPSignedFrom writes
 * to log4net alone, while LoadHPSignedFile also writes a Windows event on an exception.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{

    using System;
    using System.IO;
    using System.Reflection;
    using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
    using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
    using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
    using log4net;

    internal class AssemblyHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AssemblyHelper));

        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(AssemblyHelper));

        /// <summary>
        /// The certificate hash that every loaded file's signature is checked against by
        /// SecurityUtils.VerifyFileSignature.
        /// </summary>
        private const string OEM_CERT_HASH = "ltIeoabx6sZpCYtMVqVijvLX1V5z13IUSHfe0f+k9Ugu4Oe831hjLbAgZytxD/QcC6VXJRphRf8TaXgeKUMHKQ==";

        private static String AssemblyName
        {
            get { return "AssemblyHelper"; }
        }

        public static Assembly LoadHPSignedFrom(string fileName)
        {
            try
            {
                if (SecurityUtils.VerifyFileSignature(new FileInfo(fileName), OEM_CERT_HASH))
                {
                    LOG.Info("LoadHPSignedFrom: VerifyFileSignature success for assembly file" + fileName);
                    // Assembly.LoadFrom is reached only after verification succeeds. A failed
                    // check is logged and falls through to the null return.
                    return Assembly.LoadFrom(fileName);
                }
                LOG.Error("LoadHPSignedFrom: VerifyFileSignature Fail for assembly file" + fileName);
            }
            catch(Exception e)
            {                
                LOG.Error("LoadHPSignedFrom: Exception while loading assembly file" + fileName+e.GetType().Name);
            }
            return null;
        }

        public static Assembly LoadHPSignedFile(string fileName)
        {
            try
            {
                // A failed check here logs nothing and returns null. Only an exception, such as
                // from verification or from Assembly.LoadFile, reaches the catch.
                if (SecurityUtils.VerifyFileSignature(new FileInfo(fileName), OEM_CERT_HASH))
                {
                    return Assembly.LoadFile(fileName);
                }
            }
            catch (Exception)
            {
                String msg = string.Format("LoadHPSignedFrom: Exception while loading assembly file {0}", fileName);
                LOG.Error(msg);
                // The exception path also records a Windows event, so the failure is visible
                // outside the log file.
                _logManager.LogWindowsEventError(msg, WindowsEventCodes.Assembly_LoadingAssemblyFileFailed);
            }
            return null;
        }

    }
}
