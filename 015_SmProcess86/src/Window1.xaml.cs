/*
 * Acts as a hidden receiver for the process whose handle App holds. That process sends text one
 * character per window message, and WndProc assembles a frame between "<<" and "/>". A four-part
 * '|' body makes CallModule load a module assembly and call its StartUp.FastLoader method. Parse
 * state lives in fields kept between messages. Replies go back the same way, framed and sent
 * character by character: the process name during or after the call, and an exit message carrying
 * the process id.
 */
using DalnoLio;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using SysLib;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Windows.Threading;

namespace SmProcess86
{
    // <summary>
    // Interaction logic for Window1.xaml
    // </summary>
    public partial class Window1 : Window
    {
        [DllImport("shell32.dll", SetLastError = true)]
        private static extern void SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);
        [DllImport("user32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int SendMessage(IntPtr hwnd, [MarshalAs(UnmanagedType.U4)] int Msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Message numbers shared with the process at App.handleMain: the first is used for
        /// incoming and outgoing characters, and the other two tag the load and exit replies.
        /// </summary>
        private const Int32 RF_PROCESSMESSAGE = 0xA123;  
        private const Int32 RF_PROMESSAGELoad= 0xA124;
        private const Int32 RF_PROCESSEXIT= 0xA126;

        string StartString = "<<";
        string EndString="/>";
        /// <summary>
        /// Parser state kept across WndProc calls; the three flags and ReceivedMess are reset only
        /// when a '&gt;' completes a frame.
        /// </summary>
        bool PreStart=false; bool PreEnd=false; bool Started=false;
        string ReceivedMess = "";

        public Window1(bool replymessage)
        {
            try
            {
                InitializeComponent();
                // ID process fastloader uniqd
                string strProcessID= string.Format("{0}.{1}","FA12",Sys.Env.AppPath);
                strProcessID = Sys.Data.GetMd5Hash(strProcessID);
                SetCurrentProcessExplicitAppUserModelID(strProcessID);
                if (replymessage == true)
                {
                    this.Loaded +=(s,e)=>
                    {
                        this.InitLib();
                        SendMessageToFastLoader("Susccess", Window1.RF_PROMESSAGELoad);
                    };
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            
        }
        /// <summary>
        /// Loads the listed assemblies from the application folder and creates instances of a few
        /// of their types ahead of any module call; the first exception skips every remaining step.
        /// </summary>
        void InitLib()
        {
            try
            {
                Assembly StyleAssm = System.Reflection.Assembly.LoadFile(Path.Combine(Sys.Env.AppPath, "SmStyle4.dll"));

                Assembly LangAssm = System.Reflection.Assembly.LoadFile(Path.Combine(Sys.Env.AppPath, "SmLang4.dll"));

                Assembly SmDataLibAssm=System.Reflection.Assembly.LoadFile(Path.Combine(Sys.Env.AppPath, "ZalsaNex.dll"));

                Assembly SmCtrlAssm = System.Reflection.Assembly.LoadFile(Path.Combine(Sys.Env.AppPath, "DalnoLio.dll"));
                // Writes this process's SysObj and its M_LAN option into the static fields of the
                // StartupBase type taken, by reflection, from the loaded DalnoLio assembly.
                Type typeStartup  = SmCtrlAssm.GetType("DalnoLio.StartupBase");
                FieldInfo fiStartup = typeStartup.GetField("SysObj");
                fiStartup.SetValue(null,StartupBase.SysObj);
                fiStartup = typeStartup.GetField("M_LAN");
                fiStartup.SetValue(null, Sys.Option["M_LAN"].ToString());

                Assembly SmReportAssm = System.Reflection.Assembly.LoadFile(Path.Combine(Sys.Env.AppPath, "EvbeVel.dll"));
                Type typeFormFilter = SmReportAssm.GetType("EvbeVel.FormFilter");
                object objForm= Activator.CreateInstance(typeFormFilter);
                PropertyInfo piRebuildObject = typeFormFilter.GetProperty("M_NGAY_CT1");
                object  RebuildObject = piRebuildObject.GetValue(objForm);
                Assembly GarriLioAssm = System.Reflection.Assembly.LoadFile(Path.Combine(Sys.Env.AppPath, "GarriLio.dll"));
                Type typeFrmBrowse= GarriLioAssm.GetType("GarriLio.SM.SMFormBrowse.FrmBrowse");
                object objFrmBrowse= Activator.CreateInstance(typeFrmBrowse);

                Assembly SmVcLibAssm = System.Reflection.Assembly.LoadFile(Path.Combine(Sys.Env.AppPath, "SmVcLib4.dll"));
                Type typeFormTrans = SmVcLibAssm.GetType("SmVcLib4.FormTrans");
                object objFormTrans = Activator.CreateInstance(typeFormTrans);

                objForm=null;
                objFrmBrowse = null;
                objFormTrans = null;
            }
            catch(Exception)
            {

            }
        }
        /// <summary>
        /// The window handle exists only from this point, and without this hook WndProc never sees
        /// the incoming characters.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            
            HwndSource hwndSource ;
            hwndSource = PresentationSource.FromVisual(this) as HwndSource;   
            hwndSource.AddHook(WndProc);
        }

        /// <summary>
        /// Each RF_PROCESSMESSAGE carries one character as a code point in lParam; every message
        /// returns zero and leaves handled false.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case RF_PROCESSMESSAGE:
                    string str= Char.ConvertFromUtf32(lParam.ToInt32());
                    // Both start characters are '<', so the first '<' sets PreStart and then
                    // Started in the same call; a second '<' changes nothing and is not stored.
                    if(str.Equals(this.StartString[0].ToString()) && this.PreStart==false)
                    {
                        this.PreStart=true;
                    }
                    if(str.Equals(this.StartString[1].ToString()) && this.PreStart==true && this.Started==false)
                    {
                        this.Started=true;
                    }
                    // A '/' after the start sets PreEnd and is dropped; a following '>' completes
                    // the frame, while a '>' with no '/' before it is kept as body text.
                    if(str.Equals(this.EndString[0].ToString()) && this.PreEnd==false && this.Started==true)
                    {
                        this.PreEnd=true;
                    }
                    if (str.Equals(this.EndString[1].ToString()) && this.PreEnd == true && this.Started == true)
                    {
                        // Example: "<<A;x|B|C|D/>" gives the body "A;x|B|C|D", which splits into
                        // four parts and leads to CallModule("A;x", "B"); any other part count is
                        // discarded with no reply.
                        string[] parts = this.ReceivedMess.Split('|');
                        if (parts.Length == 4)
                        {
                            // Only the first ';' segment of part 0 is checked, case-insensitively;
                            // a null from GetFullDirectory on either side counts as a mismatch.
                            string dirExe= GetFullDirectory(parts[0].Split(';')[0]);
                            string dirApp = GetFullDirectory(Sys.Env.AppPath);
                            if (dirExe == null || dirApp == null || !string.Equals(dirExe, dirApp, StringComparison.OrdinalIgnoreCase))
                            {
                                // On a mismatch the module is not run and nothing is sent back.
                                MessageBox.Show(string.Format("{0}-{1}",dirExe,Sys.Env.AppPath));
                                MessageBox.Show("Thư mục chương trình không trùng thư mục FastLoader!"); 
                                
                            }
                            else
                                this.CallModule(parts[0], parts[1]);
                        }
                        this.ReceivedMess=string.Empty;
                        this.Started=false;this.PreStart=false;this.PreEnd=false;
                    }
                    // Stores the character only while a frame is open; '<' and '/' are never
                    // stored, so a body cannot contain them.
                    if (!str.Equals(this.StartString[0].ToString()) && !(str.Equals(this.EndString[0].ToString())))
                    {
                        if(this.Started==true)
                            this.ReceivedMess+=str;
                        
                    }
                    
                    break;
            }
        
            return IntPtr.Zero;
        }
        /// <summary>
        /// run a command in module.
        /// </summary>
        /// <param name="StrExecute">module path, separated by ';'</param>
        /// <param name="parameter">para to run method in module, separated by ';'</param>
        public void CallModule(string StrExecute, string parameter)
        {
            var p = Process.GetCurrentProcess();
            // Queued rather than run inline, because the sender's SendMessage waits until WndProc
            // returns and would otherwise be blocked for the whole module call.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                String oldTitle = this.Title;
                try
                {
                    this.Title += "_Working";
                    // With no SysObj nothing is loaded, but the finally block still sends the exit
                    // message.
                    if (StartupBase.SysObj != null)
                    {
                        Sys.Reset();
                        string[] parts = StrExecute.Split(';');
                        try
                        {
                            Assembly assm = Assembly.LoadFile(parts[0]);
                            Type[] types = assm.GetTypes();
                            // Takes the first type named StartUp in any namespace and its public
                            // FastLoader method; if either is missing, the call throws and the
                            // catch below runs.
                            Type startupType = types.FirstOrDefault(x => x.Name == "StartUp");
                            MethodInfo mi = startupType.GetMethod("FastLoader");
                            var o = Activator.CreateInstance(startupType);
                            // The whole array is the single argument: the parameter "a;b" calls
                            // FastLoader(new[] { "a", "b" }).
                            object[] objPara = { parameter.Split(';') };
                            StartupBase.SysObj.RegisterClientID(p.Id);
                            Boolean MessageSent = false;
                            // At background priority this runs only when the dispatcher is idle,
                            // such as while FastLoader pumps messages for a modal window; it then
                            // sends the process name during the call, and the send after Invoke is
                            // skipped.
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (MessageSent == false)
                                    this.SendMessageToFastLoader(Path.GetFileNameWithoutExtension(p.MainModule.FileName), RF_PROCESSMESSAGE);
                                MessageSent = true;
                            }), DispatcherPriority.Background);
                            mi.Invoke(o, objPara);
                            if (MessageSent == false)
                                this.SendMessageToFastLoader(Path.GetFileNameWithoutExtension(p.MainModule.FileName), RF_PROCESSMESSAGE);
                            StartupBase.SysObj.UnRegisterClientID(p.Id);
                        }
                        catch (Exception ex)
                        {
                            // If loading or calling fails, this starts parts[0] as its own process
                            // with each parameter quoted, so "a;b" becomes "a" "b", and then shows
                            // the original error.
                            try
                            {
                                Process other = new Process();
                                other.StartInfo.FileName = parts[0];
                                other.StartInfo.Arguments = string.Join(" ", parameter.Split(';').Select(x => string.Format("\"{0}\"", x)).ToArray());
                                   other.Start();
                            }
                            catch (Exception)
                            { 
                            }
                            MessageBox.Show(ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                finally
                {
                    // Runs after every attempt, successful or not, sending this process's id with
                    // the exit message id.
                    this.SendMessageToFastLoader(p.Id.ToString(), RF_PROCESSEXIT);
                }
            }));
        }
        private static string GetFullDirectory(string path)
        {
            try
            {
                return Path.GetDirectoryName(Path.GetFullPath(path));
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Frames the text as "&lt;&lt;text/&gt;" and sends each UTF-16 unit in lParam with its own
        /// blocking SendMessage, so "ok" takes six messages; nothing is sent unless the stored
        /// handle is positive.
        /// </summary>
        private void SendMessageToFastLoader(string Message,Int32 Id)
        {
            string strSend = this.StartString + Message + this.EndString;
            if(App.handleMain.ToInt32()>0)
            {
                for (int i = 0; i < strSend.Length; i++)
                    Window1.SendMessage(App.handleMain, Id, IntPtr.Zero, new IntPtr(strSend[i]));
            }
        }
    }
}
