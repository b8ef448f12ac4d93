/*
 * Uses the wrapper end to end: key=value arguments go to the config, then the engine starts, each
 * module prints what it reports, and the number argument says how many frames to update.
 */
using System;
using nuitrack;

class Program
{
	static int Main(string[] args)
	{
		try
		{
			// Stays 1 unless a bare argument (one with no '=') replaces it; int.Parse throws
			// FormatException for a non-number, and the catch below only handles
			// nuitrack.Exception.
			int updates = 1;
			foreach (string arg in args)
			{
				// Splits at the first '=', so the value may hold more of them: "a=b=c" sets key
				// "a" to "b=c", and "=x" sends an empty key.
				int eq = arg.IndexOf('=');
				if (eq < 0)
				{
					updates = int.Parse(arg);
					continue;
				}
				string key = arg.Substring(0, eq);
				Nuitrack.SetConfigValue(key, arg.Substring(eq + 1));
				Console.WriteLine("config " + key + " = " + Nuitrack.GetConfigValue(key));
			}
			// Config values are set before Init, in the same order the tests' Start uses.
			Nuitrack.Init();

			// Modules are made after Init; the tests show a DepthSensor made before Init throws
			// ModuleNotInitializedException.
			DepthSensor depth = new DepthSensor();
			UserTracker users = new UserTracker();
			SkeletonTracker skeletons = new SkeletonTracker();
			HandTracker hands = new HandTracker();
			GestureRecognizer gestures = new GestureRecognizer();

			OutputMode mode = depth.GetOutputMode();
			Console.WriteLine("mode " + mode.XRes + "x" + mode.YRes + " at " + mode.FPS + " fps");
			depth.OnUpdateEvent += frame =>
			{
				// Picks the middle pixel; for an 8x6 frame that is row 3, column 4.
				int row = frame.Rows / 2, col = frame.Cols / 2;
				ushort z = frame[row, col];
				// The indexer takes (row, col), but the conversion takes (x, y, depth), so the
				// column goes first here.
				Vector3 real = depth.ConvertProjToRealCoords(col, row, z);
				Console.WriteLine("depth frame " + frame.ID + " " + frame.Cols + "x" + frame.Rows + ", centre " + z +
					" mm at (" + real.X + ", " + real.Y + ", " + real.Z + ")");
			};
			users.OnNewUserEvent += id => Console.WriteLine("user " + id + " came in");
			users.OnLostUserEvent += id => Console.WriteLine("user " + id + " left");
			users.OnUpdateEvent += frame =>
			{
				Console.WriteLine("floor at Y " + frame.Floor.Y + ", normal Y " + frame.FloorNormal.Y);
				foreach (User user in frame.Users)
					Console.WriteLine("user " + user.ID + " at (" + user.Real.X + ", " + user.Real.Y + ", " + user.Real.Z + ")");
			};
			skeletons.OnSkeletonUpdateEvent += data =>
			{
				foreach (Skeleton skeleton in data.Skeletons)
				{
					Joint head = data.GetSkeletonByID(skeleton.ID).GetJoint(JointType.JointHead);
					Console.WriteLine("skeleton " + skeleton.ID + " head at (" + head.Real.X + ", " + head.Real.Y + ", " +
						head.Real.Z + "), confidence " + head.Confidence);
				}
			};
			hands.OnUpdateEvent += data =>
			{
				foreach (UserHands user in data.UsersHands)
					Console.WriteLine("user " + user.UserId + " hands: left " + Show(user.LeftHand) + ", right " + Show(user.RightHand));
			};
			gestures.OnNewGesturesEvent += data =>
			{
				foreach (Gesture gesture in data.Gestures)
					Console.WriteLine("user " + gesture.UserID + " made " + gesture.Type);
			};
			gestures.OnUsersStateChangedEvent += data =>
			{
				foreach (UserState state in data.UserStates)
					Console.WriteLine("user " + state.UserId + " is now " + state.UserStateType);
			};
			gestures.OnUpdateEvent += data =>
			{
				foreach (UserGesturesState state in data.UserGesturesStates)
					foreach (GestureState progress in state.GestureStates)
						Console.WriteLine("user " + state.UserState.UserId + " " + progress.Type + " at " + progress.Progress + "%");
			};

			// Run must come before any Update; the tests show Update before Run throws
			// ModuleNotStartedException.
			Nuitrack.Run();
			for (int i = 0; i < updates; i++)
				Nuitrack.Update();
			// Updating one module raises only that module's events, so these two calls add one
			// depth report and then one hand report.
			Nuitrack.Update(depth);
			Nuitrack.WaitUpdate(hands);
			Nuitrack.Release();
			return 0;
		}
		catch (nuitrack.Exception e)
		{
			Console.WriteLine(e.GetType().Name);
			return 1;
		}
	}

	static string Show(HandContent? hand)
	{
		// HandContent is nullable because a hand that is not seen comes back as null; the tests
		// show a user with only a right hand having LeftHand null.
		return hand == null ? "absent" : "(" + hand.Value.X + ", " + hand.Value.Y + ")" + (hand.Value.Click ? " click" : "");
	}
}
