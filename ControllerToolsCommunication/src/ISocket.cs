/*
 * Declares members of System.Net.Sockets.Socket with the same names and signatures. Code written
 * against it calls the members exactly as it would call them on a Socket. It holds no state and
 * needs no order of calls beyond what Socket itself requires, such as connecting a stream socket
 * before Send and Receive. The interface does not extend IDisposable, so a socket is released
 * through Close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ControllerTools.Communication
{
    /// <summary>
    /// The socket operations a connection uses, so that a connection can run over
    /// <see cref="PelsalixSocket"/> or any other implementation.
    /// </summary>
    public interface ISocket
    {
        /// <summary>
        /// On Socket these five members are static. Here they are instance members, so a caller
        /// reaches them through an ISocket.
        /// </summary>
        bool OSSupportsIPv4 { get; }
        bool OSSupportsIPv6 { get; }
        void CancelConnectAsync(SocketAsyncEventArgs e);
        bool ConnectAsync(SocketType socketType, ProtocolType protocolType, SocketAsyncEventArgs e);
        /// <summary>
        /// As with Socket.Select, the three lists are cut down to the sockets that are ready, and
        /// -1 microseconds waits without limit.
        /// </summary>
        void Select(IList checkRead, IList checkWrite, IList checkError, int microSeconds);
        AddressFamily AddressFamily { get; }
        int Available { get; }
        bool Blocking { get; set; }
        /// <summary>
        /// Connected reflects the state as of the last I/O operation, not the live link.
        /// </summary>
        bool Connected { get; }
        bool DontFragment { get; set; }
        /// <summary>
        /// DualMode applies only to an IPv6 socket.
        /// </summary>
        bool DualMode { get; set; }
        bool EnableBroadcast { get; set; }
        bool ExclusiveAddressUse { get; set; }
        IntPtr Handle { get; }
        bool IsBound { get; }
        LingerOption LingerState { get; set; }
        EndPoint LocalEndPoint { get; }
        bool MulticastLoopback { get; set; }
        bool NoDelay { get; set; }
        ProtocolType ProtocolType { get; }
        int ReceiveBufferSize { get; set; }
        /// <summary>
        /// Milliseconds; 0 or -1 means no timeout, and it applies only to blocking Receive calls.
        /// </summary>
        int ReceiveTimeout { get; set; }
        EndPoint RemoteEndPoint { get; }
        int SendBufferSize { get; set; }
        int SendTimeout { get; set; }
        SocketType SocketType { get; }
        short Ttl { get; set; }
        bool UseOnlyOverlappedIO { get; set; }
        /// <summary>
        /// An accepted connection comes back as a plain Socket, not as an ISocket, and the same
        /// holds for each EndAccept.
        /// </summary>
        Socket Accept();
        bool AcceptAsync(SocketAsyncEventArgs e);
        /// <summary>
        /// Each Begin call's IAsyncResult must be handed to the matching End method, which returns
        /// the result or throws the operation's error.
        /// </summary>
        IAsyncResult BeginAccept(AsyncCallback callback, object state);
        IAsyncResult BeginAccept(int receiveSize, AsyncCallback callback, object state);
        IAsyncResult BeginAccept(Socket acceptSocket, int receiveSize, AsyncCallback callback, object state);
        IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state);
        IAsyncResult BeginConnect(IPAddress address, int port, AsyncCallback requestCallback, object state);
        IAsyncResult BeginConnect(IPAddress[] addresses, int port, AsyncCallback requestCallback, object state);
        IAsyncResult BeginConnect(string host, int port, AsyncCallback requestCallback, object state);
        IAsyncResult BeginDisconnect(bool reuseSocket, AsyncCallback callback, object state);
        IAsyncResult BeginReceive(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags, AsyncCallback callback, object state);
        /// <summary>
        /// Overloads with an out SocketError report socket errors through errorCode rather than by
        /// throwing a SocketException.
        /// </summary>
        IAsyncResult BeginReceive(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags, out SocketError errorCode, AsyncCallback callback, object state);
        IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);
        IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, out SocketError errorCode, AsyncCallback callback, object state);
        IAsyncResult BeginReceiveFrom(byte[] buffer, int offset, int size, SocketFlags socketFlags, ref EndPoint remoteEP, AsyncCallback callback, object state);
        IAsyncResult BeginReceiveMessageFrom(byte[] buffer, int offset, int size, SocketFlags socketFlags, ref EndPoint remoteEP, AsyncCallback callback, object state);
        IAsyncResult BeginSend(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags, AsyncCallback callback, object state);
        IAsyncResult BeginSend(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags, out SocketError errorCode, AsyncCallback callback, object state);
        IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);
        IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, out SocketError errorCode, AsyncCallback callback, object state);
        IAsyncResult BeginSendFile(string fileName, AsyncCallback callback, object state);
        IAsyncResult BeginSendFile(string fileName, byte[] preBuffer, byte[] postBuffer, TransmitFileOptions flags, AsyncCallback callback, object state);
        IAsyncResult BeginSendTo(byte[] buffer, int offset, int size, SocketFlags socketFlags, EndPoint remoteEP, AsyncCallback callback, object state);
        void Bind(EndPoint localEP);
        void Close();
        /// <summary>
        /// The timeout is in seconds: the time given to send queued data before the socket closes.
        /// </summary>
        void Close(int timeout);
        void Connect(EndPoint remoteEP);
        void Connect(IPAddress address, int port);
        void Connect(IPAddress[] addresses, int port);
        void Connect(string host, int port);
        /// <summary>
        /// As with the other Async methods taking SocketAsyncEventArgs, true means the operation is
        /// pending and e.Completed will be raised. False means it finished at once and Completed is
        /// not raised, so the caller must read the result from e itself.
        /// </summary>
        bool ConnectAsync(SocketAsyncEventArgs e);
        void Disconnect(bool reuseSocket);
        bool DisconnectAsync(SocketAsyncEventArgs e);
        SocketInformation DuplicateAndClose(int targetProcessId);
        Socket EndAccept(IAsyncResult asyncResult);
        Socket EndAccept(out byte[] buffer, IAsyncResult asyncResult);
        Socket EndAccept(out byte[] buffer, out int bytesTransferred, IAsyncResult asyncResult);
        void EndConnect(IAsyncResult asyncResult);
        void EndDisconnect(IAsyncResult asyncResult);
        /// <summary>
        /// EndReceive returns 0 when a stream peer has closed its side.
        /// </summary>
        int EndReceive(IAsyncResult asyncResult);
        int EndReceive(IAsyncResult asyncResult, out SocketError errorCode);
        int EndReceiveFrom(IAsyncResult asyncResult, ref EndPoint endPoint);
        int EndReceiveMessageFrom(IAsyncResult asyncResult, ref SocketFlags socketFlags, ref EndPoint endPoint, out IPPacketInformation ipPacketInformation);
        int EndSend(IAsyncResult asyncResult);
        int EndSend(IAsyncResult asyncResult, out SocketError errorCode);
        void EndSendFile(IAsyncResult asyncResult);
        int EndSendTo(IAsyncResult asyncResult);
        object GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName);
        void GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue);
        byte[] GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionLength);
        int IOControl(int ioControlCode, byte[] optionInValue, byte[] optionOutValue);
        int IOControl(IOControlCode ioControlCode, byte[] optionInValue, byte[] optionOutValue);
        void Listen(int backlog);
        /// <summary>
        /// With SelectRead, true also means the connection was closed or reset, in which case
        /// Available is 0.
        /// </summary>
        bool Poll(int microSeconds, SelectMode mode);
        /// <summary>
        /// While Blocking is true, Receive waits until data arrives. It returns at most the
        /// buffer's size, and returns 0 once a stream peer has shut down.
        /// </summary>
        int Receive(byte[] buffer);
        int Receive(IList<ArraySegment<byte>> buffers);
        int Receive(byte[] buffer, SocketFlags socketFlags);
        int Receive(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags);
        int Receive(byte[] buffer, int size, SocketFlags socketFlags);
        int Receive(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags, out SocketError errorCode);
        int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags);
        int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags, out SocketError errorCode);
        bool ReceiveAsync(SocketAsyncEventArgs e);
        int ReceiveFrom(byte[] buffer, ref EndPoint remoteEP);
        int ReceiveFrom(byte[] buffer, SocketFlags socketFlags, ref EndPoint remoteEP);
        int ReceiveFrom(byte[] buffer, int size, SocketFlags socketFlags, ref EndPoint remoteEP);
        int ReceiveFrom(byte[] buffer, int offset, int size, SocketFlags socketFlags, ref EndPoint remoteEP);
        bool ReceiveFromAsync(SocketAsyncEventArgs e);
        int ReceiveMessageFrom(byte[] buffer, int offset, int size, ref SocketFlags socketFlags, ref EndPoint remoteEP, out IPPacketInformation ipPacketInformation);
        bool ReceiveMessageFromAsync(SocketAsyncEventArgs e);
        /// <summary>
        /// Send returns the bytes actually taken, which in non-blocking mode may be fewer than
        /// asked for.
        /// </summary>
        int Send(byte[] buffer);
        int Send(IList<ArraySegment<byte>> buffers);
        int Send(byte[] buffer, SocketFlags socketFlags);
        int Send(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags);
        int Send(byte[] buffer, int size, SocketFlags socketFlags);
        int Send(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags, out SocketError errorCode);
        int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags);
        int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags, out SocketError errorCode);
        bool SendAsync(SocketAsyncEventArgs e);
        void SendFile(string fileName);
        void SendFile(string fileName, byte[] preBuffer, byte[] postBuffer, TransmitFileOptions flags);
        bool SendPacketsAsync(SocketAsyncEventArgs e);
        int SendTo(byte[] buffer, EndPoint remoteEP);
        int SendTo(byte[] buffer, SocketFlags socketFlags, EndPoint remoteEP);
        int SendTo(byte[] buffer, int size, SocketFlags socketFlags, EndPoint remoteEP);
        int SendTo(byte[] buffer, int offset, int size, SocketFlags socketFlags, EndPoint remoteEP);
        bool SendToAsync(SocketAsyncEventArgs e);
        void SetIPProtectionLevel(IPProtectionLevel level);
        void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool optionValue);
        void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue);
        void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue);
        void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, object optionValue);
        /// <summary>
        /// Shutdown stops sending, receiving or both but leaves the socket open; Close still has to
        /// be called.
        /// </summary>
        void Shutdown(SocketShutdown how);
    }
}
