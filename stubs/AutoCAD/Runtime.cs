// Plain stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime), not AutoCAD: just enough for the plug-in and its example host.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public class DisposableWrapper : IDisposable
    {
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Always zero here; AutoCAD's wrappers return the native object's pointer.
        /// </summary>
        public virtual IntPtr UnmanagedObject
        {
            get { return IntPtr.Zero; }
        }

        public void Dispose()
        {
            if (!IsDisposed)
            {
                IsDisposed = true;
                DeleteUnmanagedObject();
            }
        }

        protected virtual void DeleteUnmanagedObject()
        {
        }
    }

    public class Exception : System.Exception
    {
        public Exception(string errorStatus) : base(errorStatus)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; private set; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
