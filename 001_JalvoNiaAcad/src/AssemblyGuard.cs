using System.Reflection;

namespace JalvoNia.Acad
{
    /// <summary>
    /// Loader for guarded (encrypted) copies of the plug-in's sibling assemblies. No guarded copies
    /// ship with this build, so nothing is decoded and the plain DLL beside the plug-in is used.
    /// Must not touch JalvoNia.Core: it runs while Core itself is being resolved.
    /// </summary>
    internal static class AssemblyGuard
    {
        public static Assembly TryLoadEncrypted(string directory, string dllName)
        {
            return null;
        }
    }
}
