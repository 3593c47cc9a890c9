using AppKit;
using Foundation;

namespace Lorvevo.Mac
{
    public class TextDelegate : NSTextFieldDelegate
    {
        #region NSTextFieldDelegate Members

        /// <summary>
        /// Does nothing; it exists as a place to hook editing-start behaviour. The base call is
        /// left out, as the optional delegate method's base implementation throws.
        /// </summary>
        public override void EditingBegan(NSNotification notification)
        {
        }

        #endregion
    }
}
