using AppKit;
using Foundation;

namespace Lorvevo.Mac
{
    public class TextDelegate : NSTextFieldDelegate
    {
        #region NSTextFieldDelegate Members

        /// <summary>
        /// Only forwards to the base call; it exists as a place to hook editing-start behaviour.
        /// </summary>
        public override void EditingBegan(NSNotification notification)
        {
            base.EditingBegan(notification);
        }

        #endregion
    }
}
