/*
 * Requires a HandSkeleton on the same object and exposes left and right hand skeleton references.
 */
using UnityEngine;

namespace Solvira.Device.Leap
{
	[DefaultExecutionOrder(89)]
	[RequireComponent(typeof(HandSkeleton))]
	public class CustomHandScaler : MonoBehaviour
	{
		private DuplicatedHand _thisHand;
		public HandSkeleton leftHand, rightHand;

		private void LateUpdate()
		{
		}
	}

}
