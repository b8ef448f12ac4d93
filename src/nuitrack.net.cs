/*
 * Wraps a native body-tracking engine through NativeImporter P/Invoke calls. The static Nuitrack
 * methods forward engine-wide calls and hand each native result code to throwException. Each
 * tracker class wraps a native handle and registers managed callbacks when it is constructed. When
 * one of those callbacks fires, it copies the native result into a managed data object and raises
 * the matching event. That object keeps the native pointer and frees it in its finalizer. The
 * trackers that cache their latest result also return it from a getter for polling;
 * GestureRecognizer offers its results only through events.
 */
using System.Runtime.InteropServices;
using System.Text;
using System;
using System.Collections.Generic;

namespace nuitrack
{
    /// <summary>
    /// Nuitrack main class contains methods for initializing and releasing Nuitrack.
    /// </summary>
    public class Nuitrack
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public Nuitrack()
        {

        }

        /// <summary>
        /// Forwards to the native initializer and hands the result code to throwException, so
        /// callers learn of a failure only through that helper and never through a return value.
        /// </summary>
        public static void Init()
        {
            NativeImporter.ExceptionType res = NativeImporter.nuitrack_Initialize();
            NativeImporter.throwException(res);
        }

        /// <summary>
        /// Both strings are marshalled by P/Invoke as they are, with no managed-side checks, so an
        /// empty or unknown key is left for the native side to reject through its result code.
        /// </summary>
        public static void SetConfigValue(string key, string value)
        {
            NativeImporter.ExceptionType res = NativeImporter.nuitrack_SetConfigValue(key, value);
            NativeImporter.throwException(res);
        }

        public static string GetConfigValue(string key)
        {
            // The builder's capacity of 256 is passed as the buffer size, so the native side is
            // told not to write more than that into it.
            StringBuilder builder = new StringBuilder(256);
            NativeImporter.ExceptionType res = NativeImporter.nuitrack_GetConfigValue(key, builder, builder.Capacity);
            NativeImporter.throwException(res);
            // Returns whatever the native call left in the builder, after throwException has had
            // the chance to act on a failing code.
            return builder.ToString();
        }

        public static void Run()
        {
            NativeImporter.ExceptionType res = NativeImporter.nuitrack_Run();
            NativeImporter.throwException(res);
        }

        /// <summary>
        /// The parameterless update goes to one native entry point; the overloads below use a
        /// module's own handle instead.
        /// </summary>
        public static void Update()
        {
            NativeImporter.ExceptionType res = NativeImporter.nuitrack_Update();
            NativeImporter.throwException(res);
        }

        /// <summary>
        /// Uses module.Ptr, the handle set when a tracker is constructed, so the module must
        /// already exist when it is passed here.
        /// </summary>
        public static void Update(Module module)
        {
            NativeImporter.ExceptionType res = NativeImporter.nuitrack_SyncUpdate(module.Ptr);
            NativeImporter.throwException(res);
        }

        /// <summary>
        /// Same handle-based pattern as Update(Module), but routed to the native
        /// wait-and-sync-update entry point.
        /// </summary>
        public static void WaitUpdate(Module module)
        {
            NativeImporter.ExceptionType res = NativeImporter.nuitrack_WaitSyncUpdate(module.Ptr);
            NativeImporter.throwException(res);
        }

