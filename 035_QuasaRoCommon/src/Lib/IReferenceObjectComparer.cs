namespace QuasaRo.Common.Lib
{
    /// <summary>
    /// A comparer for reference objects
    /// </summary>
    /// <remarks>
    /// This interface is used as a wrapper to use <see cref="System.Object.ReferenceEquals"/> in unit tests
    /// </remarks>
    public interface IReferenceObjectComparer
    {
        /// <summary>
        /// Checks whether the two supplied objects have the same reference
        /// </summary>
        /// <param name="a">The first object to check</param>
        /// <param name="b">The second object to check</param>
        /// <returns>true if <paramref name="a"/> and <paramref name="b"/> have same reference, otherwise <see langword="false"/></returns>
        bool AreSameReferenceObject(object a, object b);
    }
}
