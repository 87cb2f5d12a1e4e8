/*
 * Stores a named collection and converts it to and from the domain Collection, carrying the item
 * count across.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using QuasaRo.Common.Data;
using Enum = System.Enum;

namespace QuasaRo.Core.Common.DbEntities
{
	[Serializable]
	public class DbCollection : IItem<int>
	{
        public DbCollection()
        {
        }

        public DbCollection(Collection collection)
        {
            // Null input is rejected up front.
            if (collection == null) throw new ArgumentNullException("collection");
            Id = collection.Id;
            Name = collection.Name;
            NumberOfItems = collection.NumberOfItems;
        }

		public int Id { get; set; }

		public string Name { get; set; }

        /// <summary>
        /// NotMapped keeps the count out of the table, so it is never read from or written to the
        /// database and stays 0 unless set in code.
        /// </summary>
        [NotMapped]
        public int NumberOfItems { get; set; }

        public Collection ToCollection()
		{
			return new Collection
			{
				Id = Id,
				Name = Name,
				NumberOfItems = NumberOfItems
			};
		}
	}
}
