/*
 * Invokes methods by name, through reflection, from GarriLio0.dll loaded beside this assembly.
 * GetMethod loads the assembly once and keeps it in a static field, then finds a type and a public
 * method in it. Method calls that method as is, and GenericMethod first closes it over one type
 * argument. Each failure ends in a null return: a missing file, a failed load, a missing type or
 * method, or an exception during the call. Callers therefore cannot tell a failure from a method
 * that returned null.
 */
using System;
using System.IO;
using System.Reflection;

namespace GarriLio
{
    public static class Call
    {
        /// <summary>
        /// Shared by every lookup; it stays null until a load succeeds.
        /// </summary>
        static Assembly Lib0 = null;
        /// <summary>
        /// The path is built from the executing assembly's folder with a backslash separator.
        /// </summary>
        static string File_name = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\GarriLio0.dll";

        /// <summary>
        /// Loads GarriLio0.dll from this assembly's folder on first use and caches it. A missing file
        /// or a failed load gives null, and the load is tried again on the next call.
        /// </summary>
        private static MethodInfo GetMethod(string className, string methodName)
        {
            if (Lib0 == null)
            {
                if (!File.Exists(File_name)) return null;
                try
                {
                    Lib0 = Assembly.LoadFile(File_name);
                }
                catch (Exception)
                {

                    return null;
                }

            }

            if (Lib0 == null) return null;

            try
            {
                // Assembly.GetType needs the namespace-qualified type name; a short name gives
                // null here.
                Type t = Lib0.GetType(className);
                if (t == null) return null;

                // Only public members are found; an overloaded name throws
                // AmbiguousMatchException, which the catch turns into null.
                MethodInfo c = t.GetMethod(methodName);
                return c;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Pass null for obj when the target is static; para must match the method's parameters in
        /// count and order.
        /// </summary>
        public static object Method(string className, string methodName, object obj, object[] para)
        {
            try
            {
                MethodInfo m = GetMethod(className, methodName);

                if (m == null) return null;

                // Exceptions thrown inside the invoked method arrive wrapped in
                // TargetInvocationException and also end as null.
                var retVal = m.Invoke(obj, para);

                return retVal;
            }
            catch (Exception)
            {

                return null;
            }

        }

        public static object GenericMethod(string className, string methodName, object obj, object[] para, Type genericType)
        {
            try
            {
                MethodInfo m = GetMethod(className, methodName);
                if (m == null) return null;

                // The method must have exactly one generic parameter, or MakeGenericMethod throws
                // and null is returned.
                m = m.MakeGenericMethod(new[] { genericType });

                var retVal = m.Invoke(obj, para);
                return retVal;
            }
            catch (Exception)
            {

                return null;
            }
        }
    }
}
