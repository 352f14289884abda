using System;
using System.Collections.Generic;
using System.Text;
using RalmeNex.Configuration;

namespace RalmeNex.Processors
{
    /// <summary>
    /// This is the base arguments object sent to a processing agent.
    /// Sub-classes may carry additional data for the processors.
    /// </summary>
    [Serializable()]
    public class ProcessingArgs
    {
        /// <summary>
        /// A single shared instance; any subclass state added later would be shared by every caller
        /// that uses Empty.
        /// </summary>
        private static readonly ProcessingArgs _empty;

        static ProcessingArgs() { _empty = new ProcessingArgs(); }

        /// <summary>
        /// This is an empty args object so that there is ALWAYS one
        /// available even if none specified.
        /// </summary>
        public static ProcessingArgs Empty
        {
            get { return _empty; }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public ProcessingArgs() { }
    }
    /// <summary>
    /// A processor that runs an ordered chain of child processors on a target.
    /// Processing stops at the first child processor that fails.
    /// </summary>
    /// <typeparam name="T">The type of object to process</typeparam>
    /// <typeparam name="A">The args package provided to the processors</typeparam>
    public class ProcessorEngineBase<T, A> : ProcessorBase<T, A>, IProcessorEngine<T, A>
        where A : ProcessingArgs
    {
        #region Private Fields

        /// <summary>
        /// SUB PROCESSORS TO THIS PROCESSOR.
        /// 
        /// This is an ordered linked list, so processors are run in the order
        /// they were added.
        /// </summary>
        private LinkedList<IProcessor<T, A>> _processors = null;

        #endregion

        #region Constructors

        /// <summary>
        /// This defines a set of processors
        /// </summary>
        /// <param name="processors">The IEnumerable processor group</param>
        public ProcessorEngineBase(IEnumerable<IProcessor<T, A>> processors)
            : base(string.Format("Generic Processor Engine ({0})", typeof(T).Name))
        {
            // The given sequence is copied, so later changes to the caller's collection do not
            // reach the engine; a null sequence throws here.
            _processors = new LinkedList<IProcessor<T, A>>(processors);
        }

        /// <summary>
        /// This defines processors under an override mode
        /// </summary>
        /// <param name="processors">The IEnumerable processor group</param>
        /// <param name="mode">The override</param>
        public ProcessorEngineBase(IEnumerable<IProcessor<T, A>> processors, SystemModeConfigurationElement mode)
            : base(string.Format("Generic Processor Engine ({0})", typeof(T).Name), mode)
        {
            _processors = new LinkedList<IProcessor<T, A>>(processors);
        }

        /// <summary>
        /// By default no processors are handled
        /// </summary>
        public ProcessorEngineBase()
            : base(string.Format("Generic Processor Engine ({0})", typeof(T).Name))
        {
            _processors = new LinkedList<IProcessor<T, A>>();
        }

        /// <summary>
        /// By default no processors are handled
        /// </summary>
        public ProcessorEngineBase(SystemModeConfigurationElement mode)
            : base(string.Format("Generic Processor Engine ({0})", typeof(T).Name), mode)
        {
            _processors = new LinkedList<IProcessor<T, A>>();
        }

        #endregion

        #region IProcessor<T> Members

        /// <summary>
        /// Type-safe enumerator
        /// This lets the object be its own collection
        /// </summary>
        /// <returns>The enumerator for processors</returns>
        IEnumerator<IProcessor<T, A>> IEnumerable<IProcessor<T, A>>.GetEnumerator()
        {
            return _processors.GetEnumerator();
        }

        /// <summary>
        /// Non type-safe enumerator
        /// This lets the object be its own collection
        /// </summary>
        /// <returns>The enumerator for processors</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _processors.GetEnumerator();
        }

        /// <summary>
        /// This allows a count of how many subprocessors
        /// </summary>
        public int Count
        {
            get { return _processors.Count; }
        }

        /// <summary>
        /// This adds an IProcessor to the collection of processor "items". 
        /// </summary>
        /// <param name="processor">The IProcessor to add to the processor collection</param>
        /// <returns>True if processor added successfully</returns>
        public bool AddProcessor(IProcessor<T, A> processor)
        {
            return OnAddProcessor(processor);
        }

        /// <summary>
        /// This removes an IProcessor from the collection of processor "items". 
        /// </summary>
        /// <param name="processor">The IProcessor to remove from the processor collection</param>
        /// <returns>True if processor removed successfully, false if the processor was not found</returns>
        public bool RemoveProcessor(IProcessor<T, A> processor)
        {
            return OnRemoveProcessor(processor);
        }

