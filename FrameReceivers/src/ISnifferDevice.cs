/*
 * Common contract for receiver devices: Run drives the device until StopDevice, frames arrive
 * through NewFrame and status replies arrive through StateChanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FrameReceivers
{
	public interface ISnifferDevice
	{
		IReadOnlyCollection<FilterMode> SupportedFilterModes { get; }

		event EventHandler<DataFrameEventArgs>? NewFrame;
		event EventHandler<EventArgs>? StateChanged;

		Task Run();
		Task StopDevice();
		void SetFilterMode(FilterMode fm);
		void SetMode(RadioReceiverMode mode);
	}
}
