using System;
using System.Runtime.InteropServices;

namespace SelleTor
{
	/// <summary>
	/// Container class for Shell-specific interop functions.
	/// </summary>
	public sealed class ShellInterop
	{
		private ShellInterop() {}

		/// <summary>
	    /// Fires an event in the shell notifying it of state changes.
	    /// </summary>
        /// <param name="eventID">Specifies what event took place.</param>
        /// <param name="flags">Specifies the meaning of the item parameters.</param>
        /// <param name="item1">Depending upon values of <see cref="eventID"/> and <see cref="flags"/>, specifies or points to the item affected by the event.</param>
        /// <param name="item2">Depending upon values of <see cref="eventID"/> and <see cref="flags"/>, specifies or points to the item affected by the event.</param>
		[DllImport("shell32.dll")]
		public static extern void SHChangeNotify(Int32 eventID, UInt32 flags, IntPtr item1, IntPtr item2);
	}
}
