/*
 * Describes one task; anyone can read its values, but they can be set only inside this assembly.
 */
namespace ControllerTools.Common.Device
{
    public class TaskInfo
	{
		public string Name{ get; internal set; }
		public uint Handle { get; internal set; }
		public TaskInfoState State { get; internal set; }
		public TaskInfoPriority Priority { get; internal set; }
		public double CpuUsage { get; internal set; }
		public int MinimumStackFree { get; internal set; }
	}
}
