using System.Linq;

namespace RalmeNex.Crypto
{
    /// <summary>
    /// This describes a provider that loads and persists a key set.
    /// </summary>
    public interface IKeySetProvider
    {
        /// <summary>
        /// This method loads the key set from its existing storage point
        /// and returns it.
        /// </summary>
        /// <returns>The <see cref="KeySet"/>.</returns>
        KeySet LoadFromStore();
        /// <summary>
        /// This method saves the key set to the underlying storage mechanism.
        /// </summary>
        /// <param name="keySet">The <see cref="KeySet"/> being persisted.</param>
        void SaveToStore(KeySet keySet);
        /// <summary>
        /// Clears this particular key set from the underlying store, ensuring
        /// that a subsequent load will return a clean instance.
        /// </summary>
        void ClearStore();
    }
}
