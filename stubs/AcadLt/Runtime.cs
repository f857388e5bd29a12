// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): plug-in entry points and command registration.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Implemented by a plug-in class; the host creates it and calls Initialize once after loading.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Session = 2097152,
        NoHistory = 8388608,
    }

    /// <summary>Marks a method the host registers as a command under its global name.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
            : this(globalName, CommandFlags.Modal)
        {
        }

        public CommandMethodAttribute(string globalName, CommandFlags flags)
        {
            GlobalName = globalName;
            Flags = flags;
        }

        public string GlobalName { get; private set; }
        public CommandFlags Flags { get; private set; }
    }
}
