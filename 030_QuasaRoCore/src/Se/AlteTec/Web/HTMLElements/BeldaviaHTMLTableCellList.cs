using System;
using System.Collections;

namespace Se.AlteTec.Web.HTMLElements
{
	// A strongly typed collection of BeldaviaHTMLTableCell objects.
	public class BeldaviaHTMLTableCellList : CollectionBase
	{		
		//  Indexer property
		public BeldaviaHTMLTableCell this[int i] {
			get {
				// The cast cannot fail, because validation lets only cells into the list.
				return (BeldaviaHTMLTableCell)List[i];
			}
			set {
				List[i] = value;
			}
		}

		// Constructor
		public BeldaviaHTMLTableCellList() { }

		//  Strongly typed methods to access the collection

		public int Add(BeldaviaHTMLTableCell beldaviaHTMLTableCell) {
			// Returns the new cell's zero-based position.
			return List.Add(beldaviaHTMLTableCell);
		}

		public void Remove(BeldaviaHTMLTableCell beldaviaHTMLTableCell) {
			// Throws ArgumentException if the cell is not in the list.
			List.Remove(beldaviaHTMLTableCell);
		}

		public int GetIndex(BeldaviaHTMLTableCell beldaviaHTMLTableCell)
		{
			// Matches by reference only, so an equal but distinct cell is not found, unlike
			// Remove, which uses Equals.
			for(int i = 0 ; i < Count ; i++)
			{
				// Compared by reference
				if((object)this[i] == (object)beldaviaHTMLTableCell)
				{
					return i;
				}
			}
			// Returned when the list is empty or the cell is not in it.
			return -1;
		}

		public void Insert(int index, BeldaviaHTMLTableCell beldaviaHTMLTableCell)
		{
			List.Insert(index, beldaviaHTMLTableCell);
		}

		// Implements the verification logic for the BeldaviaHTMLTableCell collection.
		protected override void OnInsert(int index, object value) {
			if(!(value is BeldaviaHTMLTableCell)) {
				throw new ArgumentException("value must be of type BeldaviaHTMLTableCell.", "value");
			}
		}
		// Implements the verification logic for the BeldaviaHTMLTableCell collection.
		protected override void OnRemove(int index, object value) {
			if(!(value is BeldaviaHTMLTableCell)) {
				throw new ArgumentException("value must be of type BeldaviaHTMLTableCell.", "value");
			}
		}
		// Implements the verification logic for the BeldaviaHTMLTableCell collection.
		protected override void OnSet(int index, object oldValue, object newValue) {
			if(!(newValue is BeldaviaHTMLTableCell)) {
				throw new ArgumentException("newValue must be of type BeldaviaHTMLTableCell.", "newValue");
			}
		}
		// Implements the verification logic for the BeldaviaHTMLTableCell collection.
		protected override void OnValidate(Object value) {
			// Runs before every insert, set and remove, so null is rejected too, because null is
			// never a BeldaviaHTMLTableCell.
			if(!(value is BeldaviaHTMLTableCell)) {
				throw new ArgumentException("value must be of type BeldaviaHTMLTableCell.");
			}
		}
	}
}
