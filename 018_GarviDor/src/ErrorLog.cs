/*
 * Reports caught exceptions to the user in WPF message boxes and records their stack traces in a
 * text file in the TEMP directory. Each CatchMessage overload formats a message for its exception
 * type, shows it, then hands text to WriteToLogFile, which creates or overwrites ErrorLog.txt, so
 * only the latest report stays. The general Exception overload parses the first stack frame that
 * has a line number. If the user answers Yes under the Visual Studio hosting process, it starts an
 * executable from the assembly's folder and breaks into the debugger. CurrentMethodName reads the
 * call stack to name the method two frames up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Data.SqlClient;

using Microsoft.Win32;


namespace GarviDor
{
    public class ErrorLog
    {
        /// <summary>
        /// SqlException을 처리한다.
        /// </summary>
        /// <param name="sqlEx">SqlException</param>
        public static void CatchMessage(SqlException sqlEx)
        {
            // Builds one block per SqlError, so a batch raising several errors shows them all in
            // one box.
            StringBuilder msgBuild  =   new StringBuilder();
            for ( int i = 0; i < sqlEx.Errors.Count; i++ )
            {
                msgBuild.Append ( "Index #" + i.ToString() + "\n" +
                    "Message: " + sqlEx.Errors[i].Message + "\n" +
                    "LineNumber: " + sqlEx.Errors[i].LineNumber.ToString() + "\n" +
                    "Source: " + sqlEx.Errors[i].Source + "\n" +
                    "Procedure: " + sqlEx.Errors[i].Procedure + "\n" );
            }

            MessageBox.Show ( msgBuild.ToString() );

            // Only the stack trace reaches the log; the error details shown above are not written.
            ErrorLog.WriteToLogFile ( "", sqlEx.StackTrace );
        }


        /// <summary>
        /// IOException 처리
        /// </summary>
        public static void CatchMessage(System.IO.IOException ioEx)
        {
            // CurrentMethodName names the method that called this overload, e.g.
            // "Loader::Open,App.exe".
            string sMessage = string.Format("Method : {0} \n {1}",  CurrentMethodName(), ioEx.Message);
            MessageBox.Show(sMessage);
            ErrorLog.WriteToLogFile( "", ioEx.StackTrace);
        }

        /// <summary>
        /// Exception 처리
        /// </summary>
        public static void CatchMessage(System.Exception Ex)
        {
            // Frames are separated by CRLF, so each element is one "   at ... in file:line N"
            // entry.
            string[] stackTrace = Regex.Split(Ex.StackTrace, "\r\n");

            string sMethod = "";
            string sSource = "";
            string sLine = "";

            for (int i = 0; i < stackTrace.Length; i++)
            {
                if (stackTrace[i].Contains(":line"))
                {
                    sMethod = stackTrace[i].Substring(6, stackTrace[i].IndexOf(" in ") - 6);
                    sSource = stackTrace[i].Substring(stackTrace[i].IndexOf(" in ") + 4, stackTrace[i].IndexOf(":line ") - stackTrace[i].IndexOf(" in ") - 4);
                    sLine = stackTrace[i].Substring(stackTrace[i].IndexOf(":line") + 6);
                    break;
                }
            }
            
            string sMessage = string.Format("Method : {0} \n File: {1} \n Line : {2} \n Message : {3}", sMethod, sSource, sLine, Ex.Message);

            // No is the default button, so pressing Enter skips the debug path.
            if (MessageBox.Show
                (
                    sMessage, 
                    "Debug",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Asterisk,
                    MessageBoxResult.No
                ) == MessageBoxResult.Yes)
            {
                // A process name containing "vshost" marks the Visual Studio hosting process.
                if (Process.GetCurrentProcess().ProcessName.Contains("vshost"))
                {
                    string sExecutedDir = Assembly.GetExecutingAssembly().Location;
                    // Keeps the assembly's folder including its trailing backslash.
                    sExecutedDir = sExecutedDir.Substring(0, sExecutedDir.LastIndexOf("\\") + 1);

                    Process process;

                    process = new Process();
                    process.StartInfo.FileName = sExecutedDir + "JalneVia.exe";
                    // Passes the line number from the last stack entry, the outermost frame.
                    process.StartInfo.Arguments = stackTrace[stackTrace.Length - 1].Substring(stackTrace[stackTrace.Length - 1].IndexOf(":line") + 6);
                    process.Start();

                    Debugger.Break();
                }
            }

            // Log text is the source, the stack trace and, when present, the inner exception's
            // stack trace, separated by banner lines.
            string sLog = Ex.Source;
            sLog += "\r\n\r\n-------------- StackTrace -------------------\r\n\r\n" + Ex.StackTrace;

            if (Ex.InnerException != null)
                sLog += "\r\n\r\n================== InnerException =========================\r\n\r\n" + Ex.InnerException.StackTrace;

            ErrorLog.WriteToLogFile( "", sLog );
        }

        /// <summary>
        /// SqlException을 처리한다.
        /// </summary>
        /// <param name="sqlEx">SqlException</param>
        public static void CatchMessage(SqlException sqlEx, ErrorInfo exInfo)
        {
            CatchMessage(sqlEx);
            ErrorLog.WriteToLogFile( "", sqlEx.StackTrace );
        }


        /// <summary>
        /// IOException 처리
        /// </summary>
        public static void CatchMessage(System.IO.IOException ioEx, ErrorInfo exInfo)
        {
            MessageBox.Show(ioEx.Message);
            ErrorLog.WriteToLogFile( "", ioEx.StackTrace );
        }

        /// <summary>
        /// Exception 처리
        /// </summary>
        public static void CatchMessage(System.Exception Ex, ErrorInfo exInfo)
        {
            // Shows only the message text and logs the raw stack trace, without the frame parsing
            // of the one-argument overload.
            MessageBox.Show(Ex.Message);
            ErrorLog.WriteToLogFile( "", Ex.StackTrace );
        }

        /// <summary>
        /// Excpetion 발생 에러내용을 Log File에 Wirite
        /// </summary>
        /// <param name="Module">Module Name</param>
        /// <param name="ErrorMessage">Exception내용</param>
        public static void WriteToLogFile(string Module, string ErrorMessage)
        {
            string logpath = System.Environment.GetEnvironmentVariable("TEMP");

            // A StreamWriter opened on a path creates or overwrites the file, so each call
            // replaces the previous log; Module is not written.
            using (StreamWriter sw = new StreamWriter(logpath + "\\ErrorLog.txt"))
            {
                sw.Write(ErrorMessage);
            }
        }

        /// <summary>
        /// CurrentMethodName
        /// </summary>
        public static string CurrentMethodName()
        {
            // Frame 0 is this method, frame 1 its caller and frame 2 the caller's caller; the loop
            // reads only index 2.
            StackTrace stackTrace = new StackTrace();           // get call stack
            string strCallingMethodName = "";
            StackFrame[] stackFrames = stackTrace.GetFrames();  // get method calls (frames)

            // write calling method name
            for (int i = 2; i <= 2; i++)
            {
                StackFrame stackFrame = stackFrames[i];

                if (!stackFrame.GetMethod().Name.Equals("CurrentMethodName"))
                {
                    // Produces "Type::Method,Module" plus a newline; a null ReflectedType leaves
                    // the type part empty.
                    strCallingMethodName +=
                    string.Format
                    (
                        "{0}::{1},{2}\n",
                            (stackFrame.GetMethod().ReflectedType != null ? stackFrame.GetMethod().ReflectedType.Name : string.Empty),
                            stackFrame.GetMethod().Name,
                            stackFrame.GetMethod().Module.Name
                    );
                }
            }

            return strCallingMethodName;
        }
    }
}
