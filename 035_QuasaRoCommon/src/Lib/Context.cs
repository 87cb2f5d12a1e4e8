/*
 * Keeps a chain of ambient values of type T in the logical call context, so code further down the
 * same logical call flow can read the innermost one without passing it along. Creating a Context
 * pushes it: the previous current context becomes its parent and the new one becomes current.
 * Dispose pops it by restoring that parent, so nested using blocks unwind in order. Clear disposes
 * the current context repeatedly until none is left.
 */
using System;
using System.Runtime.Remoting.Messaging;
using QuasaRo.Common.Lib.Reflection;

namespace QuasaRo.Common.Lib
{
    /// <summary>
    /// Usage - using (var ctx= new Context<ThreadInfo>(threadInfo))
    /// </summary>
    [Serializable]
    public class Context<T> : IDisposable
    {
        private const string CallContextLogicalDataKeyPrefix = "QuasaRo.Common.Context";
        readonly T _instance;
        private bool _disposed;
        private Context<T> _parentContext;

        public static Context<T> CurrentContext
        {
            get
            {
                // For a reference-type T the slot holds a RefObjectWrapper, which is unwrapped
                // here; an empty slot gives null.
                var obj = CallContext.LogicalGetData(GetCallContextDataKey());
                if (!typeof(T).IsValueType)
                {
                    obj = (obj as RefObjectWrapper<Context<T>>)?.Value;
                }
                return obj as Context<T>;
            }
            private set
            {
                var dataKey = GetCallContextDataKey();
                object objToSet = value;
                if (value != null && !typeof(T).IsValueType)
                {
                    objToSet = new RefObjectWrapper<Context<T>> { Value = value };
                }
                CallContext.LogicalSetData(dataKey, objToSet);
            }
        }

        /// <summary>
        /// Return current instance; throws if no context exists
        /// </summary>
        public static T CurrentInstance
        {
            get
            {
                if (CurrentContext == null)
                    throw new ArgumentException("No CurrentContext exist");
                return CurrentContext.Instance;
            }
        }

        /// <summary>
        /// The key joins the fixed prefix with T's name, so each T gets its own slot and contexts
        /// of different types do not overwrite each other.
        /// </summary>
        private static string GetCallContextDataKey() => CallContextLogicalDataKeyPrefix + "`" + typeof(T).AssemblyUnqualifiedName();
        public T Instance => _instance;

        public Context(T instance)
        {
            _instance = instance;
            // The context that was current becomes the parent, forming the chain that Dispose
            // walks back along.
            if (CurrentContext != null)
                _parentContext = CurrentContext;
            CurrentContext = this;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // Only an explicit Dispose restores the parent; a second Dispose returns early at the
            // _disposed check.
            if (!disposing) return;
            CurrentContext = _parentContext;
            _parentContext = null;
            _disposed = true;
        }

        public static T CurrentInstanceOrDefault(T defaultInstance) => CurrentContext != null ? CurrentInstance : defaultInstance;

        public static void Clear()
        {
            // Each Dispose makes the parent current, so the loop stops once the chain reaches a
            // context with no parent.
            while (CurrentContext != null)
            {
                CurrentContext.Dispose();
            }
        }

        public static Context<T> Add(T item)
        {
            return new Context<T>(item);
        }
    }
}
