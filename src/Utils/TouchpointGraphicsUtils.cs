/*
 * Coordinates graphics telemetry collection through a separate GPU helper process, reached over a
 * named pipe by way of a TouchpointGpuCommunicationServer. The constructor requires a non-empty
 * set of manufacturer ids, pushes the helper's manufacturer info to the server, and decides once
 * whether this caller is responsible for running the GPU process. InitiateTouchpointGraphic starts
 * or pings that process through ExecuteGpuProcessMethod, then asks it to create an instance for
 * all ids. CollectDataViaNamedpipe repeats that setup when needed and sends one collect request
 * per id that is not blacklisted and still needs data. One static lock covers
 * ExecuteGpuProcessMethod across all instances; the other message exchanges run outside it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.InternalAppsCommunication;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using log4net;
using IXVEVO.TouchpointAnalyticsClient.Commons.TouchpointGraphicEnums;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public sealed class TouchpointGraphicsUtils
    {
        // Holdds the All recognized  graphics mannufacture information.
        private readonly HashSet<string> _manufacturersList;
        /// <summary>
        /// Ids skipped by CollectDataViaNamedpipe, matched by exact, case-sensitive string
        /// equality; a null argument is replaced by an empty array.
        /// </summary>
        private readonly string[] _blackListManufacturersList;
        /// <summary>
        /// Each instance has its own helper; its GraphicManufacturers are pushed to the server in
        /// the constructor and again before each id is collected.
        /// </summary>
        public readonly IGraphicsManufacturerHelper ManufacturerHelper =
            new GraphicsManufacturerHelper();

        private static readonly ILog LOG = LogManager.GetLogger(typeof(TouchpointGraphicsUtils));
        /// <summary>
        /// Static so that every instance in the process shares one lock; the static constructor
        /// assigns it before any instance can use it.
        /// </summary>
        private static readonly object _gpuCommandMutex = null;

        private readonly TouchpointGpuCommunicationServer _processHandler;
        /// <summary>
        /// Provider name sent with every pipe message and compared in Delay; a null name becomes
        /// empty.
        /// </summary>
        private readonly string _callerName = string.Empty;
        /// <summary>
        /// Decided once in the constructor; it gates the ConnectNamePipe branch and delegate
        /// creation in InitiateTouchpointGraphic.
        /// </summary>
        public bool CanExecuteGpuProcess { get; private set; }

        static TouchpointGraphicsUtils()
        {
            _gpuCommandMutex = new object();
        }
        /// <summary>
        /// Same as the full constructor with no blacklisted ids.
        /// </summary>
        public TouchpointGraphicsUtils(HashSet<string> manufacturersList, string callerName, TouchpointGpuCommunicationServer communicationServer):
          this(manufacturersList, callerName, communicationServer, new string[0])
        {
            
        }

        /// <summary>
        /// Throws ArgumentNullException when the manufacturer set is null or empty;
        /// communicationServer is used immediately, so it must not be null.
        /// </summary>
        public TouchpointGraphicsUtils(HashSet<string> manufacturersList, string callerName, TouchpointGpuCommunicationServer communicationServer, string[] blackListManufacturersList)
        {
            _callerName = string.IsNullOrEmpty(callerName) ? string.Empty : callerName;

            _manufacturersList = manufacturersList;
            if (_manufacturersList != null && _manufacturersList.Count > 0)
            {
                _blackListManufacturersList = blackListManufacturersList ?? new string[0];
                _processHandler = communicationServer;
                
                _processHandler.UpdateGraphicManufacturerInfo(ManufacturerHelper?.GraphicManufacturers);
                CanExecuteGpuProcess = ManufacturerHelper.CheckWorkingStatusResposibility(callerName, manufacturersList);
                LOG.Info($"GPU will be executed by service : {CanExecuteGpuProcess}");
            }
            else
            {
                throw new ArgumentNullException("Graphics Id dataset can't be NULL.");
            }
        }

        /// <summary>
        /// Calls KillAllMalwareGpuProcess on the server's process info, when present, then runs the
        /// given method with an empty manufacturer id.
        /// </summary>
        public bool InitGpuProcess(MethodNameEnum methodName)
        {
            _processHandler?.GPUProcessInfo.KillAllMalwareGpuProcess();
            return ExecuteGpuProcessMethod(methodName, "");
        }

        /// <summary>
        /// For ConnectNamePipe, returns whether the GPU process was started or answered a ping. For
        /// CollectDataRequired, returns whether data should be collected for the id. Any other
        /// method returns false. Exceptions are logged and rethrown after the lock is released.
        /// </summary>
        public bool ExecuteGpuProcessMethod(MethodNameEnum methodName, string manufactureId)
        {
            bool result;
            // added 10 seconds delay to give ' DataUploadProvider ' more priority in getting names pipe before ' ThermalMonitor ' 
            // It runs before the shared lock is taken, so the other providers are not held up by it.
            if (methodName == MethodNameEnum.ConnectNamePipe && CanExecuteGpuProcess)
                Delay();
            try
            {
                // The finally block releases this lock on every exit path, including break and
                // rethrow.
                Monitor.Enter(_gpuCommandMutex);
                switch (methodName)
                {
                    case MethodNameEnum.ConnectNamePipe:
                    {
                        // Callers not responsible for the GPU process never start or ping it and
                        // get false.
                        if (CanExecuteGpuProcess)
                        {
                            var graphicArguments = GraphicsInfoUtils.SetArgument(methodName.ToString(), new[] { manufactureId, _callerName });
                            var gpuProcessInfo = _processHandler?.GPUProcessInfo;
                            // A null process info skips the start and falls through to the ping.
                            if (gpuProcessInfo != null && !gpuProcessInfo.TouchpointGPUProcessisRunning())
                            {
                                result = gpuProcessInfo.StartGpuProcess(graphicArguments);
                            }
                            else
                            {
                                // Try to reconnect to GPU process on every execution.
                                var response = PingGpuProcess();

                                // A non-empty reply means the process answered; Convert.ToBoolean
                                // needs it to read true or false, case-insensitively, or a
                                // FormatException is logged and rethrown.
                                if (ReConnectClientRequired(response))
                                {
                                    LOG.Info("Response for request 'GpuPing' is '" + response + "' for provider '" + _callerName + "'");
                                    result = Convert.ToBoolean(response);
                                }
                                else
                                {
                                    LOG.Info($"Unable to get response of GpuPing via mesthod '{methodName}' for provider '{_callerName}'.Stoping GPU process.");
                                    result = false;
                                }
                            }
                        }
                        else { result = false; }

                        break;
                    }
                    // Pings regardless of CanExecuteGpuProcess; an empty reply has already killed
                    // the GPU processes by the time false is returned.
                    case MethodNameEnum.CollectDataRequired:
                    {
                        // Check the process status.
                        var response = PingGpuProcess();

                        if (!ReConnectClientRequired(response))
                        {
                            LOG.Info($"Unable to get response of GpuPing via '{methodName}'.Stoping GPU process for provider '{_callerName}' & id '{manufactureId}' .");
                            result = false;
                            break;
                        }

                        // Get the collect required status from service
                        bool isServiceResponsible = ManufacturerHelper.CheckWorkingStatusResposibility(_callerName, manufactureId);
                        if (!isServiceResponsible)
                        {
                            isServiceResponsible = ManufacturerHelper.GetCollectDataRequired(manufactureId);
                        }
                        LOG.Info($"Data collection status for provider '{_callerName}' and id '{manufactureId}' is '{isServiceResponsible}'");

                        result = isServiceResponsible;

                        break;
                    }
                    // CreateInstance, CollectData and PingNamePipe are not handled here and report
                    // false.
                    default:
                    {
                        result = false;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Info($"Error in TouchpointGraphicsUtils::ExecuteGpuProcessMethod methodName : '{methodName}', manufactureId : '{manufactureId}'.Exception : {ex}");
                throw ex;
            }
            finally
            {
                Monitor.Exit(_gpuCommandMutex);
            }

            return result;
        }

        public void StopGpuProcess()
        {
            if (_processHandler != null)
            {
                _processHandler?.GPUProcessInfo?.StopGpuProcess();
            }
        }
        /// <summary>
        /// Only reports responsibility for the id; it does not change CanExecuteGpuProcess.
        /// </summary>
        public bool UpdateExecuteGpuProcess(string manufacturerId)
        {
            return ManufacturerHelper.CheckWorkingStatusResposibility(_callerName, manufacturerId);
        }

        /// <summary>
        /// Skipped entirely while the touchpoint client core runs. Otherwise, when this caller is
        /// responsible and a supported manufacturer is present, it connects to the GPU process. If
        /// the pipe client is connected, it sends CreateInstance with all ids joined by commas. The
        /// reply is read as a boolean only for logging, and an unparseable non-empty reply throws
        /// FormatException.
        /// </summary>
        public void InitiateTouchpointGraphic()
        {
            if (!_processHandler.GPUProcessInfo.IsTouchpointClientIsRunning())
            {
                if (CanExecuteGpuProcess && _processHandler.GPUProcessInfo.IsSupportedManufacturePresent(_manufacturersList))
                {
                    if (InitGpuProcess(MethodNameEnum.ConnectNamePipe))
                    {
                        if (_processHandler.GetNamePipeClientConnected())
                        {
                            var manufacturerIds = string.Join(",", _manufacturersList);
                            string argument = GraphicsInfoUtils.SetArgument(MethodNameEnum.CreateInstance.ToString(), new[] { manufacturerIds, _callerName });
                            _processHandler.SendMessage(argument);
                            var reply = _processHandler.GetPMessage();
                            bool isCreated = !string.IsNullOrEmpty(reply) && Convert.ToBoolean(reply);
                            string status = $"'{manufacturerIds}' delegate creation status : '{isCreated}' for provider '{_callerName}'";
                            LOG.Debug(status);
                        }
                        else
                        {
                            LOG.Info("GPU Name-Pipe server is not started.Unable to create delegate");
                        }
                    }
                }
                else
                {
                    LOG.Info("Can't collect GraphicsMonitor as no valid Id available.");
                    return;
                }
            }
            else
            {
                LOG.Info("Touchpoint client core is running, so skiping delegate creation.");
            }
        }

        /// <summary>
        /// Returns one reply string per id that answered; returns an empty list while the client
        /// core runs and throws ArgumentNullException for a null or empty id set.
        /// </summary>
        public List<string> CollectDataViaNamedpipe()
        {
            List<string> graphicsDataSamples;

            if (_manufacturersList != null && _manufacturersList.Count > 0)
            {
                graphicsDataSamples = new List<string>();

                if (!_processHandler.GPUProcessInfo.IsTouchpointClientIsRunning())
                {
                    foreach (var manufacturerId in _manufacturersList)
                    {
                        // Update the execute Gpu status against the manu Id
                        UpdateExecuteGpuProcess(manufacturerId);
                        _processHandler.UpdateGraphicManufacturerInfo(ManufacturerHelper?.GraphicManufacturers);
                        // To ensure the GPU process gets initiated
                        if (!_processHandler.GPUProcessInfo.TouchpointGPUProcessisRunning())
                        {
                            LOG.Debug("InitGpuProcess for provider '" + _callerName + "'");
                            InitiateTouchpointGraphic();
                        }
                        // To check whether the supported ID is black-listed.
                        if (!Array.Exists(_blackListManufacturersList, element => element == manufacturerId))
                        {
                            if (ExecuteGpuProcessMethod(MethodNameEnum.CollectDataRequired, manufacturerId))
                            {
                                // The requested id and provider are stored on the shared process
                                // info before the CollectData request is sent.
                                _processHandler.GPUProcessInfo.RequestedHardwareId = manufacturerId;
                                _processHandler.GPUProcessInfo.RequestedProviderName = _callerName;

                                string collectDataArgument = GraphicsInfoUtils.SetArgument(MethodNameEnum.CollectData.ToString(), new[] { manufacturerId, _callerName });

                                _processHandler.SendMessage(collectDataArgument);

                                var reply = _processHandler.GetPMessage();
                                // Null or empty replies are dropped, so the list can be shorter
                                // than the number of ids.
                                if (!string.IsNullOrEmpty(reply))
                                {
                                    graphicsDataSamples.Add(reply);
                                }
                            }
                            else
                            {
                                var message = "Unable to start Process '" + _processHandler?.GPUProcessInfo?.GPUProcesExeFileInfo?.Name + "' for hardware id '" + manufacturerId + "' and provider '" + _callerName + "'";
                                LOG.Info(message);
                            };
                        }
                        else
                        {
                            var message = "'" + manufacturerId + "' is blacklisted for provider '" + _callerName + "'";
                            LOG.Info(message);
                        }
                    }
                }
                else
                {
                    LOG.Info("Touchpoint client core is running, so skiping this interval samples");
                }
            }
            else
            {
                throw new ArgumentNullException("Graphics Id dataset can't be NULL.");
            }
            return graphicsDataSamples;
        }

        /// <summary>
        /// Sends a PingNamePipe request carrying "GpuPing" and the caller name and returns the raw
        /// reply, which callers treat as failure when null or empty.
        /// </summary>
        public string PingGpuProcess()
        {
            string messageArgument = GraphicsInfoUtils.SetArgument(MethodNameEnum.PingNamePipe.ToString(), new string[] { "GpuPing", _callerName });
            LOG.Info("Send Ping from provider :: '" + _callerName + "'");
            _processHandler.SendMessage(messageArgument);

            return _processHandler.GetPMessage();
        }

        private void Delay()
        {
            // The name is compared without regard to case. Only ThermalMonitor waits, and it does
            // so before taking the shared lock.
            if (_callerName.ToLower() == ("ThermalMonitor").ToLower())
            {
                // added 10 seconds delay to give ' DataUploadProvider ' more priority in getting names pipe before ' ThermalMonitor ' 
                Thread.Sleep(TimeSpan.FromSeconds(10));
            }
        }

        /// <summary>
        /// Returns true when a reply arrived; for a null or empty reply it flushes the server,
        /// kills every GPU process and returns false.
        /// </summary>
        private bool ReConnectClientRequired(string clientResponse)
        {
            if (string.IsNullOrEmpty(clientResponse))
            {
                _processHandler.FlushToServer();
                _processHandler?.GPUProcessInfo?.KillAllGpuProcess();
                return false;
            }
            return true;
        }
    }
}
