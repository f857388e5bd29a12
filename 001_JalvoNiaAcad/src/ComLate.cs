using System;
using System.Reflection;

namespace JalvoNia.Acad
{
    /// <summary>
    /// Late-bound access to the host's COM object model (AcadApplication, menus, layouts), so the
    /// plug-in needs no interop assembly. Errors surface as the invoked member's exception.
    /// </summary>
    internal static class ComLate
    {
        public static object Get(object target, string name)
        {
            return Invoke(target, name, BindingFlags.GetProperty, new object[0]);
        }

        public static void Set(object target, string name, object value)
        {
            Invoke(target, name, BindingFlags.SetProperty, new object[] { value });
        }

        public static object Call(object target, string name, params object[] args)
        {
            return Invoke(target, name, BindingFlags.InvokeMethod, args ?? new object[0]);
        }

        /// <summary>Collection member by index or name, as COM collections expose it.</summary>
        public static object Item(object collection, object index)
        {
            return Invoke(collection, "Item", BindingFlags.InvokeMethod, new object[] { index });
        }

        private static object Invoke(object target, string name, BindingFlags kind, object[] args)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target", name);
            }
            try
            {
                return target.GetType().InvokeMember(name, kind | BindingFlags.Public | BindingFlags.Instance, null, target, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException ?? ex;
            }
        }
    }
}
