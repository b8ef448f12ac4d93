/*
 * One test for each job of the wrapper, run against the stand-in engine on the tiny scene below.
 * The engine is one per process, so the tests run one at a time and each releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using nuitrack;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit makes a new instance for each test, so each test gets its own temp file; Dispose runs
/// after each one, including tests that already called Release.
/// </summary>
public class JobTests : IDisposable
{
	/// <summary>
	/// Three frames follow the "frame" lines. User 1 is in frames 1 and 2 and user 2 in frames 2
	/// and 3, which gives the events new 1, new 2, lost 1. User 1's box 0 0 4 6 on the 8x6 mode
	/// puts its centre at pixel (2, 3), so its projective position is 2/8 = 0.25 and 3/6 = 0.5.
	/// </summary>
	const string Scene = @"mode 10 8 6 1.0 3000
floor 0 -500 1000 0 1 0
frame
user 1 0 0 4 6 1000
joint 1 1 0 0 1000 0.9
hand 1 right 0 0 1000 1 50
frame
user 1 0 0 4 6 1000
gesture 1 0
user 2 4 0 8 6 2000
progress 2 3 40
frame
user 2 4 0 8 6 2000
";
	/// <summary>
	/// GetTempFileName creates the empty file now; Start writes the scene into it.
	/// </summary>
	readonly string path = Path.GetTempFileName();

	/// <summary>
	/// The scene path is set before Init so the engine reads it at start.
	/// </summary>
	void Start()
	{
		File.WriteAllText(path, Scene);
		Nuitrack.SetConfigValue("Stub.SceneFile", path);
		Nuitrack.Init();
	}

	public void Dispose()
	{
		Nuitrack.Release();
		File.Delete(path);
	}

	[Fact]
	public void LifecycleRunsUpdatesAndReportsItsOrder()
	{
		// Modules need Init first.
		Assert.Throws<ModuleNotInitializedException>(() => new DepthSensor());
		Start();
		DepthSensor depth = new DepthSensor();
		Assert.Throws<ModuleNotStartedException>(() => Nuitrack.Update());
		Nuitrack.Run();
		Nuitrack.Update();
		// Frame ids start at 1 with the first Update.
		Assert.Equal(1UL, depth.GetDepthFrame().ID);
		Nuitrack.Release();
		// Release takes the engine back to the state before Init.
		Assert.Throws<ModuleNotInitializedException>(() => Nuitrack.Update());
	}

	[Fact]
	public void ConfigurationKeepsValuesAndRejectsBadKeys()
	{
		// Config works with no Init at all.
		Nuitrack.SetConfigValue("Depth.Mirror", "true");
		Assert.Equal("true", Nuitrack.GetConfigValue("Depth.Mirror"));
		Assert.Throws<BadConfigValueException>(() => Nuitrack.SetConfigValue("", "x"));
		Assert.Throws<ConfigNotFoundException>(() => Nuitrack.GetConfigValue("Never.Set"));
	}

	[Fact]
	public void UpdateOfOneModuleRaisesOnlyItsEvents()
	{
		Start();
		DepthSensor depth = new DepthSensor();
		HandTracker hands = new HandTracker();
		int depthUpdates = 0, handUpdates = 0;
		depth.OnUpdateEvent += frame => depthUpdates++;
		hands.OnUpdateEvent += data => handUpdates++;
		Nuitrack.Run();
		Nuitrack.Update(depth);
		Assert.Equal((1, 0), (depthUpdates, handUpdates));
		Nuitrack.WaitUpdate(hands);
		Assert.Equal((1, 1), (depthUpdates, handUpdates));

		// Handles from before Release are not known after a new Init, so updating the old depth
		// sensor throws ModuleNotFoundException.
		Nuitrack.Release();
		Start();
		Nuitrack.Run();
		Assert.Throws<ModuleNotFoundException>(() => Nuitrack.Update(depth));
	}

	[Fact]
	public void DepthSensorGivesFramesAndMirrorsThem()
	{
		Start();
		DepthSensor depth = new DepthSensor();
		DepthFrame seen = null;
		depth.OnUpdateEvent += frame => seen = frame;
		Assert.Equal((10, 8, 6), (depth.GetOutputMode().FPS, depth.GetOutputMode().XRes, depth.GetOutputMode().YRes));
		Nuitrack.Run();
		Nuitrack.Update();
		DepthFrame f = depth.GetDepthFrame();
		Assert.Same(seen, f);
		Assert.Equal((6, 8, 1UL, 100000UL), (f.Rows, f.Cols, f.ID, f.Timestamp));
		// Index 7 is row 0, column 7, outside user 1's box, so it reads 3000. GetAt(5, 4) is row
		// 5, column 4, which also reads 3000, so the box's right edge at 4 is not part of it.
		Assert.Equal(new ushort[] { 1000, 3000, 3000 }, new[] { f[0], f[7], f.GetAt(5, 4) });

		depth.SetMirror(true);
		Assert.True(depth.IsMirror());
		Nuitrack.Update();
		// Frame 2 has user 1 at 1000 in columns 0 to 3 and user 2 at 2000 in columns 4 to 7.
		// Mirrored, column 0 shows column 7 (2000) and column 7 shows column 0 (1000).
		Assert.Equal(new ushort[] { 2000, 1000 }, new[] { depth.GetDepthFrame()[0, 0], depth.GetDepthFrame().GetAt(0, 7) });
	}

	[Fact]
	public void DepthCoordinatesFollowTheOutputMode()
	{
		Start();
		DepthSensor depth = new DepthSensor();
		// fX = (XRes / 2) / tan(1.0 / 2) = 4 / 0.546, about 7.32, so the centre pixel (4, 3) maps
		// to X = Y = 0.
		float fX = 4 / (float)Math.Tan(0.5);
		Vector3 centre = depth.ConvertProjToRealCoords(4, 3, 1000);
		Assert.Equal((0f, 0f, 1000f), (centre.X, centre.Y, centre.Z));
		// Pixel (8, 0) gives X = 4 * 1000 / 7.32, about 546, and Y about 410. Y is positive for
		// row 0, above the centre.
		Vector3 real = depth.ConvertProjToRealCoords(new Vector3 { X = 8, Y = 0, Z = 1000 });
		Assert.Equal(4 * 1000 / fX, real.X, 3);
		Assert.Equal(3 * 1000 / fX, real.Y, 3);
		// Converting back gives the pixel again: X 8 and Y 0.
		Assert.Equal(8f, depth.ConvertRealToProjCoords(real).X, 3);
		Assert.Equal(0f, depth.ConvertRealToProjCoords(real.X, real.Y, real.Z).Y, 3);
	}

	[Fact]
	public void UserTrackerReportsUsersFloorAndComings()
	{
		Start();
		UserTracker users = new UserTracker();
		List<string> events = new List<string>();
		users.OnNewUserEvent += id => events.Add("new " + id);
		users.OnLostUserEvent += id => events.Add("lost " + id);
		UserFrame seen = null;
		users.OnUpdateEvent += frame => seen = frame;
		Nuitrack.Run();
		Nuitrack.Update();
		UserFrame f = users.GetUserFrame();
		Assert.Same(seen, f);
		Assert.Equal(new ushort[] { 1, 0 }, new[] { f[0, 0], f[7] });
		Assert.Equal((-500f, 1f), (f.Floor.Y, f.FloorNormal.Y));
		User user = Assert.Single(f.Users);
		Assert.Equal((0.25f, 0.5f, 1000f), (user.Proj.X, user.Proj.Y, user.Proj.Z));
		// The user centre is at column 2, two left of the centre, so X = -2 * 1000 / fX.
		Assert.Equal(-2 * 1000 / (4 / (float)Math.Tan(0.5)), f.GetUserByID(1).Real.X, 3);
		// An unknown id gives a User with ID 0, not null, unlike GetSkeletonByID.
		Assert.Equal(0, f.GetUserByID(9).ID);
		Assert.True(users.GetProcessingTime() >= 0);
		Nuitrack.Update();
		Nuitrack.Update();
		Assert.Equal(new[] { "new 1", "new 2", "lost 1" }, events);
	}

	[Fact]
	public void SkeletonTrackerGivesJointsOfTrackedUsers()
	{
		Start();
		SkeletonTracker skeletons = new SkeletonTracker();
		List<string> events = new List<string>();
		skeletons.OnNewUserEvent += (tracker, id) => events.Add("new " + id);
		skeletons.OnLostUserEvent += (tracker, id) => events.Add("lost " + id);
		SkeletonData seen = null;
		skeletons.OnSkeletonUpdateEvent += data => seen = data;
		Nuitrack.Run();
		Nuitrack.Update();
		SkeletonData d = skeletons.GetSkeletonData();
		Assert.Same(seen, d);
		Assert.Equal(1, d.NumUsers);
		Joint head = d.GetSkeletonByID(1).GetJoint(JointType.JointHead);
		Assert.Equal((JointType.JointHead, 0.9f, 1000f, 0.5f), (head.Type, head.Confidence, head.Real.Z, head.Proj.X));
		// A joint missing from the scene reads confidence 0.
		Assert.Equal(0f, d.Skeletons[0].GetJoint(JointType.JointRightFoot).Confidence);
		Assert.Null(d.GetSkeletonByID(2));
		Assert.True(skeletons.GetProcessingTime() >= 0);
		Nuitrack.Update();
		Nuitrack.Update();
		Assert.Equal(new[] { "new 1", "new 2", "lost 1" }, events);
	}

	[Fact]
	public void TrackingControlChoosesTheSkeletons()
	{
		Start();
		SkeletonTracker skeletons = new SkeletonTracker();
		Nuitrack.Run();
		skeletons.SetAutoTracking(false);
		Assert.False(skeletons.IsAutoTracking());
		Nuitrack.Update();
		// With auto tracking off, the update holds no skeletons.
		Assert.Equal(0, skeletons.GetSkeletonData().NumUsers);
		Assert.False(skeletons.IsTracking(1));
		skeletons.StartTracking(1);
		Assert.True(skeletons.IsTracking(1));

		skeletons.SetAutoTracking(true);
		skeletons.SetNumActiveUsers(1);
		skeletons.StopTracking(1);
		Nuitrack.Update();
		Assert.Equal(2, Assert.Single(skeletons.GetSkeletonData().Skeletons).ID);
	}

	[Fact]
	public void HandTrackerGivesHandsAndNullForAnAbsentOne()
	{
		Start();
		HandTracker hands = new HandTracker();
		HandTrackerData seen = null;
		hands.OnUpdateEvent += data => seen = data;
		Nuitrack.Run();
		Nuitrack.Update();
		HandTrackerData d = hands.GetHandTrackerData();
		Assert.Same(seen, d);
		Assert.Equal((1, 100000UL), (d.NumUsers, d.Timestamp));
		UserHands user = d.GetUserHandsByID(1);
		Assert.Null(user.LeftHand);
		HandContent right = user.RightHand.Value;
		Assert.Equal((0.5f, 0.5f, true, 50), (right.X, right.Y, right.Click, right.Pressure));
		Assert.Null(d.GetUserHandsByID(2));
		Assert.True(hands.GetProcessingTime() >= 0);
	}

	[Fact]
	public void GestureRecognizerReportsGesturesStatesAndProgress()
	{
		Start();
		GestureRecognizer gestures = new GestureRecognizer();
		List<string> events = new List<string>();
		gestures.OnNewGesturesEvent += data => Array.ForEach(data.Gestures, g => events.Add(g.UserID + " " + g.Type));
		gestures.OnUsersStateChangedEvent += data => Array.ForEach(data.UserStates, s => events.Add(s.UserId + " " + s.UserStateType));
		gestures.OnUpdateEvent += data => Array.ForEach(data.UserGesturesStates, u => Array.ForEach(u.GestureStates,
			g => events.Add(u.UserState.UserId + " " + u.UserState.UserStateType + " " + g.Type + " " + g.Progress)));
		Nuitrack.Run();
		Nuitrack.Update();
		Nuitrack.Update();
		// Frame 1 gives only user 1's state change. Frame 2 gives, in order, the new gesture, the
		// state changes, then the progress.
		Assert.Equal(new[] { "1 UserInScene", "1 GestureWaving", "1 UserActive", "2 UserActive", "2 UserActive GestureSwipeUp 40" }, events);
		Assert.True(gestures.GetProcessingTime() >= 0);

		gestures.SetControlGesturesStatus(false);
		events.Clear();
		Nuitrack.Update();
		Nuitrack.Update();
		Nuitrack.Update();
		// Waving is no longer reported, but progress for user 2 still is.
		Assert.DoesNotContain("1 GestureWaving", events);
		Assert.Contains("2 UserActive GestureSwipeUp 40", events);
	}

	[Fact]
	public void ThrowExceptionMapsEveryResultCode()
	{
		// OK must return without throwing.
		NativeImporter.throwException(NativeImporter.ExceptionType.OK);
		var expected = new Dictionary<NativeImporter.ExceptionType, Type>
		{
			{ NativeImporter.ExceptionType.Exception, typeof(nuitrack.Exception) },
			{ NativeImporter.ExceptionType.TerminateException, typeof(TerminateException) },
			{ NativeImporter.ExceptionType.BadConfigValueException, typeof(BadConfigValueException) },
			{ NativeImporter.ExceptionType.ConfigNotFoundException, typeof(ConfigNotFoundException) },
			{ NativeImporter.ExceptionType.ModuleNotFoundException, typeof(ModuleNotFoundException) },
			{ NativeImporter.ExceptionType.LicenseNotAcquiredException, typeof(LicenseNotAcquiredException) },
			{ NativeImporter.ExceptionType.ModuleNotInitializedException, typeof(ModuleNotInitializedException) },
			{ NativeImporter.ExceptionType.ModuleNotStartedException, typeof(ModuleNotStartedException) },
		};
		// The check compares exact types, so a subclass of the expected exception would fail.
		foreach (var pair in expected)
			Assert.Equal(pair.Value, Record.Exception(() => NativeImporter.throwException(pair.Key)).GetType());
	}
}
