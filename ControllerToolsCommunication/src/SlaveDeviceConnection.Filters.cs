namespace ControllerTools.Communication
{
    public partial class SlaveDeviceConnection
    {
        /// <summary>
        /// Packets are routed by the master connection, so filters are registered there.
        /// </summary>
        public void RegisterFilter(IPacketFilter filter, IDeviceConnection receiver)
        {
            MasterConnection.RegisterFilter(filter, receiver);
        }

        public void UnregisterFilter(IPacketFilter filter)
        {
            MasterConnection.UnregisterFilter(filter);
        }
    }
}
