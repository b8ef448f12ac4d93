/*
 * The P/Invoke layer: the native result codes, the callback delegates that the trackers register,
 * one import for each native call that the wrapper makes, and throwException, which turns a result
 * code into its exception class. Every bool crosses as one byte (I1), as HandContent's click does.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace nuitrack
{
	/// <summary>
	/// Holds only declarations and throwException; all native handles pass as IntPtr, and each
	/// module has a create call that returns a result code, plus calls that read its per-update
	/// data by that data pointer.
	/// </summary>
	public class NativeImporter
	{
		/// <summary>
		/// DllImport resolves this bare name with the platform's usual library naming and search
		/// rules.
		/// </summary>
		const string lib = "nuitrack";

		/// <summary>
		/// Native result codes: success, then one for each exception class.
		/// </summary>
		public enum ExceptionType
		{
			OK = 0,
			/// <summary>
			/// The numbers must match the native codes one for one, because a returned code is read
			/// straight as this enum.
			/// </summary>
			Exception = 1,
			TerminateException = 2,
			BadConfigValueException = 3,
			ConfigNotFoundException = 4,
			ModuleNotFoundException = 5,
			LicenseNotAcquiredException = 6,
			ModuleNotInitializedException = 7,
			ModuleNotStartedException = 8
		}

		/// <summary>
		/// Returns on success, else throws the exception class that the code names.
		/// </summary>
		public static void throwException(ExceptionType type)
		{
			// Maps each code to one exception class; the tests check every value of this enum
			// against its class.
			switch (type)
			{
				case ExceptionType.OK: return;
				case ExceptionType.TerminateException: throw new TerminateException();
				case ExceptionType.BadConfigValueException: throw new BadConfigValueException();
				case ExceptionType.ConfigNotFoundException: throw new ConfigNotFoundException();
				case ExceptionType.ModuleNotFoundException: throw new ModuleNotFoundException();
				case ExceptionType.LicenseNotAcquiredException: throw new LicenseNotAcquiredException();
				case ExceptionType.ModuleNotInitializedException: throw new ModuleNotInitializedException();
				case ExceptionType.ModuleNotStartedException: throw new ModuleNotStartedException();
				// Takes both code 1 and any code outside the enum, such as 9. Inside namespace
				// nuitrack, Exception means nuitrack.Exception, not System.Exception, and the
				// tests expect exactly that type.
				default: throw new Exception();
			}
		}

		/// <summary>
		/// The native side calls these with a pointer to that update's data. A delegate passed to
		/// native code must stay referenced on the managed side for as long as it may be called, or
		/// the garbage collector may free it.
		/// </summary>
		public delegate void DepthSensorUpdateCallback(IntPtr data);
		public delegate void SkeletonTrackerUpdateCallback(IntPtr data);
		public delegate void UserTrackerUpdateCallback(IntPtr data);
		public delegate void OnNewGesturesCallback(IntPtr data);
		public delegate void OnUsersStateChangedCallback(IntPtr data);
		public delegate void OnUsersGesturesUpdateCallback(IntPtr data);
		public delegate void OnHandTrackerUpdateCallback(IntPtr data);
		/// <summary>
		/// Gets the module pointer along with the user id, which is how the skeleton tracker's
		/// new-user and lost-user events get (tracker, id). UserTrackerUserCallback gets the id
		/// alone.
		/// </summary>
		public delegate void UserCallback(IntPtr module, int userID);
		public delegate void UserTrackerUserCallback(int userID);

		// Engine
		[DllImport(lib)] public static extern ExceptionType nuitrack_Initialize();
		/// <summary>
		/// No CharSet is given, so both strings use the platform's default string marshaling.
		/// </summary>
		[DllImport(lib)] public static extern ExceptionType nuitrack_SetConfigValue(string key, string value);
		/// <summary>
		/// The caller passes a StringBuilder as an output buffer along with its size; the capacity
		/// has to be at least size.
		/// </summary>
		[DllImport(lib)] public static extern ExceptionType nuitrack_GetConfigValue(string key, StringBuilder value, int size);
		[DllImport(lib)] public static extern ExceptionType nuitrack_Run();
		[DllImport(lib)] public static extern ExceptionType nuitrack_Update();
		/// <summary>
		/// Takes a module handle; the tests show that updating one module this way raises only that
		/// module's events.
		/// </summary>
		[DllImport(lib)] public static extern ExceptionType nuitrack_SyncUpdate(IntPtr module);
		[DllImport(lib)] public static extern ExceptionType nuitrack_WaitSyncUpdate(IntPtr module);
		[DllImport(lib)] public static extern ExceptionType nuitrack_Release();

		// DepthSensor and DepthFrame
		[DllImport(lib)] public static extern ExceptionType nuitrack_CreateDepthSensor(out IntPtr module);
		[DllImport(lib)] public static extern void nuitrack_DestroyDepthSensor(IntPtr module);
		/// <summary>
		/// Fills an OutputMode struct in place, so the managed struct's field layout has to match
		/// the native one.
		/// </summary>
		[DllImport(lib)] public static extern void nuitrack_GetDepthSensorOutputMode(IntPtr module, out OutputMode mode);
		[DllImport(lib)] public static extern void nuitrack_OnDepthSensorUpdate(IntPtr module, DepthSensorUpdateCallback callback);
		/// <summary>
		/// Without MarshalAs, a bool crosses as a four-byte Win32 BOOL; I1 makes it one byte on
		/// both the return value and the argument below.
		/// </summary>
		[DllImport(lib)] [return: MarshalAs(UnmanagedType.I1)] public static extern bool nuitrack_IsDepthSensorMirror(IntPtr module);
		[DllImport(lib)] public static extern void nuitrack_SetDepthSensorMirror(IntPtr module, [MarshalAs(UnmanagedType.I1)] bool mirror);
		/// <summary>
		/// From here down, each getter takes the per-update data pointer that the module's callback
		/// receives, not the module handle.
		/// </summary>
		[DllImport(lib)] public static extern int nuitrack_GetDepthFrameRows(IntPtr data);
		[DllImport(lib)] public static extern int nuitrack_GetDepthFrameCols(IntPtr data);
		[DllImport(lib)] public static extern ulong nuitrack_GetDepthFrameID(IntPtr data);
		[DllImport(lib)] public static extern ulong nuitrack_GetDepthFrameTimestamp(IntPtr data);
		[DllImport(lib)] public static extern IntPtr nuitrack_GetDepthFrameData(IntPtr data);
		/// <summary>
		/// Frees one depth data pointer; each kind of data has its own Destroy call.
		/// </summary>
		[DllImport(lib)] public static extern void nuitrack_DestroyDepthSensorData(IntPtr data);

		// SkeletonTracker and SkeletonData
		[DllImport(lib)] public static extern ExceptionType nuitrack_CreateSkeletonTracker(out IntPtr module);
		[DllImport(lib)] public static extern void nuitrack_DestroySkeletonTracker(IntPtr module);
		[DllImport(lib)] public static extern void nuitrack_OnNewUser(IntPtr module, UserCallback callback);
		[DllImport(lib)] public static extern void nuitrack_OnLostUser(IntPtr module, UserCallback callback);
		[DllImport(lib)] public static extern void nuitrack_OnSkeletonUpdate(IntPtr module, SkeletonTrackerUpdateCallback callback);
		/// <summary>
		/// In the tests, one active user with auto tracking on, after user 1 is stopped, leaves
		/// only user 2's skeleton.
		/// </summary>
		[DllImport(lib)] public static extern void nuitrack_SetNumActiveUsers(IntPtr module, int numUsers);
		[DllImport(lib)] [return: MarshalAs(UnmanagedType.I1)] public static extern bool nuitrack_IsAutoTracking(IntPtr module);
		[DllImport(lib)] public static extern void nuitrack_SetAutoTracking(IntPtr module, [MarshalAs(UnmanagedType.I1)] bool tracking);
		[DllImport(lib)] [return: MarshalAs(UnmanagedType.I1)] public static extern bool nuitrack_IsTracking(IntPtr module, int userID);
		/// <summary>
		/// In the tests, a user counts as tracked right after this call, before the next update.
		/// </summary>
		[DllImport(lib)] public static extern void nuitrack_StartTracking(IntPtr module, int userID);
		[DllImport(lib)] public static extern void nuitrack_StopTracking(IntPtr module, int userID);
		[DllImport(lib)] public static extern float nuitrack_GetSkeletonTrackerProcessingTime(IntPtr module);
		/// <summary>
		/// Skeletons are read by index, from 0 to this count minus 1, and the id at each index
		/// comes from the next call.
		/// </summary>
		[DllImport(lib)] public static extern int nuitrack_GetNumUsers(IntPtr data);
		[DllImport(lib)] public static extern int nuitrack_GetSkeletonID(IntPtr data, int index);
		/// <summary>
		/// The joint goes across as an int made from JointType, which is why JointType has to run
		/// from 0 with no gaps.
		/// </summary>
		[DllImport(lib)] public static extern void nuitrack_GetSkeletonJoint(IntPtr data, int index, int joint, out Joint result);
		[DllImport(lib)] public static extern void nuitrack_DestroySkeletonTrackerData(IntPtr data);

		// UserTracker and UserFrame
		[DllImport(lib)] public static extern ExceptionType nuitrack_CreateUserTracker(out IntPtr module);
		[DllImport(lib)] public static extern void nuitrack_DestroyUserTracker(IntPtr module);
		[DllImport(lib)] public static extern void nuitrack_OnUserTrackerUpdate(IntPtr module, UserTrackerUpdateCallback callback);
		[DllImport(lib)] public static extern void nuitrack_UserTrackerOnNewUser(IntPtr module, UserTrackerUserCallback callback);
		[DllImport(lib)] public static extern void nuitrack_UserTrackerOnLostUser(IntPtr module, UserTrackerUserCallback callback);
		[DllImport(lib)] public static extern float nuitrack_GetUserTrackerProcessingTime(IntPtr module);
		[DllImport(lib)] public static extern int nuitrack_GetUserFrameRows(IntPtr data);
		[DllImport(lib)] public static extern int nuitrack_GetUserFrameCols(IntPtr data);
		[DllImport(lib)] public static extern ulong nuitrack_GetUserFrameID(IntPtr data);
		[DllImport(lib)] public static extern ulong nuitrack_GetUserFrameTimestamp(IntPtr data);
		[DllImport(lib)] public static extern IntPtr nuitrack_GetUserFrameData(IntPtr data);
		/// <summary>
		/// The floor point and its normal come back as two separate Vector3 structs.
		/// </summary>
		[DllImport(lib)] public static extern void nuitrack_GetUserFrameFloor(IntPtr data, out Vector3 floor);
		[DllImport(lib)] public static extern void nuitrack_GetUserFrameFloorNormal(IntPtr data, out Vector3 normal);
		[DllImport(lib)] public static extern int nuitrack_GetUserFrameNumUsers(IntPtr data);
		/// <summary>
		/// Index runs from 0 to GetUserFrameNumUsers minus 1.
		/// </summary>
		[DllImport(lib)] public static extern void nuitrack_GetUserFrameUser(IntPtr data, int index, out User user);
		[DllImport(lib)] public static extern void nuitrack_DestroyUserTrackerData(IntPtr data);

		// HandTracker and HandTrackerData
		[DllImport(lib)] public static extern ExceptionType nuitrack_CreateHandTracker(out IntPtr module);
		[DllImport(lib)] public static extern void nuitrack_DestroyHandTracker(IntPtr module);
		[DllImport(lib)] public static extern void nuitrack_OnHandTrackerUpdate(IntPtr module, OnHandTrackerUpdateCallback callback);
		[DllImport(lib)] public static extern float nuitrack_GetHandTrackerProcessingTime(IntPtr module);
		[DllImport(lib)] public static extern int nuitrack_HandTrackerGetNumUsers(IntPtr data);
		/// <summary>
		/// Gives the user id and both hands in one call. Each hand comes back as a struct,
		/// including its one-byte click field.
		/// </summary>
		[DllImport(lib)] public static extern void nuitrack_HandTrackerGetUserHands(IntPtr data, int index, out int userID, out HandContent left, out HandContent right);
		[DllImport(lib)] public static extern ulong nuitrack_GetHandTrackerDataTimestamp(IntPtr data);
		[DllImport(lib)] public static extern void nuitrack_DestroyHandTrackerData(IntPtr data);

		// GestureRecognizer and its three kinds of data
		[DllImport(lib)] public static extern ExceptionType nuitrack_CreateGestureRecognizer(out IntPtr module);
		[DllImport(lib)] public static extern void nuitrack_DestroyGestureRecognizer(IntPtr module);
		[DllImport(lib)] public static extern void nuitrack_OnNewGestures(IntPtr module, OnNewGesturesCallback callback);
		[DllImport(lib)] public static extern void nuitrack_OnUsersStateChanged(IntPtr module, OnUsersStateChangedCallback callback);
		[DllImport(lib)] public static extern void nuitrack_OnGesturesUpdate(IntPtr module, OnUsersGesturesUpdateCallback callback);
		[DllImport(lib)] public static extern float nuitrack_GetGestureRecognizerProcessingTime(IntPtr module);
		/// <summary>
		/// The tests show that with false, new waving gestures stop being reported while gesture
		/// progress still is.
		/// </summary>
		[DllImport(lib)] public static extern void nuitrack_UserGesturesSetControlStatus(IntPtr module, [MarshalAs(UnmanagedType.I1)] bool status);
		/// <summary>
		/// The recognizer hands out three separate data pointers (new gestures, user state changes,
		/// gesture states). Each has its own count, getter, timestamp and Destroy call.
		/// </summary>
		[DllImport(lib)] public static extern int nuitrack_GetUserGesturesNumGestures(IntPtr data);
		[DllImport(lib)] public static extern void nuitrack_GetUserGesture(IntPtr data, int index, out Gesture gesture);
		[DllImport(lib)] public static extern ulong nuitrack_GetUserGesturesTimestamp(IntPtr data);
		[DllImport(lib)] public static extern void nuitrack_DestroyGestureRecognizerData(IntPtr data);
		[DllImport(lib)] public static extern int nuitrack_GetNumUsersStateChanges(IntPtr data);
		[DllImport(lib)] public static extern void nuitrack_GetUserStateChange(IntPtr data, int index, out UserState state);
		[DllImport(lib)] public static extern ulong nuitrack_GetUsersStateChangesTimestamp(IntPtr data);
		[DllImport(lib)] public static extern void nuitrack_DestroyUsersStateChanges(IntPtr data);
		[DllImport(lib)] public static extern int nuitrack_GetNumUsersGestures(IntPtr data);
		[DllImport(lib)] public static extern void nuitrack_GetUserStateData(IntPtr data, int index, out UserState state);
		/// <summary>
		/// Takes the user index first; the gesture index in the next call runs from 0 to this count
		/// minus 1 for that user.
		/// </summary>
		[DllImport(lib)] public static extern int nuitrack_GetNumUserGestureState(IntPtr data, int index);
		[DllImport(lib)] public static extern void nuitrack_GetUserGestureState(IntPtr data, int index, int gesture, out GestureState state);
		[DllImport(lib)] public static extern ulong nuitrack_GetUsersGesturesStateTimestamp(IntPtr data);
		[DllImport(lib)] public static extern void nuitrack_DestroyUsersStateData(IntPtr data);
	}
}
