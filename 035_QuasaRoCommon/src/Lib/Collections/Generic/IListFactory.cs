using System.Collections.Generic;

namespace QuasaRo.Common.Lib.Collections.Generic
{
    /// <summary>
    /// Provides a factory for creating instances of lists. Used when standardized lists which differs from each other is needed, this replaces the usage of <see cref="List{T}"/> directly.
    /// </summary>
    /// <typeparam name="T">The type of items/elements in the list</typeparam>
    /// <typeparam name="TList">The type of list</typeparam>
    public interface IListFactory<out T, TList> where TList : IList<T>
    {
        /// <summary>
        /// Creates an empty list with the given starting capacity.
        /// </summary>
        TList Create(int capacity);

        /// <summary>
        /// Returns the index of the first element matching the predicate.
        /// </summary>
        int FindIndex(TList list, System.Predicate<T> match);
    }
}
