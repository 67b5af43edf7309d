/*
 * Owns one RP1210 data link adapter in J1939 mode and routes its traffic to per-address
 * connections. Start installs the polling target and launches two long-running tasks: the dispatch
 * task installs the message handler and sets _dispatcherStarted, and the receiver task waits for
 * that flag, picks and connects a driver, configures its filters, then reads messages in a loop
 * and hands each one to the handler. The handler passes address-claim messages to the J1939
 * enumerator while it polls and stores the connections it returns by source address; EF00 messages
 * from those addresses become packets for their connection. Writes and the start of enumeration
 * share _lock.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ControllerTools.Common.Device;
using NLog;
using rp1210;

namespace ControllerTools.Communication
{
  public class J1939DeviceConnectionManager : IDeviceConnectionManager
  {
    private static readonly Logger Log = LogManager.GetLogger("J1939DeviceConnectionManager");
    /// <summary>
    /// Driver names from the RP1210 scan; filled on the first receiver run and reused after that.
    /// </summary>
    private List<string> _rp1210Devices;
    /// <summary>
    /// Index of the driver in use; SetupAdapter reads the driver name through it.
    /// </summary>
    private int _rp1210DeviceIndex;
    private IDeviceRepository _deviceRepository;
    private Task _receiverTask;
    private CancellationTokenSource _receiverTaskCancellation;
    private Task _dispatchTask;
    private CancellationTokenSource _dispatchTaskCancellation;
    private RP121032 _dlaConnection;
    private bool _dispatcherStarted;
    private Action<J1939Message> _messageHandler;
    private J1939DeviceEnumerator _deviceEnumeratorService;
    private const string VanscoDataLinkAdapterName = "VE121032";
    /// <summary>
    /// Connections keyed by J1939 source address; written by the handler from enumerator results
    /// and read when EF00 messages arrive.
    /// </summary>
    private Dictionary<short, IDeviceConnection> _j1939Connections;
    /// <summary>
    /// Copied from the driver info once the adapter is created; TranslateDateTime scales adapter
    /// timestamps by it.
    /// </summary>
    private int _timestampWeight;
    /// <summary>
    /// Serialises adapter writes with the start of an enumeration pass.
    /// </summary>
    private readonly object _lock = new object();

    public J1939DeviceConnectionManager()
    {
      _j1939Connections = new Dictionary<short, IDeviceConnection>();
    }

    public IDeviceEnumeratorService Enumerator
    {
      get { return _deviceEnumeratorService; }
    }

    public IDeviceConnection Connect(ConnectionParameters parameters)
    {
      var j1939Parameters = parameters as J1939ConnectionParameters;
      if (j1939Parameters == null)
      {
        throw new ArgumentException("Invalid type of connection parameters", "parameters");
      }

      // Even valid parameters return null; this manager's connections are the ones the enumerator
      // returns to the message handler.
      return null;
    }

    public DateTime TranslateDateTime(uint timestamp)
    {
      // Ticks are 100 ns, so timestamp times weight is taken as microseconds: timestamp 2000 with
      // weight 1000 gives 20,000,000 ticks, two seconds after DateTime.MinValue.
      var ticks = timestamp*_timestampWeight*10L;
      return new DateTime(ticks);
    }

    private bool ExecuteDevicePolling()
    {
      // Polling does nothing until Start has set an enumerator and the receiver task has created
      // the adapter connection.
      if (_deviceEnumeratorService == null)
      {
        return false;
      }

      if (_dlaConnection == null)
      {
        return false;
      }

      lock (_lock)
      {
        _deviceEnumeratorService.StartEnumeration();
      }

      return true;
    }

    public void Start(ConnectionManagerInitParameters parameters)
    {
      var initParameters = parameters as J1939ConnectionManagerInitParameters;
      if (initParameters == null)
      {
        throw new ArgumentException("Expected instance of J1939ConnectionManagerInitParameters", "parameters");
      }

      _deviceRepository = parameters.DeviceRepository;
      _deviceEnumeratorService = initParameters.DeviceEnumerator as J1939DeviceEnumerator;

      // From here the execution model's target is ExecuteDevicePolling, which starts an
      // enumeration pass each time it runs.
      initParameters.DevicePollingExecutionModel.Target = ExecuteDevicePolling;

      _dispatchTaskCancellation = new CancellationTokenSource();
      // The dispatch task starts first; the receiver task spins until the handler has been
      // installed.
      _dispatchTask = Task.Factory.StartNew(() => DispatchTaskProcedure(_dispatchTaskCancellation.Token), TaskCreationOptions.LongRunning);
      _receiverTaskCancellation = new CancellationTokenSource();
      _receiverTask = Task.Factory.StartNew(() => ReceiverTaskProcedure(_receiverTaskCancellation.Token), TaskCreationOptions.LongRunning);
    }

    private void DispatchTaskProcedure(CancellationToken token)
    {
      // Each message is dispatched on the receiver thread as it is read, one at a time and in the
      // order the messages arrived.
      _messageHandler = message =>
      {
        // Address-claim replies are forwarded only while the enumerator is polling; existing is
        // null when no connection has this source address yet.
        if (message.PGN == J1939.J1939ClaimAddressMessagePgn && message.dataLength > 0)
        {
          if (_deviceEnumeratorService.IsPolling)
          {
            Log.Debug("Forward the data to the connection enumerator");
            IDeviceConnection existing;
            _j1939Connections.TryGetValue(message.SourceAddress, out existing);
            existing = _deviceEnumeratorService.ReceiveMessage(this, message, existing);
            // A null result leaves any stored connection for that address in place.
            if (existing != null)
            {
              _j1939Connections[message.SourceAddress] = existing;
            }
          }
        }
        else if (message.PGN == J1939.J1939Ef00MessagePgn && message.dataLength > 0)
        {
          IDeviceConnection existing;
          if (_j1939Connections.TryGetValue(message.SourceAddress, out existing))
          {
            var receivedPacket = new ReceivedPacket();
            // The marker byte must come first; any other EF00 message is dropped.
            if (message.data[0] != J1939Connection.J1939PelsalixProprietaryMessageIdentifierByte)
            {
              return;
            }
            // Bytes after the marker form the packet: a message with 5 data bytes appends bytes 1
            // to 4.
            for (int i = 1; i < message.dataLength; i++)
            {
              receivedPacket.Packet.Append(message.data[i]);
            }

            // The packet is delivered even when incomplete; only a complete one is marked with
            // ReceiveComplete.
            if (receivedPacket.Packet.IsComplete)
            {
              Log.Debug("EF00 received a complete message");
              receivedPacket.ReceiveComplete();
            }

            existing.ReceivePacket(receivedPacket);
            // While polling, any EF00 reply also tells the enumerator that this connection
            // answered.
            if (_deviceEnumeratorService.IsPolling)
            {
              _deviceEnumeratorService.ReceivedPollingResponse(existing);
            }
          }
          else
          {
            Log.Debug("Message from J1939 SA " + message.SourceAddress + " ignored");
          }
        }
      };
      // Releases the receiver's wait; _messageHandler is already set at this point.
      _dispatcherStarted = true;
      // Once the handler is installed, this task has nothing left to do and ends.
      if (token.IsCancellationRequested)
      {
        token.ThrowIfCancellationRequested();
      }
    }

    private bool SetupAdapter()
    {
      var ret = true;
      // Setting every filter to discard first means only the filters added below let messages
      // through.
      string commandResult = _dlaConnection.RP1210_SendCommand(RP1210_Commands.RP1210_Set_All_Filters_States_to_Discard, new StringBuilder(""), 0);
      // Null counts as success here; any other text is an error, which is logged and counted while
      // the remaining commands still run.
      if (commandResult != null)
      {
        Log.Error("RP1210_Set_All_Filters_States_to_Discard failed: " + commandResult);
        ret = false;
      }
      else
      {
        Log.Debug("RP1210_Set_All_Filters_States_to_Discard completed");
      }
      // The EE00 address-claim filter is skipped when the preferred named adapter is in use.
      if (_rp1210Devices[_rp1210DeviceIndex] != VanscoDataLinkAdapterName)
      {
        commandResult = _dlaConnection.RP1210_SendCommand(RP1210_Commands.RP1210_Set_Message_Filtering_For_J1939, new StringBuilder(Encoding.UTF7.GetString(J1939.J1939PgnEE00FilterMessage)), (short)J1939.J1939PgnEE00FilterMessage.Length);
        if (commandResult != null)
        {
          Log.Error("RP1210_Set_Message_Filtering_For_J1939 failed: " + commandResult);
          ret = false;
        }
        else
        {
          Log.Debug("RP1210_Set_Message_Filtering_For_J1939 completed");
        }
      }
      commandResult = _dlaConnection.RP1210_SendCommand(RP1210_Commands.RP1210_Set_Message_Filtering_For_J1939, new StringBuilder(Encoding.UTF7.GetString(J1939.J1939PgnEF00FilterMessage)), (short)J1939.J1939PgnEF00FilterMessage.Length);
      if (commandResult != null)
      {
        Log.Error("RP1210_Set_Message_Filtering_For_J1939 EF00 failed: " + commandResult);
        ret = false;
      }
      else
      {
        Log.Debug("RP1210_Set_Message_Filtering_For_J1939 EF00 completed");
      }
      // Protects the service tool's J1939 address using the name in J1939NameMessage.
      commandResult = _dlaConnection.RP1210_SendCommand(RP1210_Commands.RP1210_Protect_J1939_Address, new StringBuilder(Encoding.UTF7.GetString(J1939.J1939NameMessage)), (short)J1939.J1939NameMessage.Length);
      if (commandResult != null)
      {
        Log.Error("RP1210_Protect_J1939_Address failed: " + commandResult);
        ret = false;
      }
      else
      {
        Log.Debug("RP1210_Protect_J1939_Address completed");
      }
      // True only when every command above succeeded.
      return ret;
    }

    private void ReceiverTaskProcedure(CancellationToken token)
    {
      // Busy-waits in 1 ms steps until the dispatch task has set _messageHandler.
      while (!_dispatcherStarted)
      {
        Thread.Sleep(1);
      }
      if (token.IsCancellationRequested)
      {
        Log.Debug("Receiver task cancelled before starting");
        token.ThrowIfCancellationRequested();
      } 

      if (_rp1210Devices == null)
      {
        Log.Debug("Scaning for RP1210 driver instances");
        _rp1210Devices = RP121032.ScanForDrivers();
      }
      // With no RP1210 driver the task ends quietly and no messages are ever read.
      if (_rp1210Devices == null || _rp1210Devices.Count == 0)
      {
        return;
      }

      // The named adapter is preferred when it is installed; otherwise the first driver found is
      // used.
      if (_rp1210Devices.Contains(VanscoDataLinkAdapterName))
      {
        Log.Debug("Auto-selecting Vansco DLA");
        _rp1210DeviceIndex = _rp1210Devices.IndexOf(VanscoDataLinkAdapterName);
        _dlaConnection = new RP121032(VanscoDataLinkAdapterName);
      }
      else
      {
        _rp1210DeviceIndex = 0;
        _dlaConnection = new RP121032(_rp1210Devices[0]);
      }
      _timestampWeight = _dlaConnection.DriverInfo.TimestampWeight;
      // The J1939 client must connect before SetupAdapter can configure filters; on any failure
      // the task ends without reading.
      string commandResult = _dlaConnection.RP1210_ClientConnect(1, new StringBuilder("J1939"), 0x4000, 0x4000, 0);
      if (commandResult != null)
      {
        Log.Error("RP1210_ClientConnect failed: " + commandResult);
        return;
      }

      Log.Debug("RP1210_ClientConnect completed");

      if (!SetupAdapter())
      {
        return;
      }
      Log.Info("J1939 Data Link Adapter configuration completed");
      while (true)
      {
        // Cancellation by Stop surfaces here as an exception that ends the task.
        token.ThrowIfCancellationRequested();
        byte[] buffer = _dlaConnection.RP1210_ReadMessage(1);

        // A null buffer means nothing was read on this call; the loop simply reads again.
        if (buffer != null)
        {
          var message = RP121032.DecodeJ1939Message(buffer);
          Log.Info("RP1210_ReadMessage - received a J1939 message");
          if (_messageHandler != null)
          {
            _messageHandler(message);
          }
        }
      }
    }

    public void Stop()
    {
      // Only the receiver is cancelled; the dispatch task has already finished after installing
      // the handler.
      if (_receiverTaskCancellation != null)
      {
        _receiverTaskCancellation.Cancel();
      }
    }

    public bool IsAvailable()
    {
      bool ret = false;
      // Queries WMI for all Plug and Play entities and returns true if any device id contains the
      // hardware id below; every instance is checked.
      var manager = new ManagementClass("Win32_PnPEntity");
      var instances = manager.GetInstances();
      foreach (var instance in instances)
      {
        if (instance["deviceId"].ToString().Contains("VID_14EC&PID_7790"))
        {
          ret = true;
        }
      }

      return ret;
    }
    public bool Write(byte[] message)
    {
      var success = false;
      lock (_lock)
      {
        // Holding _lock keeps a write from overlapping another write or the start of an
        // enumeration pass.
        var result = _dlaConnection.RP1210_SendMessage(message, (short) message.Length, 0, 1);
        if (result != RP1210_Returns.NO_ERRORS)
        {
          Log.Error("RP1210_SendMessage failed: " + result);
        }
        else
        {
          Log.Debug("RP1210_SendMessage - transmission completed");
          success = true;
        }
      }
      return success;
    }

    public bool Write(byte[] message, int messageLength)
    {
      var success = false;
      lock (_lock)
      {
        // Only the first messageLength bytes of message are sent.
        var result = _dlaConnection.RP1210_SendMessage(message, (short) messageLength, 0, 1);
        if (result != RP1210_Returns.NO_ERRORS)
        {
          Log.Error("RP1210_SendMessage failed: " + result);
        }
        else
        {
          Log.Debug("RP1210_SendMessage - transmission completed");
          success = true;
        }
      }
      return success;
    }

    public void Dispose()
    {
      // The reference is cleared, so ExecuteDevicePolling returns false afterwards.
      if (_dlaConnection != null)
      {
        _dlaConnection.Dispose();
        _dlaConnection = null;
      }
    }
  }
}
