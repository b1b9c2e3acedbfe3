using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace CommonLib.HelperCode
{
	/// <summary>
	/// Implements an <see cref="ObservableCollection"/> supporting bulk operations
	/// </summary>
	public class ExtendedObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
	{
		/// <summary>
		/// Creates a collection that supports bulk operations.
		/// Such a collection will fire property change notifications once per bulk operation
		/// as opposed to multiple times for each added element.
		/// <seealso cref="System.Collections.ObjectModel.ObservableCollection"/>
		/// </summary>
		public ExtendedObservableCollection() { }

		/// <summary>
		/// Creates a collection that supports bulk operations.
		/// Such a collection will fire property change notifications once per bulk operation
		/// as opposed to multiple times for each added element.
		/// </summary>
		/// <param name="list">The list of objects to build the collection with</param>
		/// <seealso cref="System.Collections.ObjectModel.ObservableCollection"/>
		public ExtendedObservableCollection(List<T> list) : base(list) { }

		/// <summary>
		/// Creates a collection that supports bulk operations.
		/// Such a collection will fire property change notifications once per bulk operation
		/// as opposed to multiple times for each added element.
		/// </summary>
		/// <param name="collection">The collection of objects to build the collection with</param>
		/// <seealso cref="System.Collections.ObjectModel.ObservableCollection"/>
		public ExtendedObservableCollection(IEnumerable<T> collection) : base(collection) { }

		/// <summary>
		/// Adds the elements of the specified collections to the end of the <see cref="ExtendedObservableCollection{T}"/>.
		/// </summary>
		/// <param name="dataToAdd">The collections whose elements should be added to the end of the <see cref="ExtendedObservableCollection{T}"/>.</param>
		public void AddRange(params IEnumerable<T>[] dataToAdd)
		{
			// Throws if a CollectionChanged handler tries to modify the collection while a
			// notification is in progress.
			this.CheckReentrancy();
			// The list is materialised once, so the sources are enumerated only once even if
			// they are lazy.
			var newItems = dataToAdd.SelectMany(x => x).ToList();
			// Writing to Items bypasses the per-item events, so listeners get one notification for
			// the whole batch.
			this.Items.AddAll(newItems);

			// "Count" and "Item[]" are the property names ObservableCollection raises itself, so
			// bindings refresh as they would for a single add.
			this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
			this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Removes the elements of the specified collections from the <see cref="ExtendedObservableCollection{T}"/>.
		/// </summary>
		/// <param name="dataToRemove">The collections whose elements should be removed from the <see cref="ExtendedObservableCollection{T}"/>.</param>
		public void RemoveRange(IEnumerable<T> dataToRemove)
		{
			this.CheckReentrancy();
			// A snapshot is taken first, so removal does not enumerate a sequence that depends on
			// this collection. Remove deletes only the first equal item and ignores items that are
			// absent.
			foreach (var data in dataToRemove.ToList())
			{
				this.Items.Remove(data);
			}
			// One set of notifications is sent for the whole removal rather than one per item.
			this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
			this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Clears the existing set of items and adds the elements of the specified collections to the end of the <see cref="ExtendedObservableCollection{T}"/>.
		/// </summary>
		/// <param name="arrayOfItemLists">The object collections from which any object can be added to the collection. Null object collections are skipped.</param>
		public void SetItems(params IEnumerable<T>[] arrayOfItemLists)
		{
			this.CheckReentrancy();
			// Clear and refill without events, then send a single Reset, so views rebuild once.
			// Null lists are skipped.
			this.Items.Clear();
			foreach (var items in arrayOfItemLists.Where(i => i != null).SelectMany(i => i))
			{
				this.Items.Add(items);
			}

			this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
			this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			// Reset carries no item list, so listeners have to re-read the whole collection.
			this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Sorts the items of the collection in ascending order according to the set comparer or the default comparer for the item type.
		/// </summary>
		public void Sort()
		{
			(this.Items as List<T>).Sort();
			this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Sorts the items of the collection in ascending order using the specified comparer.
		/// </summary>
		/// <param name="comparer">The comparer to use when comparing elements.</param>
		public void Sort(IComparer<T> comparer)
		{
			(this.Items as List<T>).Sort(comparer);
			this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Sorts the elements in a range of elements in the collection using the specified comparer.
		/// </summary>
		/// <param name="index">The zero-based starting index of the range to sort.</param>
		/// <param name="count">The length of the range to sort.</param>
		/// <param name="comparer"> The <see cref="IComparer{T}"/> implementation to use when comparing elements, or a null reference (Nothing in Visual Basic) to use the default comparer Default. </param>
		public void Sort(int index, int count, IComparer<T> comparer)
		{
			(this.Items as List<T>).Sort(index, count, comparer);
			this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Sorts the items of the collection in ascending order using the specified comparer.
		/// </summary>
		/// <param name="comparison">Uses the specified comparer on the collection.</param>
		public void Sort(Comparison<T> comparison)
		{
			(this.Items as List<T>).Sort(comparison);
			this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}
	}
}
