/*
 * Server side of one named pipe connection, wrapping a NamedPipeServerStream in the inherited pipe
 * service. The peer is built around a stream that has not yet connected. Start begins reading with
 * a fresh buffer. Close waits for the client to read pending data, disconnects if the stream is
 * still connected, and disposes the stream.
 */
using System;
using System.IO.Pipes;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib
{
    ///<summary>Peer to the NamedPipeClient in the sever side</summary>
    public class NamedPipeServerPeer : AbstractNamedPipeService
    {
        ///<summary>Get a refference to the NamedPipeServer</summary>
        public NamedPipeServerStream Stream
        {
            get { return (NamedPipeServerStream)_PipeStream; }
        }

        public virtual void WaitForPeerToRead()
        {
            _PipeStream.Flush();
            _PipeStream.WaitForPipeDrain();
        }

        public NamedPipeServerPeer(NamedPipeServerStream pNamedPipeServerStream, string pPipelineName)
        {
            _PipeStream = pNamedPipeServerStream;
            PipeName = pPipelineName;
        }

        public void Close()
        {
            NamedPipeServerStream pipeStream = _PipeStream as NamedPipeServerStream;
            if (pipeStream == null)
            {
                LOG.Error("The named pipe server stream is null");
                return;
            }

            //PIPELINE - Pending read from the NamedPipeClient before closing
            try
            {
                // A failed drain is only logged, so disconnect and dispose still run.
                pipeStream.WaitForPipeDrain();
            }
            catch (Exception ex)
            {
                LOG.Error("Pipe closed abnormally: " + ex.Message);
            }

            if (pipeStream.IsConnected)
            {
                // Disconnect is called only while connected, because it throws on a server stream
                // that is not connected.
                pipeStream.Disconnect();
            }
            pipeStream.Dispose();

        }

        public void Flush()
        {
            Stream.Flush();
            Stream.WaitForPipeDrain();
        }

        public override bool Start()
        {
            BeginRead(new BufferInfo());
            return true;
        }

        public override string ToString()
        {
            return "Namedpipe endpoint " + PipeName;
        }
    }
}
