using System;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Text;
using ZalveMex;
using DalnoLio;
using SysLib;
using System.IO;

namespace App
{
    /// <summary>
    /// Tells whether any running process counts as another suite program, judged by client process
    /// id or install-folder path.
    /// </summary>
    internal sealed class ProcessChecker
    {
        [System.Serializable]
        internal sealed class ProcessFilters
        {
            public static readonly ProcessChecker.ProcessFilters Instance = new ProcessChecker.ProcessFilters();
            public static global::System.Func<global::System.Diagnostics.Process, bool> cachedFilter;

            /// <summary>
            /// Any exception, for example when the path of a process cannot be read, is treated as
            /// no match.
            /// </summary>
            internal bool MatchesProcess(global::System.Diagnostics.Process target)
            {
                ProcessClosure processClosure = new ProcessClosure();
                processClosure.target = target;
                try
                {
                    PathClosure pathClosure = new PathClosure();
                    string[] names = BlockedNames;
                    // A process whose id is listed in SysClient counts as a match before its path
                    // is examined.
                    if (global::System.Linq.Enumerable.Any<int>(DalnoLio.StartupBase.SysObj.SysClient, new global::System.Func<int, bool>(processClosure.HasProcessId)))
                    {
                        return true;
                    }
                    pathClosure.path = processClosure.target.MainModule.FileName;
                    bool outsideSuite;
                    if (!string.IsNullOrEmpty(pathClosure.path))
                    {
                        outsideSuite = !pathClosure.path.StartsWith(App2.StartupPath, StringComparison.OrdinalIgnoreCase);
                    }
                    else
                    {
                        outsideSuite = true;
                    }
                    // An empty path, or one that fails the check against StartupPath, means the
                    // process is not a suite program.
                    if (outsideSuite)
                    {
                        return false;
                    }
                    pathClosure.path = Path.GetFileNameWithoutExtension(pathClosure.path);
                    bool isBlocked = global::System.Linq.Enumerable.Any<string>(names, new global::System.Func<string, bool>(pathClosure.MatchesPath));
                    // A process that passes the path check counts unless its name matches an entry
                    // in BlockedNames.
                    return (isBlocked ? false : true);
                }
                catch (global::System.Exception)
                {
                }
                return false;
            }
        }

        private sealed class ProcessClosure
        {
            public global::System.Diagnostics.Process target;

            internal bool HasProcessId(int id)
            {
                return id == target.Id;
            }
        }

        private sealed class PathClosure
        {
            public string path;

            internal bool MatchesPath(string name)
            {
                return path.StartsWith(name, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static global::System.String[] cachedBlockedNames;
    
        public ProcessChecker()
        {
        }
    
        /// <summary>
        /// Cached after the first read. A list file under StartupPath takes precedence; if it is
        /// missing or cannot be read, the built-in names are used instead.
        /// </summary>
        internal static string[] BlockedNames
        {
            get
            {
                if (cachedBlockedNames != null)
                {
                    return cachedBlockedNames;
                }
                try
                {
                    string listPath = string.Concat(App2.StartupPath, StringTable.GetString(32));
                    if (File.Exists(listPath))
                    {
                        cachedBlockedNames = File.ReadAllLines(listPath);
                        return cachedBlockedNames;
                    }
                }
                catch (global::System.Exception)
                {
                }
                cachedBlockedNames = new global::System.String[]
                {
                    StringTable.GetString(67),
                    StringTable.GetString(86),
                    StringTable.GetString(109),
                    StringTable.GetString(128),
                    StringTable.GetString(149),
                    StringTable.GetString(174),
                    StringTable.GetString(191)
                };
                return cachedBlockedNames;
            }
        }
    
        internal static bool IsProcessRunning()
        {
            global::System.Diagnostics.Process[] processes = Process.GetProcesses();

            // The delegate is created on the first call and reused afterwards.
            return global::System.Linq.Enumerable.Any<global::System.Diagnostics.Process>(processes, ProcessFilters.cachedFilter ?? 
                (ProcessFilters.cachedFilter = 
                        new global::System.Func<global::System.Diagnostics.Process, bool>(
                            ProcessFilters.Instance.MatchesProcess)));
        }
    }
}
