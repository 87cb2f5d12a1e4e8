namespace QuasaRo.EPiServer.Common
{
    /// <summary>
    /// Interface for items that can be marked as read only but can also create writable instances of itself.
    /// </summary>
    /// <typeparam name="T">The type of the object implementing the interface.</typeparam>
    public interface IReadOnlyItem<out T> where T : class
	{
		/// <summary>
		/// Gets a value indicating whether this instance is read only.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is read only; otherwise, <c>false</c>.
		/// </value>
		bool IsReadOnly { get; }

		/// <summary>
		/// Creates a writable clone of this instance.
		/// </summary>
		/// <returns>Writable clone of type</returns>
		T CreateWritableClone();

		/// <summary>
		/// Marks this instance as read only.
		/// </summary>
		void MakeReadOnly();
	}
}
