using Foundation;
using System.CodeDom.Compiler;

namespace Lorvevo.Mac
{
    [Register ("CustomTextField")]
    partial class CustomTextField
    {
        void ReleaseDesignerOutlets ()
        {
        }
    }
}
