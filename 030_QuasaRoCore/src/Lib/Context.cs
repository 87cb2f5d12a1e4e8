/*
 * Keeps a stack of values of type T in CallContext logical data, so code later in the same logical
 * call can read the value without it being passed along. Creating a Context<T> makes it current
 * and remembers the previous one as its parent. Disposing it makes that parent current again, so
 * contexts nest like using blocks. Reads go through CurrentContext, CurrentInstance or
 * CurrentInstanceOrDefault, and Clear unwinds the whole stack.
 */
using System;
using System.Runtime.Remoting.Messaging;
using QuasaRo.Common.Lib.Reflection;

namespace QuasaRo.Core.Lib
{
    [Serializable]
    public class Context<T> : IDisposable
    {
        private const string CallContextLogicalDataKeyPrefix = "QuasaRo.Common.Context";
        private readonly T _instance;
        private bool _disposed;
        private Context<T> _parentContext;

        public static Context<T> CurrentContext
        {
            get
            {
	            // Reference-type contexts are stored inside a RefObjectWrapper, so the stored
	            // object is unwrapped before the type check; an empty slot or an object of another
	            // type yields null.
	            var obj = CallContext.LogicalGetData(GetCallContextDataKey());
	            if (!typeof (T).IsValueType)
		            obj = (obj as RefObjectWrapper<Context<T>>)?.Value;

	            return obj as Context<T>;
            }
            private set
	        {
		        // The key joins a fixed prefix with a name taken from typeof(T), so the slot
		        // depends on T; setting null stores null unwrapped, which empties the slot.
		        var key = GetCallContextDataKey();
		        object val = value;
		        if (value != null && !typeof(T).IsValueType)
			        val = new RefObjectWrapper<Context<T>> {Value = value};

		        CallContext.LogicalSetData(key, val);
	        }
        }

		static string GetCallContextDataKey()
		{
			return CallContextLogicalDataKeyPrefix + "`" + typeof (T).AssemblyUnqualifiedName();
		}

        public static T CurrentInstance
        {
            get
            {
                // Throws ArgumentException when no context of this T is current;
                // CurrentInstanceOrDefault avoids that.
                if (CurrentContext == null)
                    throw new ArgumentException("No CurrentContext exist");

                return CurrentContext.Instance;
            }
        }

        public T Instance
        {
            get { return _instance; }
        }

        public Context(T instance)
        {
            _instance = instance;
            // The context current before this one becomes its parent and is restored on Dispose.
            if (CurrentContext != null)
            {
                _parentContext = CurrentContext;
            }
            CurrentContext = this;
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            // A second Dispose does nothing; otherwise the saved parent becomes current whatever
            // context is current at that moment, so disposing out of order also drops the contexts
            // created later.
            if (_disposed)
                return;

            if (!disposing)
                return;

            // put the parent context as current context again
            CurrentContext = _parentContext;
            _parentContext = null;

            _disposed = true;
        }

        /// <summary>
        /// Will return the context instance of the current context or default value if null
        /// </summary>
        public static T CurrentInstanceOrDefault(T defaultInstance)
        {
            if (CurrentContext != null)
                return CurrentInstance;

            return defaultInstance;
        }

        /// <summary>
        /// The context instance of the current context, or default(T) when there is none.
        /// </summary>
        public static T CurrentInstanceOrDefault()
        {
            return CurrentInstanceOrDefault(default(T));
        }

        /// <summary>
        /// Clear the current context and move up the stack
        /// </summary>
        public static void Clear()
        {
            // Each Dispose replaces the current context with its parent, so the loop walks up
            // until the slot is empty.
            while (CurrentContext != null)
            {
                CurrentContext.Dispose();
            }
        }

        /// <summary>
        /// Easy add with using() for more readable code
        /// </summary>
        public static Context<T> Add(T item)
        {
            return new Context<T>(item);
        }
    }

    [Serializable]
    internal class RefObjectWrapper<T> : MarshalByRefObject
    {
	    public T Value { get; set; }
    }
}