        /// <summary>
        /// Use with prudence, this removes all child processors
        /// </summary>
        public void RemoveAllProcessors()
        {
            OnRemoveAllProcessors();
        }

        /// <summary>
        /// This method allows you to get a processor at a specific index.
        /// Used principally as a debugging/reflection tool
        /// </summary>
        /// <param name="index">The index in the enumerable list</param>
        /// <returns>The processor at the index, null if not found</returns>
        /// <remarks>This is very inefficient, but a linked list is not a "by index" data structure.
        /// It is suitable for debugging tools and estimation, not necessarily timing tools</remarks>
        public IProcessor<T, A> GetProcessor(int index)
        {
            LinkedListNode<IProcessor<T, A>> node = null;

            // An index out of range returns null rather than throwing, the same result as a stored
            // null processor.
            if (index >= 0 && index < _processors.Count)
            {
                node = _processors.First;

                // Walks from the head, so the cost grows with the index; index 3 follows Next
                // three times.
                for (int i = 0; i < index; i++)
                {
                    node = node.Next;
                }
            }

            if (node != null)
            {
                return node.Value;
            }

            return null;
        }

        /// <summary>
        /// Override to add a processor
        /// </summary>
        /// <param name="processor">The IProcessor instance to add</param>
        /// <returns>True to add</returns>
        protected virtual bool OnAddProcessor(IProcessor<T, A> processor)
        {
            // Added at the end, so run order is insertion order. The same processor may be added
            // twice and would then run twice.
            _processors.AddLast(processor);

            return true;
        }

        /// <summary>
        /// Override to remove a processor
        /// </summary>
        /// <param name="processor">The IProcessor to remove</param>
        /// <returns>True to remove</returns>
        protected virtual bool OnRemoveProcessor(IProcessor<T, A> processor)
        {
            // LinkedList.Remove takes out only the first matching node, so a processor added twice
            // stays in the chain once.
            return _processors.Remove(processor);
        }

        /// <summary>
        /// Override to remove all processors
        /// </summary>
        protected virtual void OnRemoveAllProcessors()
        {
            if (_processors != null)
            {
                _processors.Clear();
            }
        }

        #endregion

        /// <summary>
        /// Runs each child processor in order, stopping at the first failure
        /// </summary>
        /// <param name="target">The object to process</param>
        /// <param name="args">The arguments object to send to the processors</param>
        /// <returns>True if successful</returns>
        protected override bool OnProcess(T target, A args)
        {
            // Starts true, so an empty chain reports success.
            bool result = true;

            OnProcessStatus(this, new ProcessorStatusEventArgs(Name,
                string.Format("Processor Engine starting to process {0} processors", Count.ToString())));

            if (_processors != null)
            {
                // HERE IS WHERE WE PROCESS EACH PROCESSOR IN A CHAIN
                foreach (IProcessor<T, A> processor in _processors)
                {
                    // An exception from a child is recorded as a failure reason and turned into a
                    // false return; it is not rethrown to the caller.
                    try
                    {
                        // THIS PASSES THE TRANSACTION SETTING TO EACH PROCESSOR
                        processor.UseTransactions = this.UseTransactions;

                        // RUN THE CHILD PROCESSOR ON THE TARGET
                        result &= processor.Process(target, args);

                        // result only flips to false on this child's failure, and the method
                        // returns at once, so later children never run after a failure.
                        if (!result)
                        {
                            _failureReasons.Add(new ProcessorFailureReason(
                                Name,
                                string.Format("The child processor [{0}] failed: {1}",
                                processor.Name, processor.ToString())));

                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        _failureReasons.Add(new ProcessorFailureReason(Name,
                            ex.Message));

                        Log.Error(_failureReasons);
                        Log.Error(ex);

                        return false;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// This gets the object as a printable string for longging
        /// </summary>
        /// <param name="level">The level of indent to use</param>
        /// <returns>The string representation of this object</returns>
        public override string ToString(int level)
        {
            StringBuilder str = new StringBuilder();

            str.AppendLine(base.ToString(level));

            // Children are printed one indent level deeper than the engine itself.
            level++;
            foreach (IProcessor<T, A> processor in _processors)
            {
                str.AppendLine(processor.ToString(level));
            }
            level--;

            return str.ToString();
        }

        #region Private Methods

        /// <summary>
        /// Creates the NAME for help with debugging
        /// </summary>
        /// <returns>The name encapsulated</returns>
        private string getName()
        {
            return string.Format("Generic Processor Engine ({0})", typeof(T).Name);
        }

        #endregion
    }
}
