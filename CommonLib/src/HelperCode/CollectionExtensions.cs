using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonLib.HelperCode
{
	/// <summary>
	/// Provides useful extension methods to the ICollection type. For performance reasons, extending
	/// these methods this way is *much faster* than using lambda, delegates, or inheriting from
	/// List&lt;T&gt; and inherinting from those methods.
	/// </summary>
	public static class CollectionExtensions
	{
		/// <summary>
		/// Adds and returns an item.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="list"></param>
		/// <param name="item"></param>
		/// <returns></returns>
		public static I AddR<T, I>(this ICollection<T> list, I item) where I : T
		{
			list.Add(item);
			return item;
		}

		/// <summary>
		/// Removes all items that are in the list and returns the list
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="list"></param>
		/// <param name="items"></param>
		/// <returns></returns>
		public static ICollection<CSource> RemoveAll<CSource, T>(this ICollection<CSource> list, IEnumerable<T> items) where T : CSource
		{
			if (items == null)
                return list;

			// The items are copied first, so removal still works when items is a view over the
			// same list.
			foreach (var item in items.ToList())
				list.Remove(item);
			return list;
		}

		/// <summary>
		/// Removes all items that match a given predicate and returns the list
		/// </summary>
		/// <typeparam name="TSource"></typeparam>
		/// <param name="list"></param>
		/// <param name="predicate"></param>
		/// <returns></returns>
		public static ICollection<TSource> RemoveWhere<TSource>(this ICollection<TSource> list, Func<TSource, bool> predicate)
		{
			var items = list.Where(predicate).ToList();
			// Each match is removed with Remove, which deletes one equal element per item, so
			// duplicates in the list are all removed.
			RemoveAll(list, items);
			return list;
		}

		public static void AddAll<C, T>(this ICollection<C> list, IEnumerable<T> items) where T : C
		{
			if (items == null)
				return;

			foreach (var item in items)
			{
				list.Add(item);
			}
		}

		/// <summary>
		/// Calling this with no arguments passes an empty array and adds nothing.
		/// </summary>
		public static void AddAll<C, T>(this ICollection<C> list, params T[] items) where T : C
			=> AddAll(list, items.AsEnumerable());

		/// <summary>
		/// Adds the value under the key, or replaces the value already there.
		/// </summary>
		public static void Upsert<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
		{
			dictionary[key] = value;
		}
	}
}
