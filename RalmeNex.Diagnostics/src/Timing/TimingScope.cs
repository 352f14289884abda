/*
 * Times a block of code on the current thread and files the results in a per-thread
 * TimingRecordsStore. Create returns a real scope only while TimingRecordsStore.WillWrite is set,
 * and otherwise one shared placeholder. The constructor pushes or reuses a store and registers the
 * scope with it. When the scope closes, its data is evaluated into TimingRecords and handed to the
 * store, and a New scope records and pops the store it pushed. The final scope records whatever
 * store is left.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace RalmeNex.Diagnostics.Timing
{
	public class TimingScope : ThreadGlobalScope<TimingTrail>
	{
		/// <summary>
		/// Shared placeholder handed out by Create whenever writing is disabled, so callers get a
		/// usable scope without allocating one.
		/// </summary>
		static TimingScope _oneScope = null;
		static TimingScope()
		{
			_oneScope = new TimingScope ( "DummyScope", ThreadGlobalScopeOption.Off );
		}


		private const string _obsoleteMessage = "Direct construction of TimingScope is highly discouraged and will attract the Roomba taser.  Use the Create(...) factory methods instead.";
		public TimingScope () : this ( string.Empty ) { }

		/// <summary>
		/// Defaults to Normal, which shares the thread's existing store.
		/// </summary>
		public static TimingScope Create ( string name ) { return Create ( name, ThreadGlobalScopeOption.Normal ); }
		public static TimingScope Create ( string name, ThreadGlobalScopeOption option )
		{
			if ( TimingRecordsStore.WillWrite )
				return new TimingScope ( name, option );
			else
			{
				if ( ServiceLocator.DiagTrace.TraceVerbose )
					Debug.WriteLine ( "All writing disabled; returning the placeholder scope" );
				return _oneScope;
			}
		}
		public static TimingScope Create ( ThreadGlobalScopeOption option ) { return Create ( string.Empty, option ); }

		[Obsolete ( _obsoleteMessage )]
		public TimingScope ( ThreadGlobalScopeOption option ) : this ( string.Empty, option ) { }

		string _name = string.Empty;

		[Obsolete ( _obsoleteMessage )]
		public TimingScope ( string name ) : this ( name, ThreadGlobalScopeOption.Normal ) { }
		[Obsolete ( _obsoleteMessage )]
		public TimingScope ( string name, ThreadGlobalScopeOption option ) : base ( new TimingTrail ( true ), option )
		{
			_name = name;
			if ( TimingRecordsStore.WillWrite )
			{
				// A store is pushed when the thread has none yet, whatever the option, or when New
				// asks for its own. Otherwise the enclosing scope's store is reused.
				if ( ( ThreadGlobalContext<TimingRecordsStore>.CurrentContext.ContextData == null ) || ( _option == ThreadGlobalScopeOption.New ) )
				{
					if ( ServiceLocator.DiagTrace.TraceVerbose )
						Debug.WriteLine ( "Creating new store context for " + this.ToString () + " on thread [" + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString () + "]" );

					ThreadGlobalContext<TimingRecordsStore>.CurrentContext.Push ( new TimingRecordsStore () );
				}
				else if ( _option != ThreadGlobalScopeOption.Off )
				{
					if ( ServiceLocator.DiagTrace.TraceVerbose )
						Debug.WriteLine ( "Reusing store context for " + this.ToString () + ", " + ThreadGlobalContext<TimingRecordsStore>.CurrentContext.ContextData.ToString () );
				}

				/* append the marks to the scope */
				if ( _option != ThreadGlobalScopeOption.Off )
				{
					ThreadGlobalContext<TimingRecordsStore>.CurrentContext.ContextData.AppendToScope ();
					if ( ServiceLocator.DiagTrace.TraceVerbose )
						Debug.WriteLine ( string.Format ( "\tStore chain depth: {0}", ThreadGlobalContext<TimingRecordsStore>.CurrentContext.ContextData.Depth.ToString () ) );
				}
			}
			else
				_option = ThreadGlobalScopeOption.Off;
		}

		public void SetMark ( string label )
		{
			// Off scopes, including the placeholder, ignore marks.
			if ( Option != ThreadGlobalScopeOption.Off )
			{
				ScopedData.SetMark ( label );
			}
		}
		public string Name { get { return _name; } }
		public override string ToString ()
		{
			return string.Format ( "{0} ({1})", _name, _option );
		}

		protected override void OnClosingScope ()
		{
			// Only a started trail is closed out. An unfinished one is ended here first, so its
			// timing stops at scope close.
			if ( TimingRecordsStore.WillWrite && ScopedData.Started )
			{
				if ( !ScopedData.Ended ) ScopedData.End ();
				TimingRecordsStore trs = ThreadGlobalContext<TimingRecordsStore>.CurrentContext.ContextData;
				if ( ServiceLocator.DiagTrace.TraceVerbose )
					Debug.WriteLine ( "Closing scope: " + this.ToString () + " at depth " + trs.Depth.ToString () );
				// The evaluated records, named after this scope, become the store's Current before
				// CloseScope runs, so the store closes this scope with these results.
				TimingRecords tr = ScopedData.Evaluate ();
				tr.Name = _name;
				trs.Current = tr;
				trs.CloseScope ();

				// A New scope pushed its own store in the constructor, so it records that store
				// and pops it here, which exposes the enclosing store again.
				if ( _option == ThreadGlobalScopeOption.New )
				{
					if ( ServiceLocator.DiagTrace.TraceVerbose )
						Debug.WriteLine ( string.Format ( "Recording and popping context for: {0}", this.ToString () ) );
					ThreadGlobalContext<TimingRecordsStore>.CurrentContext.ContextData.Record ();
					ThreadGlobalContext<TimingRecordsStore>.CurrentContext.Pop ();
				}

			}
		}
		protected override void OnFinalScope ()
		{
			if ( TimingRecordsStore.WillWrite )
			{
				// The context can be empty here when the last scope was New, because
				// OnClosingScope already recorded and popped its store.
				if ( ThreadGlobalContext<TimingRecordsStore>.CurrentContext.ContextData != null )
				{
					if ( ServiceLocator.DiagTrace.TraceVerbose )
					{
						Debug.WriteLine ( string.Format ( "{{\nFinal scope closed: {0}; Recording scope chain: ", this.ToString () ) );
						Debug.WriteLine ( string.Format ( "{0}", ThreadGlobalContext<TimingRecordsStore>.CurrentContext.ToString () ) );
					}

					ThreadGlobalContext<TimingRecordsStore>.CurrentContext.ContextData.Record ();
					if ( ServiceLocator.DiagTrace.TraceVerbose )
						Debug.WriteLine ( string.Format ( "Store chain after recording: {0}\n}}", ThreadGlobalContext<TimingRecordsStore>.CurrentContext.ToString () ) );
				}
				else
				{
					if ( ServiceLocator.DiagTrace.TraceVerbose )
						Debug.WriteLine ( string.Format ( "No action on Final Scope (last scope must have been New): {0}", ThreadGlobalContext<TimingRecordsStore>.CurrentContext.ToString () ) );

				}
			}
		}
	}
}
