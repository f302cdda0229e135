/*
 * Shows a hint arrow on a hand's palm side or back side, and keeps both arrow materials clipped at
 * the mirror plane. Awake caches the parent's hand overrides, the sibling BallSpawnerTarget and
 * one material per arrow. Each frame Update recomputes the hand's side, mirroring, main-hand
 * status and visibility from the managers and Variables. It then toggles the arrows and pushes
 * colour and mirror-plane values into both materials.
 */
using UnityEngine;
using Solvira;
using Solvira.Device.Leap;

public class HandArrows : MonoBehaviour
{
	[SerializeField] private GameObject toPalm = null;
	[SerializeField] private GameObject toBack = null;

	private Hand handSide;
	private bool isMainHand;
	private bool isMirrored;
	private bool isVisible;
	private CustomHandOverrides handOverrides;
	private Transform ballSpawnerTarget;
	private Renderer palmRenderer;
	private Renderer backRenderer;
 	private Material palmMaterial;
 	private Material backMaterial;
	private const string palmColorProperty = "_mainColor";
	private const string mirrorOriginProperty = "_mirrorOrigin";
	private const string mirrorNormalProperty = "_mirrorNormal";
	private const string mirrorEnabledProperty = "_mirrorEnabled";

    private HandsManager HandsManager => Singleton<HandsManager>.Instance;
    private GameManager GameManager => Singleton<GameManager>.Instance;

	private void Awake()
	{
		handOverrides = GetComponentInParent<CustomHandOverrides>();
		// The parent must have a child named BallSpawnerTarget; its transform is what identifies
		// this hand as the main hand.
		ballSpawnerTarget = transform.parent.Find("BallSpawnerTarget");
		palmRenderer = toPalm.GetComponentInChildren<Renderer>();
		backRenderer = toBack.GetComponentInChildren<Renderer>();
		// Each renderer gets its own material copy, so this hand's mirror data doesn't reach the
		// other hands' arrows.
		palmMaterial = palmRenderer.material;
		backMaterial = backRenderer.material;
	}

	private void Update()
	{
		// Without overrides the hand counts as left and unmirrored.
		handSide = handOverrides ? handOverrides.GetHand() : Hand.Left;
		isMirrored = handOverrides && handOverrides.IsMirrored();

		isMainHand = ballSpawnerTarget == GameManager.MainHandTarget;
		isVisible = GameManager.ballEnabled && ((isMainHand && Variables.MainHandVisibility == HandVisibility.Visible) || (!isMainHand && HandsManager.mirrorEnabled));

		// An arrow shows only in the ball exercise, on a visible hand, during a collision error,
		// and only the one matching the wanted orientation, so at most one of the two is active.
		bool showPalmArrow = Variables.CurrentExercice == Mode.Mirror_Ball && isVisible && GameManager.IsCollisionError() && GameManager.GetWantedHandOrientation() == HandOrientation.Palm;
		bool showBackArrow = Variables.CurrentExercice == Mode.Mirror_Ball && isVisible && GameManager.IsCollisionError() && GameManager.GetWantedHandOrientation() == HandOrientation.Back;
		toPalm.SetActiveIfNeeded(showPalmArrow);
		toBack.SetActiveIfNeeded(showBackArrow);

		// Left unmirrored gives 1, right unmirrored gives -1, and mirroring flips the sign again,
		// so a mirrored right hand gets 1.
		var handMultiplier = (handSide == Hand.Left ? 1 : -1) * (isMirrored ? -1 : 1);
		var mirrorAxis = handMultiplier * HandsManager.MirrorDirection;
		// Passed as an int because the shader flag is set with SetInt: 1 clips at the mirror, 0
		// does not.
		var clippingEnabled = HandsManager.mirrorEnabled && Variables.MainHandVisibility != HandVisibility.Hidden ? 1 : 0;

		palmMaterial.SetColor(palmColorProperty, GameManager.palmColor);
		palmMaterial.SetVector(mirrorOriginProperty, HandsManager.MirrorPosition);
		palmMaterial.SetVector(mirrorNormalProperty, mirrorAxis);
		palmMaterial.SetInt(mirrorEnabledProperty, clippingEnabled);

		backMaterial.SetColor(palmColorProperty, GameManager.backColor);
		backMaterial.SetVector(mirrorOriginProperty, HandsManager.MirrorPosition);
		backMaterial.SetVector(mirrorNormalProperty, mirrorAxis);
		backMaterial.SetInt(mirrorEnabledProperty, clippingEnabled);
    }
}
