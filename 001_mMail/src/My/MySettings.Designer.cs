using System.Configuration;
using System.Diagnostics;
using System.CodeDom.Compiler;
using System.Windows.Forms;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Net.Mail;
using Microsoft.VisualBasic;

namespace mMail.My
{
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal sealed partial class MySettings : System.Configuration.ApplicationSettingsBase {
        [DebuggerNonUserCode]
        public MySettings()
        {
        }

        public static MySettings Default {
            get {
                return defaultInstance;
            }
        }
        private static MySettings defaultInstance = ((MySettings)(SettingsBase.Synchronized(new MySettings())));
    }
}
