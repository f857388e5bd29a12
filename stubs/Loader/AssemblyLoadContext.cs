// Part of the stand-in: a small replacement for System.Runtime.Loader.AssemblyLoadContext, which
// .NET Framework and Mono lack. Only the members PluginApp calls. Resolving is raised from
// AppDomain.AssemblyResolve, so its handlers really run when an assembly is not found.
using System.Reflection;

namespace System.Runtime.Loader
{
    internal class AssemblyLoadContext
    {
        private static readonly AssemblyLoadContext _default = new AssemblyLoadContext();
        private Func<AssemblyLoadContext, AssemblyName, Assembly> _resolving;

        public static AssemblyLoadContext Default
        {
            get { return _default; }
        }

        public event Func<AssemblyLoadContext, AssemblyName, Assembly> Resolving
        {
            add
            {
                if (_resolving == null)
                {
                    AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
                }
                _resolving += value;
            }
            remove
            {
                _resolving -= value;
            }
        }

        public Assembly LoadFromAssemblyPath(string assemblyPath)
        {
            return Assembly.LoadFrom(assemblyPath);
        }

        private Assembly OnResolve(object sender, ResolveEventArgs args)
        {
            Func<AssemblyLoadContext, AssemblyName, Assembly> handlers = _resolving;
            if (handlers == null)
            {
                return null;
            }
            AssemblyName name = new AssemblyName(args.Name);
            foreach (Func<AssemblyLoadContext, AssemblyName, Assembly> handler in handlers.GetInvocationList())
            {
                Assembly loaded = handler(this, name);
                if (loaded != null)
                {
                    return loaded;
                }
            }
            return null;
        }
    }
}
