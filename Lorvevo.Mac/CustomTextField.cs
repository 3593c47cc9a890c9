using System;
using AppKit;

namespace Lorvevo.Mac
{
    public partial class CustomTextField : NSTextField
    {
        #region Constructors

        // Called when created from unmanaged code
        public CustomTextField(IntPtr handle) : base(handle)
        {
        }

        #endregion
    }
}
