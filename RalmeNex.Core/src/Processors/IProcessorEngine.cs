/*
 * A processor that is also an enumerable set of child processors with the same T and A. Children
 * are added, removed, counted and looked up by index.
 */
using System.Collections.Generic;

namespace RalmeNex.Processors
{
    public interface IProcessorEngine<T, A> : IProcessor<T, A>, IEnumerable<IProcessor<T, A>> where A : ProcessingArgs
    {
        int Count { get; }

        bool AddProcessor(IProcessor<T, A> processor);
        bool RemoveProcessor(IProcessor<T, A> processor);
        void RemoveAllProcessors();

        IProcessor<T, A> GetProcessor(int index);
    }
}
