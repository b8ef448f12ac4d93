/*
 * The body joints, in the order in which the engine reports them; Skeleton.GetJoint indexes the
 * joint array by a JointType value and SkeletonData counts its names, so the values run from 0
 * with no gaps. UserStateType is the state that a user passes through in GestureRecognizer's data.
 */
namespace nuitrack
{
	public enum JointType
	{
		JointNone = 0,
		JointHead,
		JointNeck,
		JointTorso,
		JointWaist,
		JointLeftCollar,
		JointLeftShoulder,
		JointLeftElbow,
		JointLeftWrist,
		JointLeftHand,
		JointLeftFingertip,
		JointRightCollar,
		JointRightShoulder,
		JointRightElbow,
		JointRightWrist,
		JointRightHand,
		JointRightFingertip,
		JointLeftHip,
		JointLeftKnee,
		JointLeftAnkle,
		JointLeftFoot,
		JointRightHip,
		JointRightKnee,
		JointRightAnkle,
		JointRightFoot
	}

	public enum UserStateType
	{
		UserAbsent = 0,
		UserInScene = 1,
		UserActive = 2
	}
}