        /// <summary>
        /// Result code is checked the same way as in Init.
        /// </summary>
        public static void Release()
        {
            NativeImporter.ExceptionType res = NativeImporter.nuitrack_Release();
            NativeImporter.throwException(res);
        }
    }
    /// <summary>
    /// 3D vector used for storing Nuitrack joints..
    /// </summary>
    public struct Vector3
    {
        /// <summary>
        /// The fields are filled through native out parameters, so their order and their float type
        /// make up the marshalled layout: x, then y, then z.
        /// </summary>
        private float x;

        private float y;

        private float z;

        /// <summary>
        /// X axis of the 3D vector.
        /// </summary>
		public float X { get { return x; } set { x = value;} }

        /// <summary>
        /// Y axis of the 3D vector.
        /// </summary>
        public float Y { get { return y; } set { y = value; } }

        /// <summary>
        /// Z axis of 3D vector.
        /// </summary>
        public float Z { get { return z; } set { z = value; } }
    }
    /// <summary>
    /// Orientation matrix for joint.
    /// </summary>
    public struct Orientation
    {
        /// <summary>
        /// ByValArray with SizeConst 9 stores nine floats inline in the struct. Matrix returns the
        /// array reference itself, so copies of one Orientation share the same array.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private float[] matrix;

        /// <summary>
        /// Matrix 3x3
        /// </summary>
        public float[] Matrix { get { return matrix; } }
    }
    /// <summary>
    /// Skeleton joint structure. Describes a skeleton joint position and orientation.
    /// </summary>
    public struct Joint
    {
        /// <summary>
        /// The field order type, confidence, real, proj, orient is the layout that the native joint
        /// out parameter fills, so reordering these fields changes what is read.
        /// </summary>
        private JointType type;

        private float confidence;

        private Vector3 real;

        private Vector3 proj;

        private Orientation orient;

        /// <summary>
        /// Type of Joint.
        /// </summary>
        public JointType Type { get { return type; } }

        /// <summary>
        /// Confidence level, in most cases the confidence can be effected by occlusions.
        /// </summary>
        public float Confidence { get { return confidence; } }

        /// <summary>
        /// Joint position in metric space.
        /// </summary>
        public Vector3 Real { get { return real; } }

        /// <summary>
        /// Joint position in projective space (normalized pixel coordinates of depth image).
        /// </summary>
        public Vector3 Proj { get { return proj; } }

        /// <summary>
        /// Joint orientation.
        /// </summary>
        public Orientation Orient { get { return orient; } }
    }
    /// <summary>
    /// This data structure represents skeleton of tracked user..
    /// </summary>
    public class Skeleton
    {
        private int id;

        /// <summary>
        /// Holds the array passed in by the constructor, not a copy.
        /// </summary>
        private Joint[] joints;

        public Skeleton(int id, Joint[] joints)
        {
            this.id = id;
            this.joints = joints;
        }
        /// <summary>
        /// Unique User ID.
        /// </summary>
        public int ID { get { return id; } }

        /// <summary>
        /// List of joints for this skeleton. Use JointType as joint index.
        /// </summary>
        public Joint[] Joints { get { return joints; } }

        /// <summary>
        /// Returns joint data.
        /// </summary>
        /// <param name="jointType">Type of joint.</param>
        /// <returns>Returns Joint structure.</returns>
        public Joint GetJoint(JointType jointType)
        {
            // Indexes by the enum's integer value, so this relies on JointType values running from
            // 0 up to one less than the array length that SkeletonData built; any other value
            // throws IndexOutOfRangeException.
            return joints[(int)jointType];
        }
    }
    /// <summary>
    /// SkeletonData class represents skeleton data of one or several tracked user..
    /// </summary>
    public class SkeletonData
    {
        int numUsers;
        Skeleton[] skeletons;
        /// <summary>
        /// The native skeleton result handle, kept only so that the finalizer can free it.
        /// </summary>
        IntPtr ptr;
        /// <summary>
        /// Joint count comes from the number of names in JointType. For example, an enum with 25
        /// names makes each skeleton query joints 0 to 24.
        /// </summary>
        int numJoints = Enum.GetNames(typeof(JointType)).Length;

        /// <summary>
        /// Reads everything eagerly: first the user count, then for each user its ID and every
        /// joint. After construction no managed member reads native memory again.
        /// </summary>
        public SkeletonData(IntPtr ptr)
        {
            this.ptr = ptr;
            numUsers = NativeImporter.nuitrack_GetNumUsers(ptr);
            // With zero users the loop is skipped and Skeletons is an empty array, not null.
            skeletons = new Skeleton[numUsers];

            for (int i = 0; i < numUsers; i ++)
            {
                int skeletonID = NativeImporter.nuitrack_GetSkeletonID(ptr, i);
                Joint[] joints = new Joint[numJoints];
                for (int j = 0; j < joints.Length; j++)
                {
                    // The out argument writes straight into the array element, so no temporary is
                    // needed.
                    NativeImporter.nuitrack_GetSkeletonJoint(ptr, i, j, out joints[j]);
                }

                // The skeleton ID comes from the native side and can differ from the index i, so
                // look it up with GetSkeletonByID rather than by position.
                skeletons[i] = new Skeleton(skeletonID, joints);
            }
        }

        /// <summary>
        /// Number of visible users.
        /// </summary>
        public int NumUsers { get { return numUsers; } }

        /// <summary>
        /// List of visible skeletons.
        /// </summary>
        public Skeleton[] Skeletons { get { return skeletons; } }

        /// <summary>
        /// Runs when the garbage collector finalizes this object, at a time that cannot be
        /// predicted. The copied managed arrays stay readable afterwards because they don't point
        /// into native memory.
        /// </summary>
        ~SkeletonData()
        {
            NativeImporter.nuitrack_DestroySkeletonTrackerData(ptr);
        }

        /// <summary>
        /// Returns a Skeleton object by its "root" joint identifier.
        /// </summary>
        /// <param name="id">Skeleton's "root" joint identifier.</param>
        /// <returns>Returns a Skeleton object.</returns>
        public Skeleton GetSkeletonByID(int id)
        {
            // Linear search that returns the first skeleton with a matching ID, or null when none
            // matches.
            foreach (var item in skeletons)
            {
                if (item.ID == id)
                    return item;
            }
            return null;
        }
    }
    /// <summary>
    /// SkeletonTracker is a part of the software that provides skeleton data..
    /// </summary>
    public class SkeletonTracker : Module
    {
        /// <summary>
        /// Delegate for OnNewUser event.
        /// </summary>
        /// <param name="skeletonTracker"> SkeletonTracker class instance.</param>
        /// <param name="userID"> Unique User ID.</param>
        public delegate void OnNewUser(SkeletonTracker skeletonTracker, int userID);
        /// <summary>
        /// Delegate for OnLostUser event.
        /// </summary>
        /// <param name="skeletonTracker"> SkeletonTracker class instance.</param>
        /// <param name="userID">  Unique User ID.</param>
        public delegate void OnLostUser(SkeletonTracker skeletonTracker, int userID);
        /// <summary>
        /// Delegate for Nuitrack skeleton update event.
        /// </summary>
        /// <param name="skeletonData"> SkeletonData class instance.</param>
        public delegate void OnSkeletonUpdate(SkeletonData skeletonData);

        /// <summary>
        /// The event is called when a new user comes in to scene.
        /// </summary>
        public event OnNewUser OnNewUserEvent;

        /// <summary>
        /// The event is called when a user leaves from scene.
        /// </summary>
        public event OnLostUser OnLostUserEvent;

        /// <summary>
        /// The event is called after Nuitrack skeleton update proceed.
        /// </summary>
        public event OnSkeletonUpdate OnSkeletonUpdateEvent;

        /// <summary>
        /// These delegates are stored in fields so they stay reachable while the native tracker
        /// holds function pointers to them. Delegates held only in locals could be collected, and
        /// the native callbacks would then call into freed thunks.
        /// </summary>
        NativeImporter.SkeletonTrackerUpdateCallback onSkeletonUpdate;
        NativeImporter.UserCallback onNewUser;
        NativeImporter.UserCallback onLostUser;

        /// <summary>
        /// Null until the first update callback has run; each update replaces it with a new object.
        /// </summary>
        private SkeletonData skeletonData = null;
        /// <summary>
        /// Default constructor.
        /// </summary>
        public SkeletonTracker()
        {
            // Creates the native tracker into the inherited ptr field. throwException runs before
            // any callback registration, so a failed creation never reaches the registration
            // calls.
            NativeImporter.ExceptionType res = NativeImporter.nuitrack_CreateSkeletonTracker(out ptr);
            NativeImporter.throwException(res);

            onNewUser = new NativeImporter.UserCallback(OnNewUserCallback);
            onLostUser = new NativeImporter.UserCallback(OnLostUserCallback);
            onSkeletonUpdate = new NativeImporter.SkeletonTrackerUpdateCallback(OnSkeletonUpdateCallback);

            // Registration happens only after all three delegates are built, because each call
            // passes a delegate to native code.
            NativeImporter.nuitrack_OnNewUser(ptr, onNewUser);
            NativeImporter.nuitrack_OnLostUser(ptr, onLostUser);
            NativeImporter.nuitrack_OnSkeletonUpdate(ptr, onSkeletonUpdate);
        }

        /// <summary>
        /// Destroys the native tracker when this wrapper is finalized; callbacks registered on it
        /// end with it.
        /// </summary>
        ~SkeletonTracker()
        {
            NativeImporter.nuitrack_DestroySkeletonTracker(ptr);
        }

        public void SetNumActiveUsers(int numUsers)
        {
            // Passed straight through with no range check, and no result code is read.
            NativeImporter.nuitrack_SetNumActiveUsers(ptr, numUsers);
        }

        public bool IsAutoTracking()
        {
            return NativeImporter.nuitrack_IsAutoTracking(ptr);
        }

        public void SetAutoTracking(bool tracking)
        {
            // Like the other tracking controls here, this ignores any native result, so a failure
            // does not raise an exception.
            NativeImporter.nuitrack_SetAutoTracking(ptr, tracking);
        }

        /// <summary>
        /// This function check the tracking status of User with id (userID).
        /// </summary>
        /// <param name="userID"> Unique User ID.</param>
        /// <returns>The function returns true or false.</returns>
        public bool IsTracking(int userID)
        {
            return NativeImporter.nuitrack_IsTracking(ptr, userID);
        }

        /// <summary>
        /// This function manually set the user with id (userID) for tracking.
        /// </summary>
        /// <param name="userID"> Unique User ID.</param>
        public void StartTracking(int userID)
        {
            NativeImporter.nuitrack_StartTracking(ptr, userID);
        }

        /// <summary>
        /// This function stop skeleton tracking for User with id (userID) manually.
        /// </summary>
        /// <param name="userID"> Unique User ID.</param>
        public void StopTracking(int userID)
        {
            NativeImporter.nuitrack_StopTracking(ptr, userID);
        }

        /// <summary>
        /// This function returns skeleton data.
        /// </summary>
        /// <returns> The function returns the SkeletonData class instance.</returns>
        public SkeletonData GetSkeletonData()
        {
            // Returns the cached result of the last update. This is null before the first one. A
            // reference kept from an earlier call keeps pointing at that older snapshot.
            return skeletonData;
        }

        public float GetProcessingTime()
        {
            return NativeImporter.nuitrack_GetSkeletonTrackerProcessingTime(ptr);
        }

        /// <summary>
        /// The native module pointer is ignored; subscribers receive this wrapper instead.
        /// </summary>
        private void OnNewUserCallback(IntPtr modulePtr, int userID)
        {
            if (OnNewUserEvent != null)
                OnNewUserEvent(this, userID);
        }

        private void OnLostUserCallback(IntPtr modulePtr, int userID)
        {
            if (OnLostUserEvent != null)
                OnLostUserEvent(this, userID);
        }

        /// <summary>
        /// The data is built and cached before the event is raised, so polling through
        /// GetSkeletonData sees the new frame even when there are no subscribers. The null check
        /// avoids a NullReferenceException when no handler is attached.
        /// </summary>
        private void OnSkeletonUpdateCallback(IntPtr dataPtr)
        {
            skeletonData = new SkeletonData(dataPtr);
            if (OnSkeletonUpdateEvent != null)
                OnSkeletonUpdateEvent(skeletonData);
        }
    }
	/// <summary>
	/// This data structure describes a User Frame.
	/// </summary>
	public class UserFrame : Frame<ushort>
	{

		private int numUsers;

		private User[] users;

		private Vector3 floor;

		private Vector3 floorNormal;
        /// <summary>
        /// Default Constructor.
        /// </summary>
		public UserFrame(IntPtr ptr)
		{
            // The fields ptr, rows, cols, id, timestamp, buffer and data are inherited from
            // Frame<ushort>, so this constructor fills base-class state.
            this.ptr = ptr;
			rows = NativeImporter.nuitrack_GetUserFrameRows(ptr);
			cols = NativeImporter.nuitrack_GetUserFrameCols(ptr);

			id = NativeImporter.nuitrack_GetUserFrameID(ptr);
            timestamp = NativeImporter.nuitrack_GetUserFrameTimestamp(ptr);
            buffer = NativeImporter.nuitrack_GetUserFrameData(ptr);
            // Sizes the copy at two bytes per pixel; a 480 by 640 frame gives 614400 bytes.
            // Copying the pixels means they stay valid after the finalizer frees the native data.
            data = new byte[rows * cols * Marshal.SizeOf(typeof(ushort))];
            Marshal.Copy(buffer, data, 0, data.Length);

			// Floor point and normal come through out parameters straight into the private fields.
			NativeImporter.nuitrack_GetUserFrameFloor(ptr, out floor);
			NativeImporter.nuitrack_GetUserFrameFloorNormal(ptr, out floorNormal);

			numUsers = NativeImporter.nuitrack_GetUserFrameNumUsers(ptr);

			users = new User[numUsers];

			// Each User is filled in place through its array slot; with zero users the array is
			// empty.
			for (int i = 0; i < numUsers; i++)
			{
				NativeImporter.nuitrack_GetUserFrameUser(ptr, i, out users[i]);
			}
		}
        /// <summary>
        /// Amount of users in current frame.
        /// </summary>
        public int NumUsers { get { return numUsers; } }

        /// <summary>
        /// List of users in current frame.
        /// </summary>
        public User[] Users { get { return users; } }

        /// <summary>
        /// Floor point - X, Y, Z coordinates.
        /// </summary>
        public Vector3 Floor { get { return floor; } }

        /// <summary>
        /// Floor plane normal vector.
        /// </summary>
        public Vector3 FloorNormal { get { return floorNormal; } }

        /// <summary>
        /// Default destructor.
        /// </summary>
        ~UserFrame()
        {
            // Frees the native user-tracker result when this frame is finalized. Pixel and user
            // data were already copied in the constructor.
            NativeImporter.nuitrack_DestroyUserTrackerData(ptr);
        }

        /// <summary>
        /// Returns a User object by the identifier.
        /// </summary>
        /// <param name="id"> Unique User ID.</param>
        /// <returns>Returns a User structure.</returns>
		public User GetUserByID(int id)
		{
			// Linear search by ID. On a miss it returns default(User) with every field zero rather
			// than null, because User is a struct.
			foreach (User user in users)
			{
				if (user.ID == id)
				{
					return user;
				}
			}
			return new User();
		}
        protected override ushort GetValue(int i)
        {
            // Reads two bytes at offset i*2 with BitConverter, in the machine's byte order; for
            // example, i = 3 reads bytes 6 and 7.
            return System.BitConverter.ToUInt16(data, i * 2);
        }

        protected override ushort GetValue(int row, int col)
        {
            // Row-major offset: with cols = 640, row = 2 and col = 5, the index is 640*2+5 = 1285,
            // so bytes 2570 and 2571 are read.
            return System.BitConverter.ToUInt16(data, (cols * row + col) * 2);
        }
    }
	/// <summary>
	/// UserTracker is a part of the software that provides depth map, users segmentation and floor plane.
	/// </summary>
	public class UserTracker : Module
	{
        /// <summary>
        /// Delegate for OnUpdate event.
        /// </summary>
        /// <param name="frame"> Frame class instance.</param>
        public delegate void OnUpdate(UserFrame frame);
        /// <summary>
        /// Delegate for OnNewUser event.
        /// </summary>
        /// <param name="userID"> Unique User ID.</param>
        public delegate void OnNewUser(int userID);
        /// <summary>
        /// Delegate for OnLostUser event.
        /// </summary>
        /// <param name="userID"> Unique User ID.</param>
        public delegate void OnLostUser(int userID);

        /// <summary>
        /// The event is called when new UserFrame data received.
        /// </summary>
        public event OnUpdate OnUpdateEvent;
        /// <summary>
        /// The event is called when a new user comes in to scene (only if ENABLE_USERS is set to true in config).
        /// </summary>
        public event OnNewUser OnNewUserEvent;
        /// <summary>
        /// The event is called when a user leaves from scene (only if ENABLE_USERS is set to true in config).
        /// </summary>
        public event OnLostUser OnLostUserEvent;

        /// <summary>
        /// Kept in fields for the same reason as in SkeletonTracker: native code holds pointers to
        /// these delegates for the tracker's lifetime.
        /// </summary>
        NativeImporter.UserTrackerUpdateCallback onUserTrackerUpdate;
        NativeImporter.UserTrackerUserCallback onNewUser;
        NativeImporter.UserTrackerUserCallback onLostUser;

        /// <summary>
        /// Latest frame for polling through GetUserFrame; null until the first update.
        /// </summary>
        UserFrame frame = null;
        /// <summary>
        /// Default constructor.
        /// </summary>
        public UserTracker()
		{
            // Creation is checked before the delegates are built and registered, the same order
            // SkeletonTracker uses.
            NativeImporter.ExceptionType res = NativeImporter.nuitrack_CreateUserTracker(out ptr);
            NativeImporter.throwException(res);
            onUserTrackerUpdate = new NativeImporter.UserTrackerUpdateCallback(OnUserTrackerUpdateCallback);
            onNewUser = new NativeImporter.UserTrackerUserCallback(OnNewUserCallback);
            onLostUser = new NativeImporter.UserTrackerUserCallback(OnLostUserCallback);

            NativeImporter.nuitrack_OnUserTrackerUpdate(ptr, onUserTrackerUpdate);
            NativeImporter.nuitrack_UserTrackerOnNewUser(ptr, onNewUser);
            NativeImporter.nuitrack_UserTrackerOnLostUser(ptr, onLostUser);
		}
        /// <summary>
        /// Default destructor.
        /// </summary>
        ~UserTracker()
		{
			NativeImporter.nuitrack_DestroyUserTracker(ptr);
		}
        /// <summary>
        /// Function for getting UserFrame data.
        /// </summary>
        /// <returns>Returns a UserFrame class instance.</returns>
        public UserFrame GetUserFrame()
        {
            return frame;
        }

        public float GetProcessingTime()
        {
            return NativeImporter.nuitrack_GetUserTrackerProcessingTime(ptr);
        }

        /// <summary>
        /// Replaces the cached frame before notifying, so handlers and pollers see the same object.
        /// </summary>
        private void OnUserTrackerUpdateCallback(IntPtr dataPtr)
        {
            frame = new UserFrame(dataPtr);
            if (OnUpdateEvent != null)
                OnUpdateEvent(frame);
        }

        /// <summary>
        /// Unlike SkeletonTracker's user events, these handlers receive only the user ID, not the
        /// tracker.
        /// </summary>
        private void OnNewUserCallback(int userID)
        {
            if (OnNewUserEvent != null)
                OnNewUserEvent(userID);
        }

        private void OnLostUserCallback(int userID)
        {
            if (OnLostUserEvent != null)
                OnLostUserEvent(userID);
        }
    }
	/// <summary>
	/// This structure describes a user in a scene.
	/// </summary>
	public struct User
	{
        /// <summary>
        /// Filled by a native out parameter in the order id, proj, real. This order differs from
        /// Joint, which stores real before proj, so each struct keeps its own layout.
        /// </summary>
        private int id;

		private Vector3 proj;

		private Vector3 real;

        /// <summary>
        /// Unique User ID, same as first skeleton joint ID.
        /// </summary>
        public int ID { get { return id; } }

        /// <summary>
        /// User 3D position in normalized pixel coordinates.
        /// </summary>
        public Vector3 Proj { get { return proj; } }

        /// <summary>
        /// User(mass center) 3D position in metric space.
        /// </summary>
        public Vector3 Real { get { return real; } }
	}
	/// <summary>
	/// VideoModule output mode structure.
	/// </summary>
	public struct OutputMode
	{
        /// <summary>
        /// The field order fps, xres, yres, hfov defines the marshalled layout; the struct has only
        /// getters, so values come solely from native fills.
        /// </summary>
        private int fps;

        private int xres;

        private int yres;

		private float hfov;

        /// <summary>
        /// FPS.
        /// </summary>
        public int FPS { get { return fps; } }

        /// <summary>
        /// Horizontal resolution.
        /// </summary>
        public int XRes { get { return xres; } }

        /// <summary>
        /// Vertical resolution.
        /// </summary>
        public int YRes { get { return yres; } }

        /// <summary>
        /// Horizontal field of view in radians.
        /// </summary>
		public float HFOV { get { return hfov; } }
	}

	/// <summary>
	/// Gesture data structure.
	/// </summary>
	public struct Gesture
	{
		/// <summary>
		/// User ID.
		/// </summary>
        private int userID;

		/// <summary>
		/// Gesture type.
		/// </summary>
        private GestureType type;

        /// <summary>
        /// Getters only; both fields are set solely by the native out parameter in GestureData.
        /// </summary>
        public int UserID { get { return userID; } }

        public GestureType Type { get { return type; } }
    }

	/// <summary>
	/// Array of gestures data.
	/// </summary>
	public class GestureData
	{
		/// <summary>
		/// Native gesture result handle, freed in the finalizer.
		/// </summary>
		IntPtr ptr;

		ulong timestamp;

		/// <summary>
		/// Array of all detected gestures.
		/// </summary>
		private Gesture[] gestures;

		/// <summary>
		/// Reads the count, fills each gesture in place, then reads the timestamp last; zero
		/// gestures gives an empty array.
		/// </summary>
		public GestureData(IntPtr ptr)
		{
			this.ptr = ptr;
			int numGestures = NativeImporter.nuitrack_GetUserGesturesNumGestures(ptr);
			gestures = new Gesture[numGestures];
			for (int i = 0; i < numGestures; i ++)
			{
				NativeImporter.nuitrack_GetUserGesture(ptr, i, out gestures[i]);
			}
			timestamp = NativeImporter.nuitrack_GetUserGesturesTimestamp(ptr);
		}

		/// <summary>
		/// Amount of gesture in data.
		/// </summary>
		public int NumGestures { get { return gestures.Length; } }

		/// <summary>
		/// Timestamp of gestures data.
		/// </summary>
        public ulong Timestamp { get { return timestamp; } }

		/// <summary>
		/// Array of all detected gestures.
		/// </summary>
        public Gesture[] Gestures { get { return gestures; } }

		/// <summary>
		/// Frees the native gesture result once this object is finalized; the copied array is
		/// unaffected.
		/// </summary>
		~GestureData()
		{
			NativeImporter.nuitrack_DestroyGestureRecognizerData(ptr);
		}
	}

    /// <summary>
    /// This structure describes current user state.
    /// </summary>
    public struct UserState
	{
        /// <summary>
        /// The fields userId and userStateType are filled by native out parameters, in that order.
        /// </summary>
        private int userId;

        private UserStateType userStateType;

        /// <summary>
        /// User ID (equal to skeleton id).
        /// </summary>
        public int UserId { get { return userId; } }

        /// <summary>
        /// User State.
        /// </summary>
        public UserStateType UserStateType { get { return userStateType; } }
    }

	/// <summary>
	/// Array of UserState structure.
	/// </summary>
	public class UserStateData
    {
		IntPtr ptr;

        ulong timestamp;

        private UserState[] usersStateChanges;

		/// <summary>
		/// Same pattern as GestureData: count, then each state change filled in place, then the
		/// timestamp.
		/// </summary>
		public UserStateData(IntPtr ptr)
		{
            this.ptr = ptr;

			int numStateChanges = NativeImporter.nuitrack_GetNumUsersStateChanges(ptr);
			usersStateChanges = new UserState[numStateChanges];

			for (int i = 0; i < numStateChanges; i++)
			{
				NativeImporter.nuitrack_GetUserStateChange(ptr, i, out usersStateChanges[i]);
			}

            timestamp = NativeImporter.nuitrack_GetUsersStateChangesTimestamp(ptr);
		}

        /// <summary>
        /// Amount of users with different state in data.
        /// </summary>
        public int NumUserStates { get { return usersStateChanges.Length; } }

        /// <summary>
        /// Timestamp of user state changes data.
        /// </summary>
        public ulong Timestamp { get { return timestamp; } }

        /// <summary>
        /// Array of users with different state.
        /// </summary>
        public UserState[] UserStates { get { return usersStateChanges; } }

		~UserStateData()
		{
            NativeImporter.nuitrack_DestroyUsersStateChanges(ptr);
		}
	}

    /// <summary>
    /// This structure describes current gesture state.
    /// </summary>
    public struct GestureState
    {
        private GestureType type;

        /// <summary>
        /// Per the property's own comment, a percentage from 0 to 100; no range is enforced here.
        /// </summary>
        private int progress;

        /// <summary>
        /// Gesture Type.
        /// </summary>
        public GestureType Type { get { return type; } }

        /// <summary>
        /// Gesture Progress (0-100 percent).
        /// </summary>
        public int Progress { get { return progress; } }
    }

    /// <summary>
    /// This structure describes user state and gestures state of this user.
    /// </summary>
    public struct UserGesturesState
    {
        private UserState userState;

        private GestureState[] gestureStates;

        /// <summary>
        /// Stores the gesture state array by reference; callers share it with this struct.
        /// </summary>
        public UserGesturesState(UserState userState, GestureState[] gestureStates)
        {
            this.userState = userState;
            this.gestureStates = gestureStates;
        }

        /// <summary>
        /// Structure describes current user state.
        /// </summary>
        public UserState UserState { get { return userState; } }

        /// <summary>
        /// Array of structures each of which describes current gesture state.
        /// </summary>
        public GestureState[] GestureStates { get { return gestureStates; } }
    }

    /// <summary>
    /// Array of UserGesturesState structure.
    /// </summary>
    public class UserGesturesStateData
    {
        IntPtr ptr;

        ulong timestamp;

        private UserGesturesState[] userGesturesStates;

        /// <summary>
        /// Reads a two-level structure. For each user it reads the state, then that user's
        /// gesture-state count, then each state by (user, gesture) index. For example, if user 0
        /// has 3 states, the calls are (0,0), (0,1) and (0,2).
        /// </summary>
        public UserGesturesStateData(IntPtr ptr)
        {
            this.ptr = ptr;

            int numUserStates = NativeImporter.nuitrack_GetNumUsersGestures(ptr);
            userGesturesStates = new UserGesturesState[numUserStates];

            for (int i = 0; i < numUserStates; i++)
            {
                UserState us;
                // The UserState is declared per iteration and filled through out before being
                // combined with its gesture states.
                NativeImporter.nuitrack_GetUserStateData(ptr, i, out us);

                int numGestureStates = NativeImporter.nuitrack_GetNumUserGestureState(ptr, i);

                GestureState[] gestureStates = new GestureState[numGestureStates];

                for (int j = 0; j < numGestureStates; j++)
                {
                    NativeImporter.nuitrack_GetUserGestureState(ptr, i, j, out gestureStates[j]);
                }

                userGesturesStates[i] = new UserGesturesState(us, gestureStates);
            }

            // The timestamp is read only after all users have been copied.
            timestamp = NativeImporter.nuitrack_GetUsersGesturesStateTimestamp(ptr);
        }

        /// <summary>
        /// Amount of users with different state in data.
        /// </summary>
        public int NumUsersGesturesStates { get { return userGesturesStates.Length; } }

        /// <summary>
        /// Timestamp of user state changes data.
        /// </summary>
        public ulong Timestamp { get { return timestamp; } }

        /// <summary>
        /// Array of structures each of which contain user state and gestures state of this user.
        /// </summary>
        public UserGesturesState[] UserGesturesStates { get { return userGesturesStates; } }

        /// <summary>
        /// Releases the native gesture-state result on finalization.
        /// </summary>
        ~UserGesturesStateData()
        {
            NativeImporter.nuitrack_DestroyUsersStateData(ptr);
        }
    }

	/// <summary>
	/// Gesture recognizer is a part of the software that provides gestures recognition.
	/// </summary>
	public class GestureRecognizer : Module
	{
		/// <summary>
		/// The delegate used for OnNewGesturesEvent events.
		/// </summary>
		/// <param name="gestures">Detected gestures data.</param>
		public delegate void OnNewGestures(GestureData gestures);


		/// <summary>
		/// Handlers receive a UserStateData built fresh for each callback.
		/// </summary>
		public delegate void OnUserStateChange(UserStateData usersStateChangesData);


        /// <summary>
        /// The delegate used for OnUpdateEvent events.
        /// </summary>
        /// <param name="gestureUpdateData">Data update with new UserState and updated GestureStates.</param>
        public delegate void OnUpdate(UserGesturesStateData gestureUpdateData);


		/// <summary>
		/// The event is called when a GestureRecognizer gets new gestures data.
		/// </summary>
		public event OnNewGestures OnNewGesturesEvent;


		/// <summary>
		/// The event is called when users' state changed.
		/// </summary>
        public event OnUserStateChange OnUsersStateChangedEvent;

        /// <summary>
        /// The event is called when user state or gesture state changed.
        /// </summary>
        public event OnUpdate OnUpdateEvent;

        /// <summary>
        /// Stored in fields so that the three delegates outlive the native registrations made in
        /// the constructor.
        /// </summary>
        NativeImporter.OnNewGesturesCallback onNewGestures;
        NativeImporter.OnUsersStateChangedCallback onUsersStateChanged;
        NativeImporter.OnUsersGesturesUpdateCallback onUpdate;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public GestureRecognizer()
		{
			// Same create, check, build, then register sequence as the other trackers.
			NativeImporter.ExceptionType res = NativeImporter.nuitrack_CreateGestureRecognizer(out ptr);
			NativeImporter.throwException(res);
			onNewGestures = new NativeImporter.OnNewGesturesCallback(OnNewGesturesCallback);
			onUsersStateChanged = new NativeImporter.OnUsersStateChangedCallback(OnUsersStateChangedCallback);
            onUpdate = new NativeImporter.OnUsersGesturesUpdateCallback(OnUpdateCallback);

            NativeImporter.nuitrack_OnNewGestures(ptr, onNewGestures);
            NativeImporter.nuitrack_OnUsersStateChanged(ptr, onUsersStateChanged);
            NativeImporter.nuitrack_OnGesturesUpdate(ptr, onUpdate);
		}

        /// <summary>
        /// Default destructor.
        /// </summary>
        ~GestureRecognizer()
		{
			// Destroys the native recognizer when the wrapper is finalized.
			NativeImporter.nuitrack_DestroyGestureRecognizer(ptr);
		}

		/// <summary>
		/// Gets processing time of GestureRecognizer.
		/// </summary>
		/// <returns>Returns gesture processing time in miliseconds.</returns>
		public float GetProcessingTime()
		{
			return NativeImporter.nuitrack_GetGestureRecognizerProcessingTime(ptr);
		}

		/// <summary>
		/// Enables/Disbables control gestures.
		/// </summary>
		/// <param name="status">Control status.</param>
		public void SetControlGesturesStatus(bool status)
		{
            // Forwards the flag directly; no result code is read, so a failure raises nothing.
            NativeImporter.nuitrack_UserGesturesSetControlStatus(ptr, status);
		}

		/// <summary>
		/// A new GestureData is built for each callback and not cached. This class has no getter,
		/// so gestures can only be seen through OnNewGesturesEvent.
		/// </summary>
		private void OnNewGesturesCallback(IntPtr dataPtr)
		{
			GestureData gestureData = new GestureData(dataPtr);
			if (OnNewGesturesEvent != null)
				OnNewGesturesEvent(gestureData);
		}

		private void OnUsersStateChangedCallback(IntPtr dataPtr)
		{
            // Built even when no handler is attached, so the native data is still wrapped and
            // later freed by the finalizer.
            UserStateData usersStateChangesData = new UserStateData(dataPtr);
			if (OnUsersStateChangedEvent != null)
                OnUsersStateChangedEvent(usersStateChangesData);
        }

        private void OnUpdateCallback(IntPtr dataPtr)
        {
            // Same pattern for the combined user and gesture state update.
            UserGesturesStateData gestureUpdateData = new UserGesturesStateData(dataPtr);
            if (OnUpdateEvent != null)
                OnUpdateEvent(gestureUpdateData);
        }
	}

	/// <summary>
    /// Hand content structure.
	/// 
	/// Contains the position, pressure value and a click value.
	/// </summary>
	public struct HandContent
	{
        /// <summary>
        /// Layout order is x, y, click, pressure, xReal, yReal, zReal, matching the native out
        /// parameter.
        /// </summary>
        private float x;
        private float y;

        /// <summary>
        /// I1 marshals the bool as one byte instead of the default four-byte Win32 BOOL. Dropping
        /// it would shift every field after click.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        private bool click;

        private int pressure;

		private float xReal;

		private float yReal;

		private float zReal;

        /// <summary>
        /// X-axis normalized coordinate of hand position.
        /// </summary>
        public float X { get { return x; } }

        /// <summary>
        /// Y-axis normalized coordinate of hand position.
        /// </summary>
        public float Y { get { return y; } }

        /// <summary>
        /// Click event.
        /// </summary>
        public bool Click { get { return click; } }

        /// <summary>
        /// Pressure value.
        /// </summary>
        public int Pressure { get { return pressure; } }
	}

	public class UserHands
	{
        private int userId;

        /// <summary>
        /// A null value means the hand is absent; HandTrackerData decides this from the raw X
        /// coordinate.
        /// </summary>
        private HandContent? leftHand = null;

        private HandContent? rightHand = null;

        public UserHands(int userId, HandContent? leftHand, HandContent? rightHand)
        {
            this.userId = userId;
            this.leftHand = leftHand;
            this.rightHand = rightHand;
        }

        public int UserId { get { return userId; } }

        public HandContent? LeftHand { get { return leftHand; } }

        public HandContent? RightHand { get { return rightHand; } }
	}
	public class HandTrackerData
    {
		IntPtr ptr;

        ulong timestamp;

        private UserHands[] usersHands;

        public HandTrackerData(IntPtr ptr)
        {
			this.ptr = ptr;

			// With zero users the loop is skipped and UsersHands is an empty array.
			int numUsers = NativeImporter.nuitrack_HandTrackerGetNumUsers(ptr);
			usersHands = new UserHands[numUsers];

			for (int i = 0; i < numUsers; i ++)
			{
				int userId;
				HandContent left, right;

				// A single native call returns the user ID and both raw hands for index i.
				NativeImporter.nuitrack_HandTrackerGetUserHands(ptr, i, out userId, out left, out right);

				HandContent? optLeft, optRight;

				// A negative X marks a hand as absent. For example, X = -1 becomes null, while X =
				// 0 is kept as a real hand at the left edge.
				if (left.X < 0f)
					optLeft = null;
				else
					optLeft = left;

				if (right.X < 0f)
					optRight = null;
				else
					optRight = right;

				// The user ID from the native call is stored, so positions in the array need not
				// match IDs.
				usersHands[i] = new UserHands(userId, optLeft, optRight);
			}

			// The timestamp is read after all hands have been copied.
			timestamp = NativeImporter.nuitrack_GetHandTrackerDataTimestamp(ptr);

        }

		public int NumUsers { get { return usersHands.Length; } }

		public UserHands[] UsersHands { get { return usersHands; } }

		public ulong Timestamp { get { return timestamp; } }

        ~HandTrackerData()
        {
			// Frees the native hand result once this object is finalized; the copied hands stay
			// usable.
			NativeImporter.nuitrack_DestroyHandTrackerData(ptr);
        }

        public UserHands GetUserHandsByID(int id)
        {
			// Linear search that returns the first entry with a matching UserId, or null if none
			// matches.
			foreach (UserHands item in usersHands)
            {
				if (item.UserId == id)
                    return item;
            }
            return null;
        }
    }

	/// <summary>
	/// HandTracker module class, that allow to get hand data.
	/// </summary>
	public class HandTracker : Module
	{
		/// <summary>
		/// The delegate used for OnUpdateEvent events.
		/// </summary>
		/// <param name="handTrackerData">Hand skeleton data per frame.</param>
		public delegate void OnUpdate(HandTrackerData handTrackerData);

		/// <summary>
		/// The event is called when HandTracker gets new data.
		/// </summary>
		public event OnUpdate OnUpdateEvent;

        /// <summary>
        /// Kept in a field so the delegate stays alive while the native tracker may call it.
        /// </summary>
        NativeImporter.OnHandTrackerUpdateCallback onUpdate;

        /// <summary>
        /// Null until the first update; each update replaces it.
        /// </summary>
        private HandTrackerData handTrackerData = null;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public HandTracker()
		{
            // Creates the native hand tracker and checks the result before registering the
            // callback.
            NativeImporter.ExceptionType res = NativeImporter.nuitrack_CreateHandTracker(out ptr);
            NativeImporter.throwException(res);
            onUpdate = new NativeImporter.OnHandTrackerUpdateCallback(OnUpdateCallback);
            NativeImporter.nuitrack_OnHandTrackerUpdate(ptr, onUpdate);
		}

        /// <summary>
        /// Default destructor.
        /// </summary>
        ~HandTracker()
		{
			// Destroys the native hand tracker on finalization.
			NativeImporter.nuitrack_DestroyHandTracker(ptr);
		}

		/// <summary>
		/// New HandTrackerData getter.
		/// </summary>
		/// <returns>Returns HandTrackerData class instance.</returns>
		public HandTrackerData GetHandTrackerData()
		{
			return handTrackerData;
		}

		/// <summary>
		/// Gets processing time of HandTracker.
		/// </summary>
		/// <returns>Returns processing time of HandTracker in miliseconds.</returns>
		public float GetProcessingTime()
		{
			return NativeImporter.nuitrack_GetHandTrackerProcessingTime(ptr);
		}

		private void OnUpdateCallback(IntPtr dataPtr)
		{
			// Caches the new data before raising the event, so GetHandTrackerData returns the same
			// object that handlers receive.
			handTrackerData = new HandTrackerData(dataPtr);
			if (OnUpdateEvent != null)
				OnUpdateEvent(handTrackerData);
		}
	}
	/// <summary>
	/// Base exception class.
	/// </summary>
	public class Exception : System.Exception
	{

		/// <summary>
		/// Default constructor.
		/// </summary>
		public Exception()
		{
		}
	}
    /// <summary>
    /// Represents a most generic Nuitrack exception. Means the software cannot continue its work.
    /// </summary>
    public class TerminateException : Exception
	{

		/// <summary>
		/// Default constructor.
		/// </summary>
		public TerminateException()
		{
		}
	}
	/// <summary>
	/// Inherited from Exception. Bad config value.
	/// </summary>
	public class BadConfigValueException : TerminateException
	{

		/// <summary>
		/// Default constructor
		/// </summary>
		public BadConfigValueException()
		{
		}
	}
	/// <summary>
	/// Inherited from Exception. No configuration data found.
	/// </summary>
	public class ConfigNotFoundException : TerminateException
	{
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ConfigNotFoundException()
		{
		}
	}
	/// <summary>
	/// Inherited from Exception. Module with specified name not found in configuration file.
	/// </summary>
	public class ModuleNotFoundException : TerminateException
	{
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ModuleNotFoundException()
		{
		}
	}
	/// <summary>
	/// Inherited from Exception. Need to activate license.
	/// </summary>
	public class LicenseNotAcquiredException : TerminateException
	{
        /// <summary>
        /// Default constructor.
        /// </summary>
        public LicenseNotAcquiredException()
		{
		}
	}
	/// <summary>
	/// Inherited from Exception. Module not initialized.
	/// </summary>
	public class ModuleNotInitializedException : TerminateException
	{
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ModuleNotInitializedException()
		{
		}
	}
	/// <summary>
	/// Inherited from Exception. Module not started.
	/// </summary>
	public class ModuleNotStartedException : TerminateException
	{
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ModuleNotStartedException()
		{
		}
	}
	/// <summary>
	/// Contains a list of defined gestures.
	/// </summary>
	public enum GestureType
	{
		/// <summary>
		/// User is waving.
		/// </summary>
		GestureWaving = 0,

		/// <summary>
		/// User is swiping to left.
		/// </summary>
		GestureSwipeLeft = 1,

		/// <summary>
		/// User is swiping to right.
		/// </summary>
		GestureSwipeRight = 2,

		/// <summary>
		/// User is swiping up.
		/// </summary>
		GestureSwipeUp = 3,

		/// <summary>
		/// User is swiping down.
		/// </summary>
		GestureSwipeDown = 4,

        /// <summary>
        /// User is pushing
        /// </summary>
        GesturePush = 5
    }
}
