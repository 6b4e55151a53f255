/*
 * Interface for a packet channel: sends packets, raises events for received packets and errors,
 * and starts or stops asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace FrameReceivers
{
    public interface IPacketProcessor
    {
        event EventHandler<byte[]> PacketReceived;
        event EventHandler<Exception> CommunicationError;
        /// <summary>
        /// A span cannot be stored on the heap, so implementations must use or copy the bytes
        /// before returning.
        /// </summary>
        void Send(ReadOnlySpan<byte> packet);
        Task Start();
        Task Stop();
    }
}
