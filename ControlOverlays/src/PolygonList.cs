/*
 * Keeps an ordered list of polygon shapes that can be added, read by index, found by id and
 * trimmed from the end. The list is the only state, and GetList exposes it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ControlOverlays
{
	internal class PolygonList
	{
		public Shapes.ShapePolygon this[int index]
		{
			get
			{
				return _list[index];
			}
		}

		public void Add(System.Windows.Media.Color lineColor, double lineThickness, System.Windows.Media.DashStyle dashStyle, int id)
		{
			Add( lineColor, lineThickness, dashStyle, false, false, id);
		}

		/// <summary>
		/// Builds a polygon from an empty point array with Transparent passed before the line
		/// colour and tags it with the id, so points are supplied later.
		/// </summary>
		public void Add(System.Windows.Media.Color lineColor, double lineThickness, System.Windows.Media.DashStyle dashStyle, bool arrowAtStart, bool arrowAtEnd, int id)
		{
			Shapes.ShapePolygon line = new Shapes.ShapePolygon(
				new System.Windows.Point[0], System.Windows.Media.Colors.Transparent, lineColor, lineThickness, dashStyle, null)
			{ Id = id };
			Add(line);
		}

		public void Add(Shapes.ShapePolygon line)
		{
			_list.Add(line);
		}

		public void Clear()
		{
			_list.Clear();
		}

		public int Count
		{
			get
			{
				return _list.Count;
			}
		}

		/// <summary>
		/// Linear scan from the start: with duplicate ids the earliest added wins, and null means
		/// no match.
		/// </summary>
		public Shapes.ShapePolygon FindById(int id)
		{
			foreach (Shapes.ShapePolygon slc in _list)
			{
				if (slc.Id == id)
				{
					return slc;
				}
			}

			return null;
		}

		public void Remove()
		{
			Remove(1);
		}

		/// <summary>
		/// Removes up to count items from the end and stops early once empty. Zero or negative
		/// count removes nothing; 3 items with Remove(5) leaves 0.
		/// </summary>
		public void Remove(int count)
		{
			for (; count > 0; count--)
			{
				if (_list.Count <= 0)
				{
					break;
				}

				_list.RemoveAt(_list.Count - 1);
			}
		}

		/// <summary>
		/// Returns the internal list itself, so changes through it affect this object.
		/// </summary>
		public List<Shapes.ShapePolygon> GetList()
		{
			return _list;
		}

		readonly List<Shapes.ShapePolygon> _list = new List<Shapes.ShapePolygon>();
	}
}
