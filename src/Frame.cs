/*
 * Base for a grid of rows by cols values of type T kept as raw bytes. Both indexers and both GetAt
 * overloads route to the subclass's GetValue, so element decoding lives only in the subclass.
 */
using System;

namespace nuitrack
{
	public abstract class Frame<T>
	{
		protected int rows,cols;
		protected ulong id, timestamp;

		/// <summary>
		/// This is the managed copy of the pixels, while buffer and ptr still point into native
		/// memory.
		/// </summary>
		protected byte[] data;
		protected IntPtr buffer;
		protected IntPtr ptr;

		protected abstract T GetValue( int i );

		protected abstract T GetValue( int row, int col );

		public int Rows { get { return rows; } }

		public int Cols { get { return cols; } }

		public ulong ID { get { return id; } }

		public ulong Timestamp { get { return timestamp; } }

		public T this[int row, int col]
		{
			get{ return GetValue(row, col); }
		}

		public T this[int i]
		{
			get{ return GetValue(i); }
		}

		public byte[] Data { get { return data; } }

		protected Frame()
		{}

		public T GetAt( int row, int col )
		{
			return this[row,col];
		}

		public T GetAt( int i )
		{
			return this[i];
		}
	}
}
