// Stand-in for the Leap Motion / Ultraleap hand-tracking library: the frame of tracked hands that
// the provider holds, and the interaction engine's markers and flags. The host fills
// LeapProvider.CurrentFrame and sets InteractionBehaviour.isGrasped, as the device and the
// interaction engine would.
using System.Collections.Generic;
using UnityEngine;

namespace Leap
{
    public class Hand
    {
        public bool IsLeft;
        public bool IsRight => !IsLeft;
    }

    public class Frame
    {
        public List<Hand> Hands = new List<Hand>();
    }
}

namespace Leap.Unity
{
    public class LeapProvider : MonoBehaviour
    {
        public Frame CurrentFrame { get; set; } = new Frame();
    }
}

namespace Leap.Unity.Interaction
{
    public class InteractionManager : MonoBehaviour { }

    public class InteractionBehaviour : MonoBehaviour
    {
        public bool isGrasped { get; set; }
    }

    public class InteractionHand : MonoBehaviour
    {
        public bool contactEnabled = true;
        public bool hoverEnabled = true;
        public bool graspingEnabled = true;
    }
}
