using System;
using System.Text;
using System.Threading;

namespace RalmeNex.Diagnostics
{
	/// <summary>
	/// A per-thread stack-based context used with the
	/// ThreadGlobalScope class to determine logging and processing scope.
	/// </summary>
	public class ThreadGlobalContext<T>
	{
		// we must have a per-thread context, so we'll make sure this field is
		// tagged as such
		[ThreadStatic]
		private static ThreadGlobalContext<T> _currentContext = null;
		/// <summary>
		/// Counts frames pushed on this thread only; each thread starts at zero because the field
		/// is thread-static. Push increments and Pop decrements it, so unbalanced calls leave it
		/// wrong.
		/// </summary>
		[ThreadStatic]
		private static ushort _stackDepth = 0;
		/// <summary>
		/// Link to the frame below this one; a null here marks the bottom of the chain.
		/// </summary>
		private ThreadGlobalContext<T> _previous = null;
		private T _data = default(T);
		private ushort _depth;
		private Thread _contextThread;

		/// <summary>
		/// Gets the static CurrentContext instance of the ContextStack.
		/// It is like a singleton instance of the ContextStack class, but
		/// since we don't have per-thread singletons, it isn't truly a
		/// singleton.
		/// </summary>
		public static ThreadGlobalContext<T> CurrentContext
		{
			get
			{
				// if there is no current context, then we're on a thread that 
				// has never used it and we need to create one
				if(_currentContext == null)
				{
					// This first instance is a base frame with depth 0 and default data; pushed
					// frames stack on top of it.
					_currentContext = new ThreadGlobalContext<T>();
				}

				// return the current context once we are sure it has been set
				return _currentContext;
			}
		}

		/// <summary>
		/// Gets the number of frames currently pushed on this thread.
		/// </summary>
		public static ushort StackDepth
		{
			get { return _stackDepth; }
		}

		/// <summary>
		/// Default constructor for a ContextStack.
		/// </summary>
		public ThreadGlobalContext()
		{
            // A frame created while a context exists must be on that context's thread, otherwise
            // construction throws.
            if(_currentContext != null)
            {
                _contextThread = _currentContext.ContextThread;
                if (_contextThread != Thread.CurrentThread)
                    throw new InvalidOperationException("Cannot add scope across threads.");
            }
            else
            {
                _contextThread = Thread.CurrentThread;
            }
		}

        /// <summary>
        /// Gets or sets the user data associated with this frame in the scope.
        /// Must be called on the context frame to be interpreted properly.
        /// </summary>
        public T ContextData
        {
            get { return _data; }
            set { _data = value; }
        }

		/// <summary>
		/// Gets the number of frames deep this context is.
		/// </summary>
		public ushort Depth
		{
			get { return _depth; }
		}

		/// <summary>
		/// Pushes a new frame holding the given data onto the context.
		/// </summary>
		public void Push(T scopedData)
		{
			// The new frame records the already-incremented depth, so the first push gets depth 1,
			// the second depth 2.
			ThreadGlobalContext<T> c = new ThreadGlobalContext<T>();
			c._data = scopedData;
			_stackDepth++;
			c._depth = _stackDepth;
			// Frames are linked from the thread-static current context, not from this instance, so
			// pushing through any instance affects the current thread's chain.
			c._previous = _currentContext;
			_currentContext = c;
		}

		/// <summary>
		/// Switches back to the last context on Pop.
		/// </summary>
		public void Pop()
		{
			// Callers must pair each Pop with an earlier Push; popping past the base frame leaves
			// the current context null, and the next CurrentContext read builds a fresh one.
			_currentContext = _currentContext._previous;
			_stackDepth--;
		}

		/// <summary>
		/// Gets the thread instance on which this context resides.
		/// </summary>
		public Thread ContextThread
		{
			get { return _contextThread; }
		}

		public override string ToString()
		{
			// Walks from the newest frame to the oldest, indenting each older frame one more tab.
			ThreadGlobalContext<T> c = _currentContext;
			StringBuilder sb = new StringBuilder();
			int i = 0;
			while(c != null)
			{
                sb.AppendFormat("{0}{3} [{1}] - {2}\n", tabs(i++), c.Depth, c.ContextData == null ? "<null>" : c.ContextData.ToString(), typeof(T).Name);
				c = c._previous;
			}

			return sb.ToString();
		}

        private string tabs(int number)
        {
            StringBuilder tabs = new StringBuilder();
            for (int j = 0; j < number; j++)
            {
                tabs.Append("\t");
            }

            return tabs.ToString();
        }
    }
}
