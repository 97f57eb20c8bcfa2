using System.ComponentModel;
using System.Diagnostics;
using System.CodeDom.Compiler;

namespace mMail.My
{
    [GeneratedCode("MyTemplate", "11.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal static class MyProject
    {
        private static readonly MyApplication m_MyApplication = new MyApplication();

        internal static MyApplication Application {
            [DebuggerNonUserCode]
            get {
                return m_MyApplication;
            }
        }
    }
}
