/*
 * Finds a method by reflection in an assembly that sits next to the running one and invokes it.
 * Every lookup or call failure is swallowed and returned as null. One pair of methods targets
 * EvbeVel0.dll and keeps the loaded assembly in a static field. The other pair loads the named
 * file on every call. For static methods, obj is ignored by Invoke.
 */
using System;
using System.IO;
using System.Reflection;
namespace EvbeVel
{
    public static class Call
    {
        /// <summary>
        /// Stays null until the file exists and loads, so later calls retry the load after an
        /// earlier miss.
        /// </summary>
        static Assembly Lib0 = null;
        static String File_name = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\EvbeVel0.dll";
        private static MethodInfo GetMethod(String className, String methodName)
        {
            try
            {
                if (!File.Exists(File_name)) return null;
                if (Lib0 == null) Lib0 = Assembly.LoadFile(File_name);
                Type type0 = Lib0.GetType(className);
                // GetMethod by name alone throws AmbiguousMatchException when the method is
                // overloaded; the catch below turns that into null.
                if (type0 != null) return type0.GetMethod(methodName);
            }
            catch (Exception) { }
            return null;
        }

        public static Object Method(String className, String methodName, Object obj, Object[] para)
        {
            try
            {
                MethodInfo m = GetMethod(className, methodName);
                // Exceptions raised inside the invoked method arrive wrapped in
                // TargetInvocationException and are caught here too, so null can mean either
                // failure or a real null result.
                if (m != null) return m.Invoke(obj, para);
            }
            catch (Exception) { }
            return null;
        }

        private static MethodInfo GetMethod(String filename, String className, String methodName)
        {
            String location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Path.Combine returns filename unchanged when it is already an absolute path.
            filename = Path.Combine(location, filename);

            if (!File.Exists(filename)) return null;
            Assembly ass = null;

            try
            {
                ass = Assembly.LoadFile(filename);
                if (ass == null) return null;
                Type type = ass.GetType(className);
                if (type == null) return null;
                return type.GetMethod(methodName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Object Method(String filename, String className, String methodName, Object obj, Object[] para)
        {

            MethodInfo m = GetMethod(filename, className, methodName);
            if (m == null) return null;
            try
            {
                return m.Invoke(obj, para);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
