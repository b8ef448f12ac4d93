/*
 * Holds the native handle that each module's constructor fills and passes to native calls.
 */
using System;

namespace nuitrack
{
	public class Module
	{
		protected IntPtr ptr;
		public IntPtr Ptr{get{ return ptr; } }
	}
}
