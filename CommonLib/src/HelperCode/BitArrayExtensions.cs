using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

namespace CommonLib.HelperCode
{
	/// <summary>
	/// Provides methods to count bits in a BitArray and more efficient methods to access the underlying integer array
	/// nessessary to draw the bits.
	/// </summary>
	public static class BitArrayExtensions
	{
		/// <summary>
		/// This reads BitArray's private m_array field by reflection. It depends on the framework's
		/// internal field name and layout, and if the field is missing, INTERNALARRAYGETTER is null
		/// and every call fails.
		/// </summary>
		private static readonly FieldInfo INTERNALARRAYGETTER = getInternalArrayGetter();
		private static FieldInfo getInternalArrayGetter()
=> typeof(BitArray).GetField("m_array", BindingFlags.Instance | BindingFlags.NonPublic);

		private static int[] getInternalArray(BitArray array)
			=> (int[])INTERNALARRAYGETTER.GetValue(array);

		/// <summary>
		/// This replaces the backing array without changing the BitArray's Length, so the array
		/// must be large enough to hold Length bits.
		/// </summary>
		private static void setInternalArray(BitArray bitArray, int[] intArray)
			=> INTERNALARRAYGETTER.SetValue(bitArray, intArray);

		/// <summary>
		/// Returns the underlying int array of the bit array. Only good for read only situations, IE drawing bits, counting bits etc.
		/// </summary>
		/// <param name="array">The bit array from which to get the integer array.</param>
		/// <returns>The integer array representing all bits contained in the Bit Array.</returns>
		public static IEnumerable<int> GetInternalValues(this BitArray array)
			=> getInternalArray(array);

		/// <summary>
		/// Returns the underlying int array of the bit array. Only good for read only situations, IE drawing bits, counting bits etc.
		/// </summary>
		/// <param name="array">The bit array from which to get the integer array.</param>
		/// <returns>The integer array representing all bits contained in the Bit Array.</returns>
		public static byte[] GetInternalByteArray(this BitArray array)
			=> Int32ArrayToByteArray(getInternalArray(array));


		/// <summary>
		/// Adjusts the BitArray based on a byte array. Good for loading.
		/// </summary>
		/// <param name="array"></param>
		/// <param name="byteArray"></param>
		public static void SetInternalArrayUsingBytes(this BitArray array, byte[] byteArray)
		{
			var intArray = ByteArrayToInt32Array(byteArray);
			setInternalArray(array, intArray);
		}

		/// <summary>
		/// Adjusts the BitArray based on an integer array. Good for loading.
		/// </summary>
		/// <param name="array"></param>
		/// <param name="intArray"></param>
		public static void SetInternalArrayUsingInts(this BitArray array, int[] intArray)
		{
			setInternalArray(array, intArray);
		}


		/// <summary>
		/// Converts an array of 32bit integers into an array of bytes.
		/// </summary>
		/// <param name="array"></param>
		/// <returns></returns>
		public static byte[] Int32ArrayToByteArray(int[] array)
		{
			byte[] result = new byte[array.Length * 4];
			for (int i = 0; i < array.Length; i += 1)
			{
				// BitConverter uses the machine's byte order, which is little-endian on the usual
				// platforms. Each int takes 4 bytes, so 3 ints make 12 bytes.
				Buffer.BlockCopy(BitConverter.GetBytes(array[i]), 0, result, i * 4, 4);
			}
			return result;
		}

		/// <summary>
		/// Converts an array of bytes into an array of 32bit integers.
		/// </summary>
		/// <param name="array"></param>
		/// <returns></returns>
		public static int[] ByteArrayToInt32Array(byte[] array)
		{
			// Any trailing bytes that do not fill a whole int are dropped. For example, 10 bytes
			// give 2 ints.
			int[] result = new int[array.Length / 4];
			for (int i = 0; i < result.Length; i += 1)
			{
				result[i] = BitConverter.ToInt32(array, i * 4);
			}
			return result;
		}

		private static byte[] reverse4(byte[] b)
		{
			byte[] result = new byte[4];
			for (int i = 0; i < 4; i++)
			{
				// This reverses both the byte order and the bit order within each byte, so the
				// 32-bit pattern is mirrored.
				result[i] = reverse(b[3 - i]);
			}
			return result;
		}

		private static byte reverse(byte b)
		{
			byte result = 0;
			for (int i = 0; i < 8; i++)
			{
				result = (byte)(result << 1);
				result |= (byte)(b & (byte)1);
				b = (byte)(b >> 1);
			}
			return result;
		}

		public static int CountSetBitsSlow(this BitArray bitArray)
		{
			int set = 0;
			int l = bitArray.Length;

			for (int i = 0; i < l; i++)
			{
				if (bitArray[i])
				{
					set++;
				}
			}
			return set;
		}

		/// <summary>
		/// Bit i is stored in int i/32 at bit i%32, which matches the layout BitArray keeps in
		/// m_array.
		/// </summary>
		public static int CountSetBits(this BitArray bitArray)
		{
			int set = 0;
			var array = getInternalArray(bitArray);
			int l = bitArray.Length;

			for (int i = 0; i < l; i++)
			{
				if ((array[i / 32] & (1 << (i % 32))) != 0)
				{
					set++;
				}
			}
			return set;
		}

		public static int CountSetBitsUpToAndIncluding(this BitArray bitArray, int index)
		{
			int set = 0;
			var array = getInternalArray(bitArray);
			// No bounds check is made against Length. An index past the backing array throws
			// IndexOutOfRangeException.
			int l = index + 1;
			for (int i = 0; i < l; i++)
			{
				if ((array[i / 32] & (1 << (i % 32))) != 0)
				{
					set++;
				}
			}
			return set;
		}
	}
}
