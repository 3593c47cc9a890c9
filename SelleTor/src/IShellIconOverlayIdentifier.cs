using System;
using System.Runtime.InteropServices;


namespace SelleTor
{
    /// <summary>
    /// Interop definition of Shell32.IShellIconOverlayIdentifier.
    /// </summary>
    /// <remarks>
    /// All icon overlay handlers should implement this interface.
    /// Implementing classes should include [ComVisible(true)]
    /// </remarks>
    [ComImport]
    [ComVisible(false)]
    [Guid("0C6C4200-C589-11D0-999A-00C04FD655E1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellIconOverlayIdentifier
    {
        /// <summary>
        /// Implements <see cref="Shell32.IShellIconOverlayIdentifier.IsMemberOf(string,int)"/>
        /// </summary>
        /// <param name="path">Specifies the file or folder to check.</param>
        /// <param name="attributes">Specifies the attributes of the file or folder.  This attribute is not used.</param>
        /// <returns>S_OK if it belongs to this handler,
        /// S_FALSE if it doesn't, or an error code if it could not be determined.</returns>
        [PreserveSig]
        int IsMemberOf([In, MarshalAs(UnmanagedType.LPWStr)] string path,
			[In] uint attributes);
        /// <summary>
        /// Implements <see cref="Shell32.IShellIconOverlayIdentifier.GetOverlayInfo(IntPtr,int,out int,out int)"/>
        /// </summary>
        /// <param name="iconFileBuffer">Address of a buffer supplied by Explorer; fill it in with the path of the file that contains the overlay icon.</param>
        /// <param name="iconFileBufferSize">The size of the buffer (allocated by Explorer).  Be careful not to write more than these number of characters into the buffer.</param>
        /// <param name="iconIndex">Set to the index of the overlay icon within the file.</param>
        /// <param name="flags">See <see cref="Shell32.ISIOI_ICONFLAGS"/>.</param>
        /// <returns>S_OK on success, another HRESULT code on failure.</returns>
        [PreserveSig]
        int GetOverlayInfo([In] IntPtr iconFileBuffer,
			[In] int iconFileBufferSize,
			[Out] out int iconIndex,
			[Out] out uint flags);
        /// <summary>
        /// Implements <see cref="Shell32.IShellIconOverlayIdentifier.GetPriority(out int)"/>
        /// </summary>
        /// <param name="priority">Priority of this handler; specifies this handler priority when there are multiple
        /// handlers registered for the same icon overlay.  The lower this number, the higher other handlers
        /// will prioritize.</param>
        /// <returns>S_OK to indicate priority is set, S_FALSE to set priority
        /// to the value the system specifies, or an error code on failure.</returns>
        [PreserveSig]
        int GetPriority([Out] out int priority);
    }
}
