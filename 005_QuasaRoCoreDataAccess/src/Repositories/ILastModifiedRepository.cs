using System;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Defines repository that supports last modified.
    /// </summary>
	public interface ILastModifiedRepository
	{
		/// <summary>
		/// Returns the date when the last modification was made, based on all
		/// tracked changes.
		/// </summary>
		DateTimeOffset LastModified { get; }
	}
}
