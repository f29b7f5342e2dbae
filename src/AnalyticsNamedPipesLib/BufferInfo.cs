using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib
{
    public class BufferInfo
    {
        /// <summary>
        /// Public and mutable; a change affects only buffers created afterwards. BeginRead reads
        /// this size into the buffer, so it must not grow after a BufferInfo exists.
        /// </summary>
        public static int BUFFER_SIZE = 512;
        public readonly byte[] Buffer;
        public readonly StringBuilder StringBuilder;
        /// <summary>Set by the first read of a message, in the encoding the pipe uses.</summary>
        public Decoder Decoder;

        /// <summary>
        /// Initializes a new instance of the <see cref="BufferInfo"/> class.
        /// </summary>
        public BufferInfo()
        {
            Buffer = new byte[BUFFER_SIZE];
            StringBuilder = new StringBuilder();
        }
    }
}
