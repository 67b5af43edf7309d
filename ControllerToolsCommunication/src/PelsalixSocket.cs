/*
 * Wraps System.Net.Sockets.Socket so one object can be used as a real Socket and through the
 * ISocket interface. The constructors pass straight to Socket's, and the class adds no fields, so
 * all state lives in the base socket. A few static Socket members are redeclared with new as
 * instance members that forward to those static members, so they can be reached through an
 * instance. Each member in the ISocket region is an explicit one-line forward to the inherited
 * Socket member of the same name. Those forwards are reachable only through an ISocket reference,
 * while a PelsalixSocket or Socket reference sees the ordinary base API.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ControllerTools.Communication
{
    /// <summary>
    /// Deriving from Socket rather than holding one means an instance can be passed wherever a
    /// Socket is expected as well as wherever an ISocket is.
    /// </summary>
    public class PelsalixSocket : Socket, ISocket
    {
        /// <summary>
        /// Rebuilds a socket from a SocketInformation, such as the value DuplicateAndClose returns
        /// in another process; nothing beyond the base constructor runs.
        /// </summary>
        public PelsalixSocket(SocketInformation socketInformation) : base(socketInformation)
        {
        }

        /// <summary>
        /// Leaves the address family for Socket to choose, unlike the three-argument constructor
        /// below, which fixes it explicitly.
        /// </summary>
        public PelsalixSocket(SocketType socketType, ProtocolType protocolType) : base(socketType, protocolType)
        {
        }

        public PelsalixSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType) : base(addressFamily, socketType, protocolType)
        {
        }

        /// <summary>
        /// Socket.OSSupportsIPv4 is static; this instance property hides it by name and returns the
        /// same static value, so it can be read through an instance.
        /// </summary>
        public new bool OSSupportsIPv4
        {
            get { return Socket.OSSupportsIPv4; }
        }

        /// <summary>
        /// Same pattern as OSSupportsIPv4; the value describes the operating system, not the
        /// address family of this socket.
        /// </summary>
        public new bool OSSupportsIPv6
        {
            get { return Socket.OSSupportsIPv6; }
        }

        /// <summary>
        /// Cancels a connect started by the static ConnectAsync with the same event args; it does
        /// not touch this instance's own connection.
        /// </summary>
        public new void CancelConnectAsync(SocketAsyncEventArgs e)
        {
            Socket.CancelConnectAsync(e);
        }

        /// <summary>
        /// Forwards to the static Socket.ConnectAsync, which creates its own socket for the
        /// connection and exposes it through e.ConnectSocket, not through this instance. It returns
        /// true when the operation is pending and e.Completed will fire, and false when it finished
        /// synchronously.
        /// </summary>
        public new bool ConnectAsync(SocketType socketType, ProtocolType protocolType, SocketAsyncEventArgs e)
        {
            return Socket.ConnectAsync(socketType, protocolType, e);
        }

        /// <summary>
        /// Forwards to the static Socket.Select, which filters each list in place so that on return
        /// it holds only the sockets ready for that check; microSeconds of -1 waits indefinitely.
        /// The lists may hold any sockets, not just this one.
        /// </summary>
        public new void Select(IList checkRead, IList checkWrite, IList checkError, int microSeconds)
        {
            Socket.Select(checkRead, checkWrite, checkError, microSeconds);
        }

        #region ISocket
        /// <summary>
        /// The writable properties in this region read and write the base socket in both
        /// directions, so a value set through ISocket is seen through Socket and the reverse.
        /// </summary>
        AddressFamily ISocket.AddressFamily => AddressFamily;
        int ISocket.Available => Available;
        /// <summary>
        /// With Blocking set to false, calls such as Receive and Accept throw a SocketException
        /// with WouldBlock instead of waiting when nothing is ready.
        /// </summary>
        bool ISocket.Blocking {
            get => Blocking;
            set => Blocking = value;
        }
        bool ISocket.Connected => Connected;
        bool ISocket.DontFragment {
            get => DontFragment;
            set => DontFragment = value;
        }
        /// <summary>
        /// DualMode applies only to IPv6 sockets; Socket throws when it is set on another address
        /// family, and that exception passes straight through.
        /// </summary>
        bool ISocket.DualMode {
            get => DualMode;
            set => DualMode = value;
        }
        bool ISocket.EnableBroadcast {
            get => EnableBroadcast;
            set => EnableBroadcast = value;
        }
        bool ISocket.ExclusiveAddressUse {
            get => ExclusiveAddressUse;
            set => ExclusiveAddressUse = value;
        }
        /// <summary>
        /// The OS handle stays owned by the base socket and is no longer valid once the socket is
        /// closed.
        /// </summary>
        IntPtr ISocket.Handle => Handle;
        bool ISocket.IsBound => IsBound;
        LingerOption ISocket.LingerState {
            get => LingerState;
            set => LingerState = value;
        }
        EndPoint ISocket.LocalEndPoint => LocalEndPoint;
        bool ISocket.MulticastLoopback {
            get => MulticastLoopback;
            set => MulticastLoopback = value;
        }
        bool ISocket.NoDelay {
            get => NoDelay;
            set => NoDelay = value;
        }
        ProtocolType ISocket.ProtocolType => ProtocolType;
        int ISocket.ReceiveBufferSize {
            get => ReceiveBufferSize;
            set => ReceiveBufferSize = value;
        }
        /// <summary>
        /// ReceiveTimeout and SendTimeout are in milliseconds and affect only synchronous calls; 0
        /// or -1 means wait indefinitely.
        /// </summary>
        int ISocket.ReceiveTimeout {
            get => ReceiveTimeout;
            set => ReceiveTimeout = value;
        }
        EndPoint ISocket.RemoteEndPoint => RemoteEndPoint;
        int ISocket.SendBufferSize {
            get => SendBufferSize;
            set => SendBufferSize = value;
        }
        int ISocket.SendTimeout {
            get => SendTimeout;
            set => SendTimeout = value;
        }
        SocketType ISocket.SocketType => SocketType;
        short ISocket.Ttl {
            get => Ttl;
            set => Ttl = value;
        }
        bool ISocket.UseOnlyOverlappedIO {
            get => UseOnlyOverlappedIO;
            set => UseOnlyOverlappedIO = value;
        }

        /// <summary>
        /// Accept and the EndAccept overloads are declared to return Socket, so a caller going
        /// through ISocket gets the accepted connection as a plain Socket rather than an ISocket.
        /// </summary>
        Socket ISocket.Accept() => Accept();
        /// <summary>
        /// Like the other Async methods here, returns true when the operation is pending and
        /// e.Completed will fire, and false when it finished synchronously, in which case Completed
        /// is not raised and the result must be read from e at once.
        /// </summary>
        bool ISocket.AcceptAsync(SocketAsyncEventArgs e) => AcceptAsync(e);
        IAsyncResult ISocket.BeginAccept(AsyncCallback callback, object state) => BeginAccept(callback, state);
        /// <summary>
        /// receiveSize asks Socket to read the first block of data together with the accept; the
        /// EndAccept overloads with out buffer hand that data back.
        /// </summary>
        IAsyncResult ISocket.BeginAccept(int receiveSize, AsyncCallback callback, object state) => BeginAccept(receiveSize, callback, state);
        /// <summary>
        /// acceptSocket is passed through so the accepted connection can use an existing unbound
        /// socket; null lets Socket create a new one.
        /// </summary>
        IAsyncResult ISocket.BeginAccept(Socket acceptSocket, int receiveSize, AsyncCallback callback, object state) =>
            BeginAccept(acceptSocket, receiveSize, callback, state);
        /// <summary>
        /// Each Begin call must be paired with the matching End call on the IAsyncResult it
        /// returns, and that End call rethrows any error raised by the operation.
        /// </summary>
        IAsyncResult ISocket.BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state) => BeginConnect(remoteEP, callback, state);
        IAsyncResult ISocket.BeginConnect(IPAddress address, int port, AsyncCallback requestCallback, object state) =>
            BeginConnect(address, port, requestCallback, state);

        IAsyncResult ISocket.BeginConnect(IPAddress[] addresses, int port, AsyncCallback requestCallback, object state) =>
            BeginConnect(addresses, port, requestCallback, state);

        IAsyncResult ISocket.BeginConnect(string host, int port, AsyncCallback requestCallback, object state) =>
            BeginConnect(host, port, requestCallback, state);

        /// <summary>
        /// reuseSocket set to true lets the socket be used for a later connect once EndDisconnect
        /// has run.
        /// </summary>
        IAsyncResult ISocket.BeginDisconnect(bool reuseSocket, AsyncCallback callback, object state) =>
            BeginDisconnect(reuseSocket, callback, state);

        IAsyncResult ISocket.BeginReceive(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags, AsyncCallback callback,
            object state) => BeginReceive(buffers, socketFlags, callback, state);

        /// <summary>
        /// The overloads with out SocketError report failures through errorCode instead of
        /// throwing, and the out value is forwarded straight to the caller.
        /// </summary>
        IAsyncResult ISocket.BeginReceive(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags,
            out SocketError errorCode, AsyncCallback callback, object state) => BeginReceive(buffers, socketFlags, out errorCode, callback,
            state);

        IAsyncResult ISocket.BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback,
            object state) => BeginReceive(buffer, offset, size, socketFlags, callback, state);

        IAsyncResult ISocket.BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, out SocketError errorCode,
            AsyncCallback callback, object state) => BeginReceive(buffer, offset, size, socketFlags, out errorCode, callback, state);

        /// <summary>
        /// remoteEP is passed by ref so the endpoint value Socket works with reaches the caller;
        /// the actual sender is read back through EndReceiveFrom's ref endPoint.
        /// </summary>
        IAsyncResult ISocket.BeginReceiveFrom(byte[] buffer, int offset, int size, SocketFlags socketFlags, ref EndPoint remoteEP,
            AsyncCallback callback, object state) => BeginReceiveFrom(buffer, offset, size, socketFlags, ref remoteEP, callback, state);

        IAsyncResult ISocket.BeginReceiveMessageFrom(byte[] buffer, int offset, int size, SocketFlags socketFlags, ref EndPoint remoteEP,
            AsyncCallback callback, object state) => BeginReceiveMessageFrom(buffer, offset, size, socketFlags, ref remoteEP, callback, state);

        IAsyncResult ISocket.BeginSend(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags, AsyncCallback callback, object state) =>
            BeginSend(buffers, socketFlags, callback, state);

        IAsyncResult ISocket.BeginSend(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags, out SocketError errorCode, AsyncCallback
            callback, object state) => BeginSend(buffers, socketFlags, out errorCode, callback, state);

        IAsyncResult ISocket.BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state) =>
            BeginSend(buffer, offset, size, socketFlags, callback, state);

        IAsyncResult ISocket.BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, out SocketError errorCode,
            AsyncCallback callback,
            object state) => BeginSend(buffer, offset, size, socketFlags, out errorCode, callback, state);

        IAsyncResult ISocket.BeginSendFile(string fileName, AsyncCallback callback, object state) => BeginSendFile(fileName, callback, state);

        IAsyncResult ISocket.BeginSendFile(string fileName, byte[] preBuffer, byte[] postBuffer, TransmitFileOptions flags, AsyncCallback
            callback, object state) => BeginSendFile(fileName, preBuffer, postBuffer, flags, callback, state);

        IAsyncResult ISocket.BeginSendTo(byte[] buffer, int offset, int size, SocketFlags socketFlags, EndPoint remoteEP, AsyncCallback
            callback,
            object state) => BeginSendTo(buffer, offset, size, socketFlags, remoteEP, callback, state);

        void ISocket.Bind(EndPoint localEP) => Bind(localEP);
        /// <summary>
        /// Close releases the base socket; Close(timeout) first waits up to timeout seconds for
        /// queued data to be sent.
        /// </summary>
        void ISocket.Close() => Close();
        void ISocket.Close(int timeout) => Close(timeout);
        void ISocket.Connect(EndPoint remoteEP) => Connect(remoteEP);
        void ISocket.Connect(IPAddress address, int port) => Connect(address, port);
        void ISocket.Connect(IPAddress[] addresses, int port) => Connect(addresses, port);
        void ISocket.Connect(string host, int port) => Connect(host, port);
        /// <summary>
        /// base binds this to Socket's instance ConnectAsync taking only the event args, keeping it
        /// apart from the static three-argument wrapper declared above with new.
        /// </summary>
        bool ISocket.ConnectAsync(SocketAsyncEventArgs e) => base.ConnectAsync(e);
        void ISocket.Disconnect(bool reuseSocket) => Disconnect(reuseSocket);
        bool ISocket.DisconnectAsync(SocketAsyncEventArgs e) => DisconnectAsync(e);
        /// <summary>
        /// Returns what another process needs to rebuild the socket, for example through the
        /// SocketInformation constructor above, and closes this one, which is unusable afterwards.
        /// </summary>
        SocketInformation ISocket.DuplicateAndClose(int targetProcessId) => DuplicateAndClose(targetProcessId);
        Socket ISocket.EndAccept(IAsyncResult asyncResult) => EndAccept(asyncResult);
        /// <summary>
        /// buffer receives the data read with the accept when a BeginAccept overload with
        /// receiveSize was used; bytesTransferred tells how much of it is valid.
        /// </summary>
        Socket ISocket.EndAccept(out byte[] buffer, IAsyncResult asyncResult) => EndAccept(out buffer, asyncResult);
        Socket ISocket.EndAccept(out byte[] buffer, out int bytesTransferred, IAsyncResult asyncResult) =>
            EndAccept(out buffer, out bytesTransferred, asyncResult);

        void ISocket.EndConnect(IAsyncResult asyncResult) => EndConnect(asyncResult);
        void ISocket.EndDisconnect(IAsyncResult asyncResult) => EndDisconnect(asyncResult);
        /// <summary>
        /// EndReceive, like Receive, returns 0 when the remote side has shut down a
        /// connection-oriented socket.
        /// </summary>
        int ISocket.EndReceive(IAsyncResult asyncResult) => EndReceive(asyncResult);
        int ISocket.EndReceive(IAsyncResult asyncResult, out SocketError errorCode) => EndReceive(asyncResult, out errorCode);
        int ISocket.EndReceiveFrom(IAsyncResult asyncResult, ref EndPoint endPoint) => EndReceiveFrom(asyncResult, ref endPoint);
        /// <summary>
        /// Besides the byte count, this returns the received flags and the sender through the ref
        /// parameters and details of the received packet through ipPacketInformation.
        /// </summary>
        int ISocket.EndReceiveMessageFrom(IAsyncResult asyncResult, ref SocketFlags socketFlags, ref EndPoint endPoint,
            out IPPacketInformation ipPacketInformation) => EndReceiveMessageFrom(asyncResult, ref socketFlags, ref endPoint,
            out ipPacketInformation);

        int ISocket.EndSend(IAsyncResult asyncResult) => EndSend(asyncResult);
        int ISocket.EndSend(IAsyncResult asyncResult, out SocketError errorCode) => EndSend(asyncResult, out errorCode);
        void ISocket.EndSendFile(IAsyncResult asyncResult) => EndSendFile(asyncResult);
        int ISocket.EndSendTo(IAsyncResult asyncResult) => EndSendTo(asyncResult);
        /// <summary>
        /// The three overloads return the option boxed, fill a caller-supplied buffer, or return a
        /// new array of optionLength bytes.
        /// </summary>
        object ISocket.GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName) => GetSocketOption(optionLevel, optionName);

        void ISocket.GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue) =>
            GetSocketOption(optionLevel, optionName, optionValue);

        byte[] ISocket.GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionLength) =>
            GetSocketOption(optionLevel, optionName, optionLength);

        /// <summary>
        /// Returns the number of bytes Socket wrote into optionOutValue.
        /// </summary>
        int ISocket.IOControl(int ioControlCode, byte[] optionInValue, byte[] optionOutValue) =>
            IOControl(ioControlCode, optionInValue, optionOutValue);

        int ISocket.IOControl(IOControlCode ioControlCode, byte[] optionInValue, byte[] optionOutValue) =>
            IOControl(ioControlCode, optionInValue, optionOutValue);

        void ISocket.Listen(int backlog) => Listen(backlog);
        /// <summary>
        /// microSeconds of -1 waits indefinitely; mode selects whether read, write or error
        /// readiness is checked.
        /// </summary>
        bool ISocket.Poll(int microSeconds, SelectMode mode) => Poll(microSeconds, mode);
        /// <summary>
        /// The overloads without an offset start writing at index 0 of buffer; size, where given,
        /// caps how many bytes may be written.
        /// </summary>
        int ISocket.Receive(byte[] buffer) => Receive(buffer);
        int ISocket.Receive(IList<ArraySegment<byte>> buffers) => Receive(buffers);
        int ISocket.Receive(byte[] buffer, SocketFlags socketFlags) => Receive(buffer, socketFlags);
        int ISocket.Receive(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags) => Receive(buffers, socketFlags);
        int ISocket.Receive(byte[] buffer, int size, SocketFlags socketFlags) => Receive(buffer, size, socketFlags);
        int ISocket.Receive(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags, out SocketError errorCode) =>
            Receive(buffers, socketFlags, out errorCode);
        int ISocket.Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags) => Receive(buffer, offset, size, socketFlags);

        int ISocket.Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags, out SocketError errorCode) =>
            Receive(buffer, offset, size, socketFlags, out errorCode);

        bool ISocket.ReceiveAsync(SocketAsyncEventArgs e) => ReceiveAsync(e);
        int ISocket.ReceiveFrom(byte[] buffer, ref EndPoint remoteEP) => ReceiveFrom(buffer, ref remoteEP);
        int ISocket.ReceiveFrom(byte[] buffer, SocketFlags socketFlags, ref EndPoint remoteEP) => ReceiveFrom(buffer, socketFlags, ref remoteEP);

        int ISocket.ReceiveFrom(byte[] buffer, int size, SocketFlags socketFlags, ref EndPoint remoteEP) =>
            ReceiveFrom(buffer, size, socketFlags, ref remoteEP);

        int ISocket.ReceiveFrom(byte[] buffer, int offset, int size, SocketFlags socketFlags, ref EndPoint remoteEP) =>
            ReceiveFrom(buffer, offset, size, socketFlags, ref remoteEP);

        bool ISocket.ReceiveFromAsync(SocketAsyncEventArgs e) => ReceiveFromAsync(e);

        int ISocket.ReceiveMessageFrom(byte[] buffer, int offset, int size, ref SocketFlags socketFlags, ref EndPoint remoteEP,
            out IPPacketInformation ipPacketInformation) => ReceiveMessageFrom(buffer, offset, size, ref socketFlags, ref remoteEP,
            out ipPacketInformation);

        bool ISocket.ReceiveMessageFromAsync(SocketAsyncEventArgs e) => ReceiveMessageFromAsync(e);
        /// <summary>
        /// Send returns the number of bytes Socket accepted for sending, which callers compare with
        /// the count they asked to send.
        /// </summary>
        int ISocket.Send(byte[] buffer) => Send(buffer);
        int ISocket.Send(IList<ArraySegment<byte>> buffers) => Send(buffers);
        int ISocket.Send(byte[] buffer, SocketFlags socketFlags) => Send(buffer, socketFlags);
        int ISocket.Send(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags) => Send(buffers, socketFlags);
        int ISocket.Send(byte[] buffer, int size, SocketFlags socketFlags) => Send(buffer, size, socketFlags);

        int ISocket.Send(IList<ArraySegment<byte>> buffers, SocketFlags socketFlags, out SocketError errorCode) =>
            Send(buffers, socketFlags, out errorCode);

        int ISocket.Send(byte[] buffer, int offset, int size, SocketFlags socketFlags) => Send(buffer, offset, size, socketFlags);

        int ISocket.Send(byte[] buffer, int offset, int size, SocketFlags socketFlags, out SocketError errorCode) =>
            Send(buffer, offset, size, socketFlags, out errorCode);

        bool ISocket.SendAsync(SocketAsyncEventArgs e) => SendAsync(e);

        void ISocket.SendFile(string fileName) => SendFile(fileName);

        void ISocket.SendFile(string fileName, byte[] preBuffer, byte[] postBuffer, TransmitFileOptions flags) => SendFile(fileName, preBuffer,
            postBuffer,
            flags);

        bool ISocket.SendPacketsAsync(SocketAsyncEventArgs e) => SendPacketsAsync(e);
        /// <summary>
        /// SendTo names its destination on each call, so it suits connectionless sockets that have
        /// no connected remote endpoint.
        /// </summary>
        int ISocket.SendTo(byte[] buffer, EndPoint remoteEP) => SendTo(buffer, remoteEP);
        int ISocket.SendTo(byte[] buffer, SocketFlags socketFlags, EndPoint remoteEP) => SendTo(buffer, socketFlags, remoteEP);
        int ISocket.SendTo(byte[] buffer, int size, SocketFlags socketFlags, EndPoint remoteEP) => SendTo(buffer, size, socketFlags, remoteEP);

        int ISocket.SendTo(byte[] buffer, int offset, int size, SocketFlags socketFlags, EndPoint remoteEP) =>
            SendTo(buffer, offset, size, socketFlags, remoteEP);

        bool ISocket.SendToAsync(SocketAsyncEventArgs e) => SendToAsync(e);
        void ISocket.SetIPProtectionLevel(IPProtectionLevel level) => SetIPProtectionLevel(level);

        /// <summary>
        /// The overloads differ only in the type of the option value; the object one covers
        /// structured values such as LingerOption.
        /// </summary>
        void ISocket.SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool optionValue) =>
            SetSocketOption(optionLevel, optionName, optionValue);

        void ISocket.SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue) =>
            SetSocketOption(optionLevel, optionName, optionValue);

        void ISocket.SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue) =>
            SetSocketOption(optionLevel, optionName, optionValue);

        void ISocket.SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, object optionValue) =>
            SetSocketOption(optionLevel, optionName, optionValue);

        /// <summary>
        /// Shutdown stops sending, receiving or both without releasing the socket, so Close is
        /// still needed afterwards.
        /// </summary>
        void ISocket.Shutdown(SocketShutdown how) => Shutdown(how);

        #endregion
    }
}
