/*
 * Receives text from another window one character per custom message and assembles the text
 * between "<<" and "/>". When a four-part command arrives whose program directory matches this
 * application's, it loads the named assembly and invokes its StartUp.FastLoader method. Replies
 * travel back the same way through SendMessageToFastLoader to App.handleMain. On load it also
 * preloads several assemblies by reflection and copies shared settings into the StartupBase fields
 * of the loaded DalnoLio assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows;
using DalnoLio;
using System.Security.Cryptography;
using System.Security.Policy;
using SysLib;
using System.Diagnostics;

namespace SmProcess
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        [DllImport("shell32.dll", SetLastError = true)]
        static extern void SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);
        const int RF_PROCESSMESSAGE = 0xA123;
        const int RF_PROMESSAGELoad = 0xA124;
        const int RF_PROCESSEXIT = 0xA126;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int SendMessage(IntPtr hwnd, [MarshalAs(UnmanagedType.U4)] int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// These fields carry the framing state between WndProc calls, and ReceivedMess accumulates
        /// the payload until the closing "/&gt;".
        /// </summary>
        private string StartString = "<<";
        private string EndString = "/>";
        private bool PreStart = false;
        private bool PreEnd = false;
        private bool Started = false;
        private string ReceivedMess = "";
        public Window1(bool replymessage)
        {
            try
            {
                InitializeComponent();
                // The ID is hashed from a fixed prefix and AppPath, so every instance started from
                // the same directory gets the same shell app user model ID and is grouped
                // together.
                string mcExplicitAppUserModelID = string.Format("{0}.{1}", "FA12", Sys.Env.AppPath);
                mcExplicitAppUserModelID = Sys.Data.GetMd5Hash(mcExplicitAppUserModelID);

                SetCurrentProcessExplicitAppUserModelID(mcExplicitAppUserModelID);
                // InitLib and the load reply wait for Loaded. When replymessage is true,
                // "Susccess" is sent with RF_PROMESSAGELoad.
                this.Loaded += (s, e) =>
                {
                    InitLib();
                    if (replymessage) SendMessageToFastLoader("Susccess", RF_PROMESSAGELoad);
                };
            }
            catch(Exception oErr)
            {
                MessageBox.Show(oErr.Message);
            }
        }
        private void InitLib()
        {
            try
            {
                // Any missing file or type throws, and the empty catch below stops preloading at
                // that step, so the later assemblies are skipped.
                var assembly = System.Reflection.Assembly.LoadFile(System.IO.Path.Combine(Sys.Env.AppPath, "SmStyle4.dll"));
                var assembly2 = System.Reflection.Assembly.LoadFile(System.IO.Path.Combine(Sys.Env.AppPath, "SmLang4.dll"));
                var assembly3 = System.Reflection.Assembly.LoadFile(System.IO.Path.Combine(Sys.Env.AppPath, "ZalsaNex.dll"));
                var assembly4 = System.Reflection.Assembly.LoadFile(System.IO.Path.Combine(Sys.Env.AppPath, "DalnoLio.dll")); var type = assembly4.GetType("DalnoLio.StartupBase");
                // Copies SysObj from the compile-time StartupBase, and M_LAN from Sys.Option, into
                // the static fields of the StartupBase type found in the file-loaded DalnoLio
                // assembly.
                var field = type.GetField("SysObj"); field.SetValue(null, DalnoLio.StartupBase.SysObj);
                field = type.GetField("M_LAN");
                field.SetValue(null, Sys.Option["M_LAN"].ToString());

                var assembly5 = System.Reflection.Assembly.LoadFile(System.IO.Path.Combine(Sys.Env.AppPath, "EvbeVel.dll"));
                var oType = assembly5.GetType("EvbeVel.FormFilter");
                var oObj = Activator.CreateInstance(oType);
                var oProperty = oType.GetProperty("M_NGAY_CT1");
                var value = oProperty.GetValue(oObj);

                var assembly6 = System.Reflection.Assembly.LoadFile(System.IO.Path.Combine(Sys.Env.AppPath, "GarriLio.dll"));
                var oType6 = assembly6.GetType("GarriLio.SM.SMFormBrowse.FrmBrowse");
                var oObj6 = Activator.CreateInstance(oType6);
                type = null;
                oObj = null;
                oObj6 = null;
            }
            catch(Exception ex) { }
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The HWND exists only from this point on, so the message hook cannot be added
            // earlier.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Other messages return zero with handled left false, so normal window processing
            // continues.
            if (msg != RF_PROCESSMESSAGE) return IntPtr.Zero;
            var lparamInteger = lParam.ToInt32();
            // lParam carries one Unicode code point, which becomes a one- or two-char string.
            var oMessage = char.ConvertFromUtf32(lparamInteger);
            // Both start characters are '<', so the first '<' sets PreStart and Started together.
            // For "<<a|b|c|d/>", ReceivedMess ends as "a|b|c|d". Any '<' or '/' inside the payload
            // is dropped.
            if (oMessage.Equals(StartString[0].ToString()) && !PreStart)
                PreStart = true;
            if (oMessage.Equals(StartString[1].ToString()) && PreStart && !Started)
                Started = true;
            if (oMessage.Equals(EndString[0].ToString()) && !PreEnd && Started)
                PreEnd = true;
            if (oMessage.Equals(EndString[1].ToString()) && PreEnd && Started)
            {
                var mess = ReceivedMess.Split('|');
                // Payloads without exactly four '|' parts are discarded, but the state below is
                // still reset.
                if (mess.Length == 4)
                {

                    // mess[0] is ';'-separated and its first item is an assembly path. Its
                    // directory is compared ordinally with Sys.Env.AppPath passed through the same
                    // GetDirectoryName.
                    string path = System.IO.Path.GetDirectoryName(mess[0].Split(';')[0]);
                    if (!path.Equals(System.IO.Path.GetDirectoryName(Sys.Env.AppPath)))
                    {
                        MessageBox.Show(string.Format("{0}-{1}", path, Sys.Env.AppPath));
                        MessageBox.Show("Thư mục chương trình không trùng thư mục FastLoader!");
                    }
                    else
                    {
                        CallModule(mess[0], mess[1]);
                    }

                }
                ReceivedMess = string.Empty;
                Started = false;
                PreStart = false;
                PreEnd = false;
            }
            if (!oMessage.Equals(StartString[0].ToString()) && !oMessage.Equals(EndString[0].ToString())
                && Started)
                ReceivedMess += oMessage;
            return IntPtr.Zero;
        }
        /// <summary>
        /// BeginInvoke queues the work, so WndProc returns to the sender before the module runs.
        /// </summary>
        public void CallModule(string StrExecute, string parameter)
        {
            Process CurrentProcess = Process.GetCurrentProcess();
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                string currentTitle = this.Title;
                try
                {
                    this.Title = this.Title + "_Working";
                    if (StartupBase.SysObj != null)
                    {
                        // M_LAN is refreshed and Sys is reset before each module, so options
                        // changed since the last run are applied.
                        StartupBase.M_LAN = Sys.Option["M_LAN"].ToString();
                        Sys.Reset();
                        try
                        {
                            string[] execute = StrExecute.Split(';');
                            var assembly = System.Reflection.Assembly.LoadFile(execute[0]);
                            // If no type named StartUp exists, type is null and GetMethod throws;
                            // the catch below shows that error.
                            var type = assembly.GetTypes().FirstOrDefault(x => x.Name == "StartUp");
                            var method = type.GetMethod("FastLoader");
                            var obj = Activator.CreateInstance(type);
                            // The string array is wrapped in object[], so FastLoader receives it
                            // as its single argument.
                            object[] param = new object[] { parameter.Split(';') };
                            StartupBase.SysObj.RegisterClientID(CurrentProcess.Id);
                            bool MessageSent = false;
                            // This Background-priority callback reports the process name once the
                            // dispatcher goes idle, for example while the module pumps messages.
                            // MessageSent keeps it from also being sent by the line after Invoke.
                            Dispatcher.BeginInvoke(new Action(() => { if (!MessageSent) SendMessageToFastLoader(Path.GetFileNameWithoutExtension(CurrentProcess.MainModule.FileName), RF_PROCESSMESSAGE); MessageSent = true; }), System.Windows.Threading.DispatcherPriority.Background);
                            method.Invoke(obj, param);
                            if (!MessageSent) SendMessageToFastLoader(Path.GetFileNameWithoutExtension(CurrentProcess.MainModule.FileName), RF_PROCESSMESSAGE);
                            StartupBase.SysObj.UnRegisterClientID(CurrentProcess.Id);
                            
                        }
                        catch (Exception oErr)
                        {
                            MessageBox.Show(oErr.Message);
                        }
                    }
                }
                catch(Exception oErr)
                {
                    MessageBox.Show(oErr.Message);
                }
                finally
                {
                    // The exit notice with the process id is sent even after errors or when SysObj
                    // is null.
                    SendMessageToFastLoader(CurrentProcess.Id.ToString(), RF_PROCESSEXIT);
                }
            }));


        }
        private void SendMessageToFastLoader(string Message,int Id)
        {
            string oMessage = StartString + Message + EndString;
            // Nothing is sent when the handle is zero or negative, which includes the IntPtr.Zero
            // default.
            if (App.handleMain.ToInt32() <= 0) return;
            // Each character is sent synchronously as its own message; "<<Susccess/>" takes 12
            // SendMessage calls.
            for (int i = 0; i < oMessage.Length; i++)
                SendMessage(App.handleMain, Id, IntPtr.Zero, (IntPtr)oMessage[i]);
        }
    }
}
