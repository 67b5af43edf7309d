/*
 * Sends parameter read and set requests to one device connection and blocks the calling thread
 * until a result packet arrives or a timeout passes. Each request is built by a formatter
 * addressed to connection.Address and then sent. The method then waits on receiveEvent, which
 * ConnectionOnPacketReceived sets after storing the reply in resultsPacket. Both public methods
 * share that event and field, so one request should finish before the next one starts. Status
 * steps through SendingRequest, WaitingForResult, ReadingResult and Completed so other code can
 * follow progress.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ControllerTools.Common.Device;
using ControllerTools.Common.Parameters;
using NLog;

namespace ControllerTools.Communication
{
    /// <summary>
    /// Provides the ability to get and set controller parameters.
    /// </summary>
    public class ParametersService
    {
        private static readonly Logger Log = LogManager.GetLogger("ParametersService");
        /// <summary>
        /// Timeouts are in milliseconds, as passed to ManualResetEventSlim.Wait.
        /// </summary>
        public const int DefaultReadTimeout = 5000;
        public const int DefaultSetTimeout = 10000;
        /// <summary>
        /// Starts unsignalled; the packet handler sets it on the connection's event thread, and the
        /// request methods wait on it.
        /// </summary>
        private readonly ManualResetEventSlim receiveEvent;
        private readonly IDeviceConnection connection;
        /// <summary>
        /// Last read or set result packet from this device; the handler writes it just before
        /// setting receiveEvent, and the request methods read it only after a successful wait.
        /// </summary>
        private ReceivedPacket resultsPacket;
        private System.ComponentModel.BackgroundWorker serviceBackgroundWorker;

        public enum ServiceStatus
        {
            Inactive,
            SendingRequest,
            WaitingForResult,
            ReadingResult,
            Completed
        }

        public ParametersService(IDeviceConnection connection)
        {
            this.receiveEvent = new ManualResetEventSlim();
            this.connection = connection;

            // Subscribing in the constructor lets every later request see its reply without
            // further setup.
            connection.PacketReceived += ConnectionOnPacketReceived;

            ReadTimeout = DefaultReadTimeout;
            SetTimeout = DefaultSetTimeout;
            Status = ServiceStatus.Inactive;


            serviceBackgroundWorker = new System.ComponentModel.BackgroundWorker();
            serviceBackgroundWorker.DoWork += serviceBackgroundWorker_DoWork;
        }

        private void serviceBackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {

        }

        /// <summary>
        /// Timeout for the process of receiving the read response from the Port Reader dispatched event.
        /// </summary>
        public int ReadTimeout { get; set; }

        public int SetTimeout { get; set; }
        public ServiceStatus Status { get; set; }

        /// <summary>
        /// Returns null when parameters is null, without sending anything or changing Status.
        /// Otherwise Result always holds one of Success, ParsingFailed, ReceiveTimeout or
        /// SendFailed. An empty list still sends a packet.
        /// </summary>
        public ParameterSetOperationResults SetParameters(IList<ControllerParameter> parameters)
        {
            ParameterSetOperationResults returnValue = null;
            if (parameters != null)
            {
                returnValue = new ParameterSetOperationResults();

                ParameterSetFormatter formatter = new ParameterSetFormatter();
                formatter.CreatePacket(connection.Address);

                foreach (ControllerParameter parameter in parameters)
                {
                    formatter.Add(parameter);
                }
                formatter.CompletePacket();

                // Reset comes before Send because a reply could otherwise arrive between the send
                // and the reset and be wiped out, turning a good reply into a timeout.
                receiveEvent.Reset();
                Status = ServiceStatus.SendingRequest;

                bool isSuccessful = connection.Send(formatter.Packet);

                if (isSuccessful)
                {
                    Status = ServiceStatus.WaitingForResult;

                    // Any read or set result packet wakes this wait, so a reply meant for a read can
                    // complete a set, and the other way round.
                    if (receiveEvent.Wait(SetTimeout))
                    {
                        Status = ServiceStatus.ReadingResult;
                        // Parsing starts at the beginning of the result packet; the parser
                        // advances index through the ref argument.
                        int index = 0;
                        // Result is set to Success first and downgraded below if the parser
                        // returns null.
                        returnValue.Result = ParameterSetOperationResults.ResultCode.Success;
                        returnValue.Parameters = ParameterSetParser.GetParameterResults(resultsPacket.Packet, ref index);

                        if(returnValue.Parameters == null)
                        {
                            returnValue.Result = ParameterSetOperationResults.ResultCode.ParsingFailed;
                        }
                        
                        Status = ServiceStatus.Completed;
                        
                    }
                    else
                    {
                        Log.Debug("SetParameters: Read timeout occurred");
                        returnValue.Result = ParameterSetOperationResults.ResultCode.ReceiveTimeout;
                        Status = ServiceStatus.Completed;
                        
                    }
                }
                else
                {
                    returnValue.Result = ParameterSetOperationResults.ResultCode.SendFailed;
                    Status = ServiceStatus.Completed;
                }
                
            }

            return returnValue;
        }

        /// <summary>
        /// Same flow as SetParameters, except that a timed-out request is sent once more. After the
        /// first timeout the UsbLockKey is sent and allowedRetries drops from 2 to 1, so the loop
        /// repeats. A second timeout drops it to 0 and ends the loop with ReceiveTimeout.
        /// </summary>
        public ParameterReadOperationResults ReadParameters(IList<ControllerParameter> parameters)
        {
            ParameterReadOperationResults returnValue = null;
            if (parameters != null)
            {
                returnValue = new ParameterReadOperationResults();

                ParameterReadFormatter formatter = new ParameterReadFormatter();
                formatter.CreatePacket(connection.Address);

                foreach (ControllerParameter parameter in parameters)
                {
                    formatter.Add(parameter);
                }
                formatter.CompletePacket();
                bool sendSuccessful = false;
                int allowedRetries = 2;

                do
                {
                    receiveEvent.Reset();
                    Status = ServiceStatus.SendingRequest;
                    if (connection.Send(formatter.Packet))
                    {
                        Status = ServiceStatus.WaitingForResult;
                        sendSuccessful = receiveEvent.Wait(ReadTimeout);

                        if (!sendSuccessful)
                        {
                            Log.Debug("Read timeout... Resending UsbLockKey");
                            // Whether this send succeeds does not change the flow; the request is
                            // repeated either way if retries remain.
                            connection.Send(DeviceConstants.UsbLockKey);
                        }
                    }
                    else
                    {
                        // A failed send ends the call at once, even on the repeated attempt.
                        returnValue.Result = ParameterReadOperationResults.ResultCode.SendFailed;
                        Status = ServiceStatus.Completed;
                        return returnValue;
                    }

                } while (!sendSuccessful && (--allowedRetries > 0));

                if (sendSuccessful)
                {
                    Status = ServiceStatus.ReadingResult;

                    int index = 0;
                    returnValue.Result = ParameterReadOperationResults.ResultCode.Success;
                    returnValue.Parameters = ParameterReadParser.GetParameterResults(resultsPacket.Packet, ref index);

                    if (returnValue.Parameters == null)
                    {
                        returnValue.Result = ParameterReadOperationResults.ResultCode.ParsingFailed;
                    }

                    Status = ServiceStatus.Completed;

                }
                else
                {
                    Log.Debug("ReadParameters: read timeout occurred");
                    returnValue.Result = ParameterReadOperationResults.ResultCode.ReceiveTimeout;
                    Status = ServiceStatus.Completed;

                }
            }

            return returnValue;
        }

        /// <summary>
        /// Runs on whatever thread the connection raises PacketReceived on. Packets from other
        /// connections and packets of any other type are dropped, so only a result packet can
        /// release a waiting request.
        /// </summary>
        private void ConnectionOnPacketReceived(IDeviceConnection device, PacketReceivedEventArgs packetReceivedEventArgs)
        {
            //handle only events from our device
            if (device == connection)
            {
                if (packetReceivedEventArgs.ReceivedPacket.Packet.Type == PacketType.ReadParameterResult ||
                    packetReceivedEventArgs.ReceivedPacket.Packet.Type == PacketType.SetParameterResult)
                {
                    resultsPacket = packetReceivedEventArgs.ReceivedPacket;
                    receiveEvent.Set();
                }
            }
        }
    }
}
