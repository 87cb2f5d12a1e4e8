using System;

namespace QuasaRo.Common.Data
{
	/// <summary>
	/// 	Interface for Items
	/// </summary>
	/// <typeparam name="T"> Type of the Id for the Item</typeparam>
	public interface IItem<T>
	{
		/// <summary>
		/// 	Id of the Item
		/// </summary>
		T Id { get; set; }
	}
}
