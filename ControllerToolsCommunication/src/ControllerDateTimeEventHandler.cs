namespace ControllerTools.Communication {
	/// <summary>
	/// Handler delegate for when the controller tells us its current time.
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="args"></param>
	public delegate void ControllerDateTimeEventHandler(object sender, ControllerDateTimeEventArgs args);
}
