/*
 * Opens the client end of a local named pipe and starts receiving on it. The constructor only
 * creates the stream. Start connects with retries, switches to message read mode and checks the
 * server through NamedPipeSecurityHelper; only if that check passes does it begin the base class's
 * read loop, which delivers messages and disconnects as events.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using log4net;
using System;
using System.IO.Pipes;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib
{
    public class NamedPipeClient : AbstractNamedPipeService
    {
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(NamedPipeClient));

        /// <summary>
        /// Initializes a new instance of the <see cref="NamedPipeClient" /> class.
        /// </summary>
        /// <param name="pPipeName">Name of the p pipe.</param>
        public NamedPipeClient(string pPipeName, bool bUseUnicodeEncoding = true)
        {
            PipeName = pPipeName;
            // "." names the local machine; the Asynchronous option lets the base class use
            // BeginRead and BeginWrite on this stream.
            _PipeStream = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous);
            UseUnicodeEncoding = bUseUnicodeEncoding;
        }

        #region Methods

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public override bool Start()
        {
            var result = false;
            const Int32 RETRY_CONNECTION_COUNT = 5; // retry connect 5 times before error out
            int retryCount = 0;

            var clientStream = _PipeStream as NamedPipeClientStream;
            if (clientStream != null)
            {
                // Up to five attempts, each waiting at most one second in Connect, with a
                // one-second pause after every failure but the last: five failures take about nine
                // seconds, and the fifth is written to the Windows event log and thrown.
                while (!clientStream.IsConnected && retryCount < RETRY_CONNECTION_COUNT)
                {
                    try
                    {
                        clientStream.Connect(1000);
                        // Message mode is what lets EndReadCallBack use IsMessageComplete to find
                        // where each message ends.
                        clientStream.ReadMode = PipeTransmissionMode.Message;
                    }
                    catch (Exception gex)
                    {
                        LOG.Info("Error during Named Pipe Client Connection. Error Message: " + gex.Message);

                        //Retry Loop.
                        if (retryCount + 1 < RETRY_CONNECTION_COUNT)
                        {
                            Thread.Sleep(1000);
                        }
                        else
                        {
                            var error = "Error during Named Pipe Client Connection. Error Message: " + gex.Message;
                            LOG.Info(error);
                            _logManager.LogWindowsEventError(error, WindowsEventCodes.NamedPipeclient_ConnectionError);
                            throw new Exception("Error during Named Pipe Client Connection. Error Message: " + gex.Message, gex);
                        }
                    }
                    retryCount++;
                }

                if (clientStream.IsConnected)
                {
                    try
                    {
                        // A false result leaves the stream connected with no read started, and
                        // Start returns false; an exception is logged as event information and
                        // rethrown.
                        if (NamedPipeSecurityHelper.ValidateEndpointCertificate(clientStream))
                        {
                            result = true;
                            BeginRead(new BufferInfo());
                        }
                    }
                    catch (Exception ex)
                    {
                        var error = "Error during secured Named Pipe validation. Error Message: " + ex.Message;
                        LOG.Info(error);
                        _logManager.LogWindowsEventInformation(error, WindowsEventCodes.NamedPipe_ValidationError);
                        throw ex;
                    }
                }
                else
                {
                    // Reached only when the loop ended with no connection and no exception.
                    Stop();
                }
            }

            return result;
        }

        #endregion

        #region Overrides of Object

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return "Namedpipe endpoint " + PipeName;
        }

        #endregion
    }
}
