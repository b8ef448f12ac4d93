/*
 * Wraps one native depth frame. The constructor reads its size, ID and timestamp, then copies
 * rows*cols 16-bit pixels into managed bytes. The finalizer releases the native frame data.
 */
using System;
using System.Runtime.InteropServices;

namespace nuitrack
{
	public class DepthFrame : Frame<ushort>
	{
		public DepthFrame (IntPtr ptr)
		{
			this.ptr = ptr;
			rows = NativeImporter.nuitrack_GetDepthFrameRows (ptr);
			cols = NativeImporter.nuitrack_GetDepthFrameCols (ptr);
			id = NativeImporter.nuitrack_GetDepthFrameID (ptr);
			timestamp = NativeImporter.nuitrack_GetDepthFrameTimestamp (ptr);
			buffer = NativeImporter.nuitrack_GetDepthFrameData (ptr);

			//create data
			data = new byte[rows * cols * Marshal.SizeOf (typeof(ushort))];
			Marshal.Copy (buffer, data, 0, data.Length);
		}

		~DepthFrame(){
			NativeImporter.nuitrack_DestroyDepthSensorData (ptr);
		}

		protected override ushort GetValue (int i)
		{
			return BitConverter.ToUInt16 (data, i * 2);
		}

		protected override ushort GetValue (int row, int col)
		{
			// Pixels are stored row-major, two bytes each: cols 640, row 1, col 3 starts at byte
			// (640+3)*2 = 1286.
			return BitConverter.ToUInt16 (data, (cols * row + col) * 2);
		}
	}
}
