/*
 * Carries text messages over a Windows named pipe in both directions, for a subclass that creates
 * the stream and implements Start. Outgoing strings are encoded as UTF-16 or UTF-8, as
 * UseUnicodeEncoding chooses, and written asynchronously. Incoming bytes are read in 512-byte
 * pieces into a BufferInfo, decoded and collected until the pipe marks the message complete, then
 * raised through MessageReceived before the next read starts. A zero-byte or failed read raises
 * DisconnectedEvent unless Stop has set _IsStopping first.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using log4net;
using System;
using System.Text;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib
{
    public abstract class AbstractNamedPipeService : AbstractConnectionService
    {
        protected static readonly ILog LOG = LogManager.GetLogger(typeof(AbstractNamedPipeService));
        private object _LockingObject = new object();
        protected PipeStream _PipeStream;
        /// <summary>
        /// Set by Stop before the stream is closed and never cleared, so the read that fails
        /// because of that close raises no second DisconnectedEvent.
        /// </summary>
        private bool _IsStopping;
        /// <summary>
        /// Both ends must agree, since this flag picks the encoder in the send methods and the
        /// decoder in EndReadCallBack; UTF-16 takes two bytes per character, so "AB" goes out as 4
        /// bytes against 2 in UTF-8.
        /// </summary>
        public bool UseUnicodeEncoding = true;

        public bool IsConnected
        {
            get
            {
                bool connected = false;
                if (_PipeStream != null)
                {
                    connected = _PipeStream.IsConnected;
                }
                return connected;
            }
        }

        public string PipeName { get; protected set; }

        #region Methods

        public delegate void SendMessageAsyncCallback();

        /// <summary>
        /// Starts the write and returns without waiting; when it ends, EndWriteCallBack ends and
        /// flushes the write, then runs pCallback on the completion thread. The result is true
        /// whether or not a write was started, so a null or disconnected stream, like a failed
        /// write or callback, shows only in the error log.
        /// </summary>
        public bool SendMessageAsync(string message, SendMessageAsyncCallback pCallback)
        {
            var tcs = new TaskCompletionSource<bool>();

            if (_PipeStream != null && _PipeStream.IsConnected)
            {
                var sendBytes = UseUnicodeEncoding ? Encoding.Unicode.GetBytes(message) : Encoding.UTF8.GetBytes(message);
                _PipeStream.BeginWrite(sendBytes, 0, sendBytes.Length, asyncResult =>
                {
                    try
                    {
                        var success = EndWriteCallBack(asyncResult, pCallback);
                        tcs.SetResult(success);
                    }
                    catch (Exception ex)
                    {
                        LOG.Error("Could not send message to named pipe client: " + ex.Message);
                        tcs.SetException(ex);
                    }
                }, null);
            }
            else
            {
                var pipeStreamState = _PipeStream == null ? "null" : "valid";
                var streamConnected = _PipeStream == null ? bool.FalseString : _PipeStream.IsConnected.ToString();
                LOG.Error("PipeStreamState: '"+ pipeStreamState +"'. PipeStreamConnected: '"+ streamConnected +"'. Unable to send message to client: " + message);
            }
            return true;
        }

        /// <summary>
        /// Blocks the caller until the write and flush finish, then returns true; without a
        /// connected stream it returns false at once. A failure in EndWrite or Flush is stored on
        /// the task, so Wait rethrows it wrapped in an AggregateException.
        /// </summary>
        public bool SendMessage(string message)
        {
            if (_PipeStream != null && _PipeStream.IsConnected)
            {
                var tcs = new TaskCompletionSource<bool>();

                var sendBytes = UseUnicodeEncoding ? Encoding.Unicode.GetBytes(message) : Encoding.UTF8.GetBytes(message);
                _PipeStream.BeginWrite(sendBytes, 0, sendBytes.Length, asyncResult =>
                {
                    try
                    {
                        var success = EndWriteCallBack(asyncResult);
                        tcs.SetResult(success);
                    }
                    catch (Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                }, null);

                tcs.Task.Wait();
                return tcs.Task.Result;
            }
            return false;
        }

        /// <summary>
        /// WaitForPipeDrain holds until the other end has read every byte written, so queued
        /// messages reach it before the close. The finally block closes, disposes and raises
        /// DisconnectedEvent even when draining failed, and the wrapped drain error is thrown after
        /// it.
        /// </summary>
        public void Stop()
        {
            _IsStopping = true;
            try
            {
                if (_PipeStream.IsConnected)
                {
                    _PipeStream.WaitForPipeDrain();
                }
            }
            catch (Exception err)
            {
                throw new Exception("Error stopping pipe line. Message: " + err.Message, err);
            }
            finally
            {
                _PipeStream.Close();
                _PipeStream.Dispose();
                OnDisconnected();
            }
        }

        /// <summary>
        /// EndWrite rethrows any error of the asynchronous write, so callers learn of failure
        /// through the exception rather than through the result.
        /// </summary>
        protected bool EndWriteCallBack(IAsyncResult asyncResult)
        {
            _PipeStream.EndWrite(asyncResult);
            _PipeStream.Flush();
            return true;
        }

        /// <summary>
        /// Passes the BufferInfo as the async state, which is how EndReadCallBack gets back the
        /// buffer and the partial message. On a disconnected stream no read is started, and the
        /// receive loop ends without a DisconnectedEvent from here.
        /// </summary>
        protected void BeginRead(BufferInfo pBufferInfo)
        {
            try
            {
                if (_PipeStream.IsConnected)
                {
                    _PipeStream.BeginRead(pBufferInfo.Buffer, 0, BufferInfo.BUFFER_SIZE, EndReadCallBack, pBufferInfo);
                }
            }
            catch (Exception err)
            {
                throw new Exception("Error during read pipeline. GUID: " + this.PipeName + " Message: " + err.Message, err);
            }
        }

        protected void EndReadCallBack(IAsyncResult result)
        {
            int bytesRead = 0;
            try
            {
                bytesRead = _PipeStream.EndRead(result);
            }
            catch (Exception ex)
            {
                // A stream closed by Stop or a pipe broken by the client fails the read; it ends
                // like a closed pipe below instead of escaping this completion callback.
                LOG.Info("Pipe read ended: " + ex.Message);
            }
            if (bytesRead > 0)
            {
                var info = (BufferInfo)result.AsyncState;
                // One decoder per message keeps the bytes of a character split across two reads,
                // so the character is decoded whole once its last byte arrives.
                if (info.Decoder == null)
                {
                    info.Decoder = UseUnicodeEncoding ? Encoding.Unicode.GetDecoder() : Encoding.UTF8.GetDecoder();
                }
                // GetCharCount sizes the array for this chunk plus any bytes the decoder holds
                // from the previous read; GetChars returns how many characters it produced, and
                // only those are appended.
                var chars = new char[info.Decoder.GetCharCount(info.Buffer, 0, bytesRead)];
                info.StringBuilder.Append(chars, 0, info.Decoder.GetChars(info.Buffer, 0, bytesRead, chars, 0));

                // A message longer than one buffer arrives over several reads into the same
                // BufferInfo: 1200 bytes come as 512, 512 and 176, and only the last read sees
                // IsMessageComplete true.
                if (!_PipeStream.IsMessageComplete)
                {
                    BeginRead(info);
                }
                else
                {
                    string message = info.StringBuilder.ToString().TrimEnd('\0');
                    OnMessageReceived(message);

                    // Start reading the next message with a fresh buffer
                    BeginRead(new BufferInfo());
                }
            }
            else
            {
                // Zero bytes or a failed read means the other end closed; checked again under the
                // lock so a Stop running at the same time suppresses the event.
                if (!_IsStopping)
                {
                    lock (_LockingObject)
                    {
                        if (!_IsStopping)
                        {
                            OnDisconnected();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Releases nothing; the stream is closed and disposed only by Stop.
        /// </summary>
        public override  void Dispose()
        {
        }
        #endregion

        #region Events

        /// <summary>
        /// Overload used by SendMessageAsync: the callback runs only after EndWrite and Flush
        /// succeed, since an exception from them skips it.
        /// </summary>
        protected bool EndWriteCallBack(IAsyncResult pAsyncResult, SendMessageAsyncCallback pCallback)
        {
            EndWriteCallBack(pAsyncResult);

            if (pCallback != null)
                pCallback();

            return true;
        }

        #region Events

        public event AbstractCommunicationChannel.DisconnectedEventHandler DisconnectedEvent;
        public event AbstractCommunicationChannel.MessageReceivedEventHandler MessageReceived;

        protected virtual void OnMessageReceived(string pMessage)
        {
            if (MessageReceived != null)
                MessageReceived(this, pMessage);
        }

        protected virtual void OnDisconnected()
        {
            if (DisconnectedEvent != null)
                DisconnectedEvent(this);
        }

        #endregion

        /// <summary>
        /// Implementations connect _PipeStream and call BeginRead to start the receive loop.
        /// </summary>
        public abstract bool Start();

        #endregion
        #region Constructor

        protected AbstractNamedPipeService()
        {
        }
        #endregion
    }
}
