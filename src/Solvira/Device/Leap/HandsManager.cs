/*
 * Central singleton for the tracked hands. At Awake it picks the tracking technology and prepares
 * per-technology shader configs. Each Update it shows or hides the real and mirrored hand models,
 * toggles the special-hand renderers and sets which interaction hands may touch, hover and grasp.
 * It also defines the virtual mirror (position, normal and plane) that HandShader and MirroredHand
 * read every frame, and maps left and right requests to real or mirrored hand transforms according
 * to Variables.MainHand and mirrorEnabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Leap.Unity.Interaction;
using UnityEngine;
using UnityEngine.Events;
using Leap.Unity;
using VIVE.OpenXR.Samples.Hand;
using System.Threading;

namespace Solvira.Device.Leap
{
    [ExecuteAlways]
    public class HandsManager : Singleton<HandsManager>
    {
        [SerializeField] private LeapProvider leapProvider;
        public HandTrackingTechnology detectedTechnology;

        [Space(10)]
        [Header("Hands Settings")]
        public Transform leftHand;
        public Transform rightHand;
        public Transform leftMirroredHand;
        public Transform rightMirroredHand;
        public Transform mirror;
        public bool mirrorEnabled;
        public float initialHandToMirrorDistance = 0.2f;
        public InteractionManager interactionManager;
        public InteractionHand leftInteractionHand;
        public InteractionHand rightInteractionHand;
        private Transform previousMainHand;
        private Transform currentSpawner;
        /// <summary>
        /// With NotMirroredMovement, the plane origin follows the main hand's wrist, offset along
        /// MirrorDirection by initialHandToMirrorDistance: added for a left main hand, subtracted
        /// for a right one. For example, a left wrist at (0, 1, 0.5) with direction (1, 0, 0) gives
        /// (0.2, 1, 0.5). Otherwise the origin is the mirror transform's position.
        /// </summary>
        public Vector3 MirrorPosition
        {
            get
            {
                if (Variables.NotMirroredMovement)
                {
                    var mainHandTransform = Singleton<HandsManager>.Instance.GetMainHand().GetComponentInChildren<HandSkeleton>(true).arm.wrist.wristBone;
                    if (Variables.MainHand == Hand.Left)
                    {

                        return mainHandTransform.position + MirrorDirection * initialHandToMirrorDistance;
                    }
                    return mainHandTransform.position - MirrorDirection * initialHandToMirrorDistance;
                }


                return mirror.position;
            }
        }
        
        /// <summary>
        /// The mirror's local right axis serves as the plane normal; EnableMirror orients the
        /// mirror so this axis stays horizontal.
        /// </summary>
        public Vector3 MirrorDirection => mirror.right;
        public Plane MirrorPlane => new(MirrorDirection, MirrorPosition);
        public bool specialHands;
        public GameObject[] standardHandRenderers;
        public GameObject[] specialHandRenderers;

        [Header("Technology Settings")]
        public SerializableDictionary<HandTrackingTechnology, HandShaderConfig> handShaderConfigs = new SerializableDictionary<HandTrackingTechnology, HandShaderConfig>();

        protected override void Awake()
        {
            base.Awake();
            // The configs are prepared before the technology is chosen, and both are needed before
            // GetCurrentHandShaderConfig is first called.
            handShaderConfigs.InitRuntime();
            detectedTechnology = DetectTechnology();

        }

        void Start()
        {
            // The mirror starts disabled whatever was serialized; only EnableMirror turns it on.
            RegisterSpecialEvent();
            DisableMirror();
        }

        void Update()
        {
            mirror.gameObject.SetActiveIfNeeded(mirrorEnabled);

            SpecialEventUpdate();

            UpdateHandModels();

            // Left interacts when it is the main hand and the mirror is on or the main hand is
            // visible, or when right is main and the mirror is off. With the mirror off both sides
            // can interact; with the mirror on and left main, only left interacts. The empty catch
            // keeps a missing interaction hand from stopping the right-hand block.
            try
            {
                bool isLeftInteracting = Variables.MainHand == Hand.Left && (mirrorEnabled || Variables.MainHandVisibility == HandVisibility.Visible)
                || Variables.MainHand == Hand.Right && !mirrorEnabled;
                leftInteractionHand.contactEnabled = isLeftInteracting;
                leftInteractionHand.hoverEnabled = isLeftInteracting;
                leftInteractionHand.graspingEnabled = isLeftInteracting;
            }
            catch (Exception) { }

            try
            {
                bool isRightInteracting = Variables.MainHand == Hand.Right && (mirrorEnabled || Variables.MainHandVisibility == HandVisibility.Visible)
                    || Variables.MainHand == Hand.Left && !mirrorEnabled;
                rightInteractionHand.contactEnabled = isRightInteracting;
                rightInteractionHand.hoverEnabled = isRightInteracting;
                rightInteractionHand.graspingEnabled = isRightInteracting;
            }
            catch (Exception) { }


        }

        /// <summary>
        /// With the mirror on, only the main hand's real model may show. Its mirrored twin on the
        /// same side stands in for the other hand and shows only while that real model is active.
        /// </summary>
        void UpdateHandModels()
        {
            var isLeftDetected = HandTrackingUtils.LeftHandIsDetected() && (!mirrorEnabled || Variables.MainHand == Hand.Left);
            var isRightDetected = HandTrackingUtils.RightHandIsDetected() && (!mirrorEnabled || Variables.MainHand == Hand.Right);
            leftHand.gameObject.SetActiveIfNeeded(isLeftDetected);
            rightHand.gameObject.SetActiveIfNeeded(isRightDetected);

            leftMirroredHand.gameObject.SetActiveIfNeeded(mirrorEnabled && Variables.MainHand == Hand.Left
                && leftHand.gameObject.activeSelf);
            rightMirroredHand.gameObject.SetActiveIfNeeded(mirrorEnabled && Variables.MainHand == Hand.Right
            && rightHand.gameObject.activeSelf);
        }

        /// <summary>
        /// With the mirror on and right as the main hand, the left hand is the right hand's
        /// mirrored twin; otherwise it is the real left hand.
        /// </summary>
        public Transform GetLeftHand()
        {
            if (Variables.MainHand == Hand.Left || !mirrorEnabled)
            {
                return leftHand;
            }

            return rightMirroredHand;
        }

        public Transform GetRightHand()
        {
            if (Variables.MainHand == Hand.Right || !mirrorEnabled)
            {
                return rightHand;
            }

            return leftMirroredHand;
        }
        


        public Transform GetMainHand()
        {
            if (Variables.MainHand == Hand.Left)
            {
                return GetLeftHand();
            }

            return GetRightHand();
        }

        /// <summary>
        /// The search is repeated only when the main hand transform changes. A null result is
        /// cached too until the hand changes.
        /// </summary>
        public Transform GetMainHandSpawnerTarget()
        {
            var currentMainHand = GetMainHand();
            if(previousMainHand != currentMainHand){
                currentSpawner = GameManager.Instance.FindObjectInChildsRecursively(currentMainHand, "BallSpawnerTarget");
            }
            previousMainHand = currentMainHand;
            return currentSpawner;
        }

        private float SignedDistanceToMirror(Transform hand, Vector3 mirrorNormal)
        {
            // Reads HandSkeleton from the hand object itself, not from its children, and returns
            // −1 when there is none.
            HandSkeleton handSkeleton = hand?.GetComponent<HandSkeleton>();
            if (handSkeleton == null)
                return -1f;

            var distances = new List<float>
            {
                Distance(handSkeleton.arm.wrist.wristBone)
            };

            // The result is the minimum over the wrist and every finger bone, so the single
            // closest point decides. A negative value means that point lies on the side opposite
            // the normal.
            foreach (HandSkeleton.Arm.Wrist.Finger finger in handSkeleton.arm.wrist.Fingers)
            {
                foreach (Transform bone in finger.bones)
                {
                    distances.Add(Distance(bone));
                }
            }

            return distances.Min();

            float Distance(Transform bone)
            {
                // MirrorPosition is re-evaluated for each bone.
                return Vector3.Dot(bone.position - MirrorPosition, mirrorNormal.normalized);
            }
        }

        public bool MirrorCollisionDetected()
        {
            // The normal is flipped for a left main hand so that "in front" faces the hand's own
            // side. Anything closer than 0.01 units counts as touching, including the −1 returned
            // for a hand without a skeleton.
            if (mirrorEnabled && Variables.MainHandVisibility == HandVisibility.Visible)
                return SignedDistanceToMirror(GetMainHand(), Variables.MainHand == Hand.Left ? -MirrorDirection : MirrorDirection) < 0.01f;
            else
                return false;
        }

        public void EnableMirror()
        {
            // Mirror_Object mode anchors the mirror on the table; every other mode uses the main
            // camera.
            var mirrorSourceTransform = Variables.CurrentExercice == Mode.Mirror_Object ? GameManager.Instance.Table : Camera.main.transform;
            
            mirror.position = mirrorSourceTransform.position;

            var sourceForwardFlattened = mirrorSourceTransform.position + mirrorSourceTransform.forward;
            // The look target keeps the source's height, so the mirror turns only about the
            // vertical axis. Even a camera looking down leaves the mirror upright and its right
            // axis horizontal.
            mirror.LookAt(new Vector3(sourceForwardFlattened.x,mirrorSourceTransform.position.y,sourceForwardFlattened.z));

            mirrorEnabled = true;
        }

        public void DisableMirror()
        {
            mirrorEnabled = false;
        }

        /// <summary>
        /// Each of two connected-device checks maps to Leap. Any other case falls back to SteamVR,
        /// so None is never returned here.
        /// </summary>
        public HandTrackingTechnology DetectTechnology()
        {
            if (USBDeviceDetector.IsDeviceConnected("2936", "1206"))
            {
                Debug.Log("Ultraleap device (\"2936\", \"1206\") detected");
                return HandTrackingTechnology.Leap;
            }

            if (USBDeviceDetector.IsDeviceConnected("F182", "0003"))
            {
                Debug.Log("Leapmotion device (\"F182\", \"0003\") detected");
                return HandTrackingTechnology.Leap;
            }
            return HandTrackingTechnology.SteamVR;
        }

        public static LeapProvider GetLeapProvider()
        {
            return Instance.leapProvider;
        }


        /// <summary>
        /// Cancelled on application quit, so work observing its token can see the shutdown.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        private void OnApplicationQuit()
        {
            _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Each call adds another listener, and two registrations would flip specialHands twice per
        /// event.
        /// </summary>
        public void RegisterSpecialEvent()
        {
            specialHands = false;
            ExerciseState.onSpecialEventHandled.AddListener(() =>
            {
                specialHands = !specialHands;
            });
        }

        public void SpecialEventUpdate()
        {
            foreach (GameObject handRenderer in standardHandRenderers)
            {
                handRenderer.SetActiveIfNeeded(!specialHands);
            }
            for (int i = 0; i < specialHandRenderers.Length; i++)
            {
                // Relies on both arrays being aligned by index: special renderer i is shown only
                // when special mode is on and the parent of standard renderer i is active.
                specialHandRenderers[i].SetActiveIfNeeded(specialHands && standardHandRenderers[i].transform.parent.gameObject.activeSelf);
            }
        }

        public static HandShaderConfig GetCurrentHandShaderConfig()
        {
            // A None technology or a missing entry logs an error and yields null, which HandShader
            // then caches as its config.
            if(Instance.detectedTechnology != HandTrackingTechnology.None && Instance.handShaderConfigs.TryGetValue(Instance.detectedTechnology, out var config))
            {
                return config;
            }
            else
            {
                Debug.LogError("HandsManager: No hand shader config found for detected technology " + Instance.detectedTechnology);
                return null;
            }
        }
    }
}
