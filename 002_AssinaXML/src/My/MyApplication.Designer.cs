using System.ComponentModel;
using System.Diagnostics;
using System.CodeDom.Compiler;

namespace AssinaXML.My
{
    [GeneratedCode("MyTemplate", "11.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal partial class MyApplication : Microsoft.VisualBasic.ApplicationServices.ConsoleApplicationBase
    {
        [DebuggerNonUserCode]
        public MyApplication()
        {
        }
    }
}
