using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace RalmeNex.Diagnostics.Timing
{
	/// <summary>
	/// Provides a mechanism for storing timing records for analysis and persistence elsewhere. Is useful
	/// mainly for unit tests and instrumentation.
	/// Also, there is a mechanism to store the records off by thread.
	/// </summary>
	public class TimingRecordsStore
	{
		/// <summary>
		/// Autorecord is RecordOnReset combined with RecordOnDestuction.
		/// </summary>
		[Flags]
		public enum RecoringOptions
		{
			ManualRecord = 0x00,
			RecordOnReset = 0x01,
			RecordOnDestuction = 0x02,
			Autorecord = 0x03
		}

		private TimingRecords _head = null;
		private int _depth = 0;
		private Thread _contextThread = null;
		private static IEnumerable<ITimingRecordsWriter> _writers = null;
		private static bool _willWrite = false;
		private RecoringOptions _options = RecoringOptions.Autorecord;

        /// <summary>
        /// Writers are resolved once per process, so configuration changes after the first use of
        /// this type have no effect.
        /// </summary>
        static TimingRecordsStore()
        {
            _writers = ServiceLocator.GetTimingRecordsWriterFactory().GetWriters();
            // MoveNext checks only that at least one writer exists; with none, every recording
            // method does nothing.
            _willWrite = _writers != null && _writers.GetEnumerator().MoveNext();
        }

		/// <summary>
		/// Assigns the current thread as the context thread and sets continuous storage,
		/// default.
		/// </summary>
		public TimingRecordsStore() : this(RecoringOptions.Autorecord)
		{
		}

		/// <summary>
		/// Assigns the current thread as the context thread and sets the option
		/// for how automatic recording can be triggered.
		/// </summary>
		/// <param name="options"></param>
		public TimingRecordsStore(RecoringOptions options)
		{
			_contextThread = Thread.CurrentThread;
			_options = options;
		}

		public static bool WillWrite
		{
			get { return _willWrite; }
		}

		public void AppendToScope()
		{
			// With no writers no tree is built, so Current stays null.
			if(_willWrite)
			{
				// if there's no current records then we're just starting or 
				// has been reset and then we don't need to worry about a
				// parent or tying it to the last one
				TimingRecords r = new TimingRecords();

				// set up for going down the tree
				// and our next set
				if(_head != null)
				{
					r.Parent = _head;

					// The new set is appended after any earlier siblings, keeping the children in
					// order.
					_head.Children.AddLast(r);
				}

				// push down
				_head = r;
				// track our depth
				_depth++;
			}
		}

		/// <summary>
		/// Gets/sets the current timing records instance that represents the point in the
		/// current context.
		/// </summary>
		public TimingRecords Current
		{
			get { return _head; }
			set
			{
				if(ServiceLocator.DiagTrace.TraceVerbose)
				{
					Trace.WriteLine(string.Format("Replacing Current TimingRecords named [{0}] with {1} children.", _head?.Name, _head?.Children.Count));
				}

				if(_head == null)
					_head = new TimingRecords();

				// Copies the name, duration and records of value into the existing head and keeps
				// its children; a null value throws.
				_head.Name = value.Name;
				_head.OverallDuration = value.OverallDuration;
				_head.AddRange(value);

				if(ServiceLocator.DiagTrace.TraceVerbose)
				{
					Trace.WriteLine(string.Format("Replaced Current TimingRecords with name [{0}] and {1} children.", _head.Name, _head.Children.Count));
				}
			}
		}

		/// <summary>
		/// Closes the current scope of the timings.
		/// </summary>
		public void CloseScope()
		{
			// The root has no parent, so closing it only lowers the depth.
			if(_head != null && _head.Parent != null)
			{
				LinkedListNode<TimingRecords> n = null;
				TimingRecordsList l = _head.Parent.Children;

				n = l.Find(_head);
				if(n != null)
				{
					// if there's a next, set it to the head
					if(n.Next != null)
					{
						// A head that has a next sibling moves to that sibling, not to the parent.
						_head = n.Next.Value;
					}
					else
					{
						// otherwise we set head to its parent
						_head = n.Value.Parent;
					}
				}
				else
				{
					if(ServiceLocator.DiagTrace.TraceVerbose)
					{
						Debug.WriteLine("Current head not a child of previous head; IMPOSSIBLE!");
					}
				}

				// track our depth
				_depth--;
			}
			else
			{
				if(_depth > 0)
					_depth--;
				// no parent, so nothing to do!
			}
		}

		/// <summary>
		/// Gets the depth the recorded set reached.
		/// </summary>
		public int Depth
		{
			get { return _depth; }
		}

		/// <summary>
		/// Resets the current recording and releases the children.
		/// </summary>
		public void Reset()
		{
			// Only the two listed values trigger a record; RecordOnDestuction or ManualRecord just
			// clear.
			switch(_options)
			{
				case RecoringOptions.RecordOnReset:
				case RecoringOptions.Autorecord:
					this.Record();
					break;
				default:
					// Do nothing!
					break;
			}

			internalReset();
		}

		/// <summary>
		/// Records the current timings to the given writers.
		/// </summary>
		public void Record()
		{
			if(_willWrite)
			{
				foreach(ITimingRecordsWriter w in _writers)
				{
					// Writers get the recording thread's id, not the id of the thread calling
					// Record.
					w.StoreTimingRecords(string.Format("Thread {0}", _contextThread.ManagedThreadId), _head);
				}

				// The head is cleared after a write but depth is kept.
				internalReset();
			}
		}

		public void WriteRecords(TimingRecords records)
		{
			if(_willWrite)
			{
				foreach(ITimingRecordsWriter w in _writers)
				{
					w.StoreTimingRecords(string.Format("Thread {0}", _contextThread.ManagedThreadId), records);
				}
			}
		}

		private void internalReset()
		{
			_head = null;
		}

		public override string ToString()
		{
			if(_head != null)
			{
				return string.Format("{0} on thread [{1}]", _head.ToString(), Thread.CurrentThread.ManagedThreadId);
			}
			else
			{
				return string.Format("<empty store> on thread [{0}]", Thread.CurrentThread.ManagedThreadId);
			}
		}
	}
}
