using System;
using System.Runtime.InteropServices;
using System.Reflection;

namespace CetsBoot
{
    /**
     * Provides special functions
     */
    public class ComHelper
    {
        /**
         * Frees a COM resource.
         */
        public static void Release(object unk)
        {
            if (unk != null)
            {
                // Drops one runtime-callable-wrapper reference. The object must not be used once
                // the count reaches zero.
                Marshal.ReleaseComObject(unk);
            }
        }

        /**
        * Creates an instance of progIdOrClsId, which should be a server that conforms
        * to the COM standard.
        * To get the objects defined in the registry, use regedit.
        */
        public static object CreateInstance(string progIdOrClsId)
        {
            // A string starting with "{" is parsed as a CLSID GUID. Anything else is looked up as
            // a ProgID. An unknown ProgID gives null and the next line throws.
            Type t = progIdOrClsId.StartsWith("{") ? Type.GetTypeFromCLSID(new Guid(progIdOrClsId)) : Type.GetTypeFromProgID(progIdOrClsId);
            return t.InvokeMember("", BindingFlags.CreateInstance, null, null, null);
        }

        /**
         * Gets a COM property
         */
        public static object Get(object obj, string name)
        {
            // Late-bound through IDispatch via reflection, so a wrong member name fails only at
            // run time.
            return obj.GetType().InvokeMember(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, obj, null);
        }
        /**
         * Sets a COM property
         */
        public static object Set(object obj, string name, object val)
        {
            return obj.GetType().InvokeMember(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty, null, obj, new object[] { val });
        }
        /**
         * Invokes a method on a COM interface
         */
        public static object Call(object obj, string name, params object[] args)
        {
            return obj.GetType().InvokeMember(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, obj, args);
        }
    }
}
