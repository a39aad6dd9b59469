/*
 * Plain field holder pairing a key with an assembly, type, method and object.
 */
using System;
using System.Reflection;

namespace GarriLio
{
    public class Module
    {
        public string key;
        public Assembly refmodule;
        public Type t;
        public MethodInfo theMethod;
        public object obj;
    }
}
