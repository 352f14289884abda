using System;
using System.Diagnostics;

namespace RalmeNex.Diagnostics
{
	/// <summary>
	/// Represents the different ways ContextScopes can deal with the previous
	/// ContextScope.
	/// </summary>
	public enum ThreadGlobalScopeOption
	{
		/// <summary>
		/// Everything is off ... the ContextScope will not push down
		/// onto the ContextStack.
		/// </summary>
		Off = 0,

		/// <summary>
		/// When the ContextScope is constructed, it will determine its previous
		/// context, if any, and add its data to that in the string representation
		/// </summary>
		Normal = 1,

		/// <summary>
		/// When the ContextScope is constructed, it will NOT consider any 
		/// previous ContextScope data and reset the entire context with
		/// just it's data.
		/// </summary>
		New = 2
	}

	/// <summary>
	/// A scope-based, per-thread context manager that implements a internal
	/// stack type of behavior to delineate different scope indicators, such
	/// as how deep the next statement is in the current context, for example.
	/// </summary>
	public abstract class ThreadGlobalScope<T> : IDisposable
	{
		/// <summary>
		/// Shares the switch name used by ServiceLocator.DiagTrace, so one configuration entry
		/// controls both.
		/// </summary>
		private static TraceSwitch _trace = new TraceSwitch("ralmenex.diagnostics", "Debug switch", "Off");

		private bool _disposed = false;
		private T _scopedData = default(T);
		protected ThreadGlobalScopeOption _option;

        /// <summary>
        /// Constructs a new instance of a scope that used the passed in object as a base for scope identification, 
        /// with the option to attach itself to the current context, only close and follow the previous scope, or 
        /// ingnore scope completely.
        /// </summary>
        /// <param name="scopedObject">The object to identify scoping.</param>
        /// <param name="option">The option as to whether to attach to the current scope or what.</param>
		public ThreadGlobalScope(T scopedObject, ThreadGlobalScopeOption option)
		{
            // With Off the scope never pushes and ScopedData stays at its default, so Dispose must
            // not pop for it either.
            _option = option;
            if (_option != ThreadGlobalScopeOption.Off)
            {
                // The push happens before the data is set, so the frame holds this scope object,
                // not scopedObject.
                ThreadGlobalContext<ThreadGlobalScope<T>>.CurrentContext.Push(this);
                _scopedData = scopedObject;
            }
		}

		public T ScopedData
		{
			get
			{
				return _scopedData;
			}
		}

		public ThreadGlobalScopeOption Option
		{
			get
			{
				return _option;
			}
		}

        /// <summary>
        /// Disposes the scope.
        /// </summary>
		public void Dispose()
		{
			if(_trace.TraceVerbose)
			{
				Trace.WriteLine(string.Format("Disposing scope {0}", this.ToString()));
			}

			// Repeated Dispose calls only trace; the pop and callbacks run once.
			if(!_disposed)
			{
				// clean up state
				_disposed = true;

				if(_option != ThreadGlobalScopeOption.Off)
				{
					if(_trace.TraceVerbose)
					{
						Trace.WriteLine("....closing intermediate scope.");
					}

					// send the message and let the implementation deal with it
					this.OnClosingScope();

					// before we pop it, save a copy
					ThreadGlobalContext<ThreadGlobalScope<T>> c = ThreadGlobalContext<ThreadGlobalScope<T>>.CurrentContext;
					if(_trace.TraceVerbose)
					{
						Trace.WriteLine(string.Format("....popping @ {0}", ThreadGlobalContext<ThreadGlobalScope<T>>.StackDepth));
					}

					// now pop off the scope to see if it made it to the top
					c.Pop();

					if(_trace.TraceVerbose)
					{
						Trace.WriteLine(string.Format("....popped to {0}", ThreadGlobalContext<ThreadGlobalScope<T>>.StackDepth));
					}

					// now that we have popped, see if there's anything left ... means this is
					// the bottom-most context ... end of the line ... all done!
					if(ThreadGlobalContext<ThreadGlobalScope<T>>.StackDepth == 0)
					{
						if(_trace.TraceVerbose)
						{
							Trace.WriteLine(string.Format("....final scope closed.", c.Depth));
						}

						this.OnFinalScope();
					}
				}
			}
		}

		/// <summary>
		/// Called once per non-Off scope on disposal, before its frame is popped.
		/// </summary>
		protected abstract void OnClosingScope();

		/// <summary>
		/// Called after the last frame on the thread is popped, following that scope's
		/// OnClosingScope.
		/// </summary>
		protected abstract void OnFinalScope();
	}
}
