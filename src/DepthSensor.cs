/*
 * Creates the native depth sensor, reads its output mode to derive pinhole intrinsics, and
 * registers an update callback. Each native update wraps its data in a new DepthFrame, stores it
 * as the latest frame and raises OnUpdateEvent. GetDepthFrame returns null until the first update
 * arrives.
 */
using System;

namespace nuitrack
{
	public class DepthSensor : Module
	{
		public delegate void OnUpdate(DepthFrame frame);
		OnUpdate onUpdateEvent;
		public event OnUpdate OnUpdateEvent{ add{onUpdateEvent+=value;} remove{onUpdateEvent-=value;} }

		DepthFrame frame = null;

		OutputMode mode;
		/// <summary>
		/// Held in a field so the delegate is not garbage collected while the native library may
		/// still call it.
		/// </summary>
		NativeImporter.DepthSensorUpdateCallback onDepthSensorUpdate;
		float cX, cY, fX, fY;

		public DepthSensor ()
		{
			//create nuitrack_CreateDepthSensor
			NativeImporter.ExceptionType exc = NativeImporter.nuitrack_CreateDepthSensor (out ptr);
			//if  got exception
			NativeImporter.throwException (exc);

			//get mode
			NativeImporter.nuitrack_GetDepthSensorOutputMode (ptr, out mode);

			cX = mode.XRes/2f;
			cY = mode.YRes/2f;
			// This is the focal length in pixels, from half the horizontal field of view in
			// radians. For example, XRes 640 and HFOV 1.0 give cX 320 and fX about 586.
			fX = cX / (float)Math.Tan (mode.HFOV/2f);
			fY = fX;

			//add event
			onDepthSensorUpdate = OnDepthSensorUpdateCallback;
			NativeImporter.nuitrack_OnDepthSensorUpdate (ptr, onDepthSensorUpdate);
		}

		~DepthSensor ()
		{
			NativeImporter.nuitrack_DestroyDepthSensor (ptr);
		}

		public OutputMode GetOutputMode()
		{
			return mode;
		}

		public bool IsMirror()
		{
			return NativeImporter.nuitrack_IsDepthSensorMirror (ptr);
		}

		public void SetMirror( bool mirror)
		{
			NativeImporter.nuitrack_SetDepthSensorMirror (ptr, mirror);
		}

		public DepthFrame GetDepthFrame()
		{
			return frame;
		}

		public Vector3 ConvertProjToRealCoords( int x, int y, ushort depth )
		{
			// With cX 320, cY 240 and fX 500, pixel (420, 240) at depth 1000 gives X 200, Y 0 and
			// Z 1000. Y is negated so that it points up.
			return new Vector3 { X = (x-cX) * depth / fX, Y = -1f*(y-cY) * depth / fY, Z = depth };
		}

		public Vector3 ConvertProjToRealCoords( Vector3 p )
		{
			return ConvertProjToRealCoords ((int)p.X, (int)p.Y, (ushort)p.Z);
		}

		public Vector3 ConvertRealToProjCoords( float x, float y, float z)
		{
			// This inverts the projection above. A z of 0 yields infinite or NaN coordinates.
			return new Vector3 { X = cX + (fX*x/z), Y = cY - (fY*y/z), Z = z };
		}

		public Vector3 ConvertRealToProjCoords( Vector3 p)
		{
			return ConvertRealToProjCoords (p.X, p.Y, p.Z);
		}

		void OnDepthSensorUpdateCallback( IntPtr dataPtr )
		{
			//create frame
			frame = new DepthFrame( dataPtr );

			//run event
			if(onUpdateEvent != null)
				onUpdateEvent(frame);
		}
	}
}
