/*
 * Runs the scene each frame. It places the player rig for a seated or standing patient and keeps
 * the table at the configured height. Depending on the current exercise, it either simulates a
 * bouncing ball above the main hand or spawns one mini game prefab on the table. In the ball
 * exercise, UpdateBallSpawner moves the ball, copies it to the other side through the hands
 * manager's mirror plane and detects hits on a plane over the hand target, and OnCollisionDetected
 * scores each hit and picks the next wanted orientation. Short coroutines take over the ball
 * through a shared flag, so NewBall stops every running coroutine before starting its own. The
 * table height is loaded from a local JSON file at start and saved at quit, after parameters and
 * results are sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Solvira;
using Solvira.Device.Leap;

/// <summary>
/// With this attribute Awake and Update also run in the editor outside play mode, so player and
/// table placement show there, while mini game spawning checks Application.isPlaying to stay out of
/// edit mode.
/// </summary>
[ExecuteAlways]
public class GameManager : Singleton<GameManager>
{
    public Transform       Player;
    public Transform       seatedPosition;
    public Transform       standingPosition;
    public Transform       Table;
    [SerializeField] private ManualStartPauseStopButtons actionButtons;

    [Header("Ball spawner")]
    public bool ballEnabled = false;
    public float ballScale = 0.05f;
    /// <summary>
    /// Logical centre of the main-hand ball; the second ball is derived from it every frame and has
    /// no state of its own.
    /// </summary>
    private Vector3 _ballPosition;
    /// <summary>
    /// Velocity advanced by gravity only while no coroutine controls the ball, and zeroed while the
    /// ball is disabled.
    /// </summary>
    private Vector3 _ballSpeed;
    /// <summary>
    /// Orientation the next bounce must be made with; it also picks the palm or back colour for
    /// balls and beams.
    /// </summary>
    private HandOrientation _wantedHandOrientation = HandOrientation.Palm;
    /// <summary>
    /// Position in the palm-then-back sequence, advanced on every correct bounce whatever the
    /// sequence mode.
    /// </summary>
    private int _handSideSequenceIndex;
    public Color palmColor;
    public Color backColor;

    [Header("Ball spawner")]
    public GameObject ballLeft;
    public GameObject ballRight;
    public GameObject ballBeamLeft;
    public GameObject ballBeamRight;

    /// <summary>
    /// True while a squash or spawn coroutine moves the ball, so the gravity step in
    /// UpdateBallSpawner is skipped.
    /// </summary>
    private bool _ballControlledByAnimation = false;
    /// <summary>
    /// Set by a bounce with the wrong orientation, cleared by a correct bounce, a new ball, or as
    /// soon as the hand is turned the wanted way.
    /// </summary>
    private bool _collisionError;
    /// <summary>
    /// Set when the ball is removed because the hand target went inactive, so the ball respawns
    /// once the hand is seen again.
    /// </summary>
    private bool forceRespawnNextBall;
    /// <summary>
    /// Orientation of the last correct bounce, compared with the next one to count hand rotations.
    /// </summary>
    private HandOrientation _lastSide;

    [Header("Object settings")]
    public GameObject   mirrorAndObjects_Game_FreeTemplate_Standard;
    public GameObject   mirrorAndObjects_Game_FreeyTemplate_Mirrored;
    public GameObject   mirrorAndObjects_Game_BuzzersTemplate_Standard;
    public GameObject   mirrorAndObjects_Game_BuzzersTemplate_Mirrored;
    public GameObject   mirrorAndObjects_Game_SlotsTemplate_Standard;
    public GameObject   mirrorAndObjects_Game_SlotsTemplate_Mirrored;
    public GameObject   mirrorAndObjects_Game_ShapesTemplate_Standard;
    public GameObject   mirrorAndObjects_Game_ShapesTemplate_Mirrored;

    /// <summary>
    /// The single live mini game instance, parented to the table and replaced whenever its ID or a
    /// forced refresh asks for it.
    /// </summary>
    private GameObject  _mirrorAndObjects_instantiatedGame;
    /// <summary>
    /// Switched on only in the object exercise, from Update.
    /// </summary>
    public GameObject[] _mirrorAndObjects_tableProtections;
    /// <summary>
    /// Encodes the mini game and mirror state of the live instance; -1 matches no real ID, so the
    /// first call spawns.
    /// </summary>
    private int         _previousMinigameID = -1;
    /// <summary>
    /// Last frame's values; when any of them differs, Update forces the mini game to be rebuilt.
    /// </summary>
    private bool        _previous_NotMirroredMovement;
    private Hand        _previous_MainHand = Hand.Right;
    private float       _previous_TableHeight;

    private HandsManager HandsManager { get => Singleton<HandsManager>.Instance; }

    /// <summary>
    /// Ball on the main hand's side; SecBall is the other one, placed by MirroredPosition. The beam
    /// properties below follow the same rule.
    /// </summary>
    private Transform MainBall
    {
        get => Variables.MainHand == Hand.Right ? ballRight.transform : ballLeft.transform;
    }

    private Transform SecBall
    {
        get => Variables.MainHand == Hand.Right ? ballLeft.transform : ballRight.transform;
    }

    private Transform MainBeam
    {
        get => Variables.MainHand == Hand.Right ? ballBeamRight.transform : ballBeamLeft.transform;
    }

    private Transform SecBeam
    {
        get => Variables.MainHand == Hand.Right ? ballBeamLeft.transform : ballBeamRight.transform;
    }

    internal Transform MainHandTarget
    {
        get => HandsManager.GetMainHandSpawnerTarget();
    }

    /// <summary>
    /// Spawn point BounceHeight straight above the hand target, also used to size the rebound after
    /// each bounce.
    /// </summary>
    private Vector3 BallSpawner
    {
        get => MainHandTarget.position + Vector3.up * Variables.BounceHeight;
    }

    /// <summary>
    /// With BallCantFall, x and z are pinned to the hand target, so the ball moves only vertically
    /// and cannot miss the hand sideways.
    /// </summary>
    private void SetMainBallPosition(Vector3 position)
    {
        this._ballPosition = position;
        if (Variables.BallCantFall)
        {
            this._ballPosition.x = MainHandTarget.position.x;
            this._ballPosition.z = MainHandTarget.position.z;
        }
    }

    protected override void Awake()
    {
        base.Awake();

        // Forces the hand tracker's tracking mode by rewriting its config file when this object
        // wakes.
        string ultraLeapConfigPath = "C:\\ProgramData\\Ultraleap\\HandTracker\\hand_tracker_config.json";

        FileInfo ultraLeapConfig = new FileInfo(ultraLeapConfigPath);
        if (ultraLeapConfig.Exists)
        {
            try
            {
                string[] lines = System.IO.File.ReadAllLines(ultraLeapConfig.FullName);
                for (int i = 0; i < lines.Length; i++)
                {
                    // Each line containing the key is replaced whole, so anything else on that
                    // line, indentation included, is dropped.
                    if (lines[i].Contains("\"tracking_mode\""))
                    {
                        lines[i] = "\"tracking_mode\": \"Hmd\",";
                    }
                }
                System.IO.File.WriteAllLines(ultraLeapConfig.FullName, lines);
            }
            catch (Exception ex)
            {
                // Read or write failures are only logged and the scene carries on.
                Debug.LogException( ex );
            }
        }
        else
        {
            Debug.LogWarning( $"Cannot found Ultraleap config path on {ultraLeapConfigPath}" );
        }
    }

    private void Start()
    {
        Debug.Log( "Running software : " + Variables.CurrentExercice.ToString() );

        switch (Variables.Sequence)
        {
        case SequenceType.Random:
        case SequenceType.Alternative:
            // Random and Alternative start on a coin flip; Alternative then flips on each correct
            // bounce.
            this._wantedHandOrientation = UnityEngine.Random.value >= 0.5f ? HandOrientation.Palm : HandOrientation.Back;
            break;
        case SequenceType.Sequence:
        default:
            // Sequence starts with palm unless the palm count is zero or below, matching
            // NextHandOrientation's rule for index 0.
            this._wantedHandOrientation = Variables.SequencePalmCount > 0 ? HandOrientation.Palm : HandOrientation.Back;
            break;
        }

        // No ball exists until NewBall is called.
        ballEnabled = false;

        Settings previousSettings = LoadPreviousSettings();
        // A missing or unreadable file leaves Variables.TableHeight as it was.
        if (previousSettings != null)
        {
            Variables.TableHeight = previousSettings.tableHeight;
        }
    }

    /// <summary>
    /// Unity's per-user writable data folder, so the file survives between runs.
    /// </summary>
    private string dataFilePath
    {
        get => Application.persistentDataPath + "/settings.json";
    }

    private Settings LoadPreviousSettings()
    {
        // Read or parse errors are swallowed and treated like a missing file.
        if (File.Exists( dataFilePath ))
        {
            try
            {
                return JsonUtility.FromJson<Settings>( File.ReadAllText( dataFilePath ) );
            }
            catch (Exception)
            {
            }
        }
        return null;
    }

    private void SaveSettings()
    {
        // Only the table height is persisted here.
        Settings settings = new Settings { tableHeight = Variables.TableHeight };

        try
        {
            File.WriteAllText( this.dataFilePath, JsonUtility.ToJson( settings ) );
        }
        catch (Exception ex)
        {
            Debug.LogException( ex );
        }
    }

    [System.Serializable]
    public class Settings
    {
        /// <summary>
        /// Serialized by JsonUtility, which needs the Serializable attribute and a public field.
        /// </summary>
        public float tableHeight = 0.76f;
    }

    #region Getters/Setters

    public bool IsCollisionError()
    {
        return this._collisionError;
    }

    public HandOrientation GetWantedHandOrientation()
    {
        return this._wantedHandOrientation;
    }

    #endregion Getters/Setters

    #region Update functions

    // Update is called once per frame
    void Update()
    {
        // The rig snaps to its anchor every frame, so a change of patient position takes effect
        // immediately.
        if (Variables.PatientPosition == Position.Standing)
        {
            Player.position = standingPosition.position;
            Player.rotation = standingPosition.rotation;
        }
        else
        {
            Player.position = seatedPosition.position;
            Player.rotation = seatedPosition.rotation;
        }

        if (Variables.CurrentExercice == Mode.Mirror_Ball)
        {
            UpdateBallSpawner();

            // Joystick button 0 is also tested below, so one press both spawns a ball and triggers
            // start or pause.
            if (Input.GetKeyDown( KeyCode.KeypadEnter )
            || Input.GetKeyDown( KeyCode.Return )
            || Input.GetKeyDown( KeyCode.JoystickButton0 ))
            {
                NewBall();
            }
        }

        if (Input.GetKeyDown( KeyCode.Space ) || Input.GetKeyDown( KeyCode.JoystickButton0 ))
        {
            // Space acts as a toggle: pause while the mirror is on, start otherwise.
            if (Singleton<HandsManager>.Instance.mirrorEnabled)
            {
                this.actionButtons.pause.onClick.Invoke();
            }
            else
            {
                this.actionButtons.start.onClick.Invoke();
            }
        }

        Vector3 tablePosition = Table.position;
        // Only y is driven; x and z keep the table's placed position.
        Table.position = new Vector3( tablePosition.x, Variables.TableHeight, tablePosition.z );

        // The previous values are stored after this call, so the forced refresh compares against
        // the prior frame and fires once per change.
        DisplayMiniGame( Variables.MiniGame, this._previous_MainHand != Variables.MainHand
            || this._previous_NotMirroredMovement != Variables.NotMirroredMovement
            || this._previous_TableHeight != Variables.TableHeight );

        this._previous_NotMirroredMovement = Variables.NotMirroredMovement;
        this._previous_MainHand = Variables.MainHand;
        this._previous_TableHeight = Variables.TableHeight;

        foreach (var item in _mirrorAndObjects_tableProtections)
        {
            GameObjectHelper.SetActiveIfNeeded( item, Variables.CurrentExercice == Mode.Mirror_Object );
        }
    }

    private void DisplayMiniGame(MiniGame miniGame, bool forceRefresh = false)
    {
        // Example: a mini game whose enum value is 2 gives 21 with the mirror on and 20 with it
        // off, so toggling the mirror alone forces a respawn.
        int CurrentMiniGameID()
        {
            return (int)miniGame * 10 + (Singleton<HandsManager>.Instance.mirrorEnabled ? 1 : 0);
        }

        if (Application.isPlaying)
        {
            if (Variables.CurrentExercice == Mode.Mirror_Object)
            {
                // Respawn when no instance exists, when game or mirror state changed, or when the
                // caller forces it.
                if ((this._mirrorAndObjects_instantiatedGame == null || this._previousMinigameID != CurrentMiniGameID()) || forceRefresh)
                {
                    if (this._mirrorAndObjects_instantiatedGame)
                    {
                        // Destroy only takes effect at the end of the frame, while the new
                        // instance is created in this same call.
                        Destroy( this._mirrorAndObjects_instantiatedGame );
                    }

                    switch (miniGame)
                    {
                    case MiniGame.Free:
                        this._mirrorAndObjects_instantiatedGame = Instantiate( Singleton<HandsManager>.Instance.mirrorEnabled
                          ? this.mirrorAndObjects_Game_FreeyTemplate_Mirrored
                          : this.mirrorAndObjects_Game_FreeTemplate_Standard );
                        break;
                    case MiniGame.Buzzers:
                        this._mirrorAndObjects_instantiatedGame = Instantiate( Singleton<HandsManager>.Instance.mirrorEnabled
                          ? this.mirrorAndObjects_Game_BuzzersTemplate_Mirrored
                          : this.mirrorAndObjects_Game_BuzzersTemplate_Standard );
                        break;
                    case MiniGame.Slots:
                        this._mirrorAndObjects_instantiatedGame = Instantiate( Singleton<HandsManager>.Instance.mirrorEnabled
                          ? this.mirrorAndObjects_Game_SlotsTemplate_Mirrored
                          : this.mirrorAndObjects_Game_SlotsTemplate_Standard );
                        break;
                    case MiniGame.Shapes:
                        this._mirrorAndObjects_instantiatedGame = Instantiate( Singleton<HandsManager>.Instance.mirrorEnabled
                          ? this.mirrorAndObjects_Game_ShapesTemplate_Mirrored
                          : this.mirrorAndObjects_Game_ShapesTemplate_Standard );
                        break;
                    }

                    // Zeroed local transform puts the prefab's origin on the table, so it follows
                    // later table moves.
                    this._mirrorAndObjects_instantiatedGame.transform.SetParent( Table );
                    this._mirrorAndObjects_instantiatedGame.transform.localPosition = Vector3.zero;
                    this._mirrorAndObjects_instantiatedGame.transform.localRotation = Quaternion.identity;
                    this._mirrorAndObjects_instantiatedGame.transform.localScale = Vector3.one;

                    this._previousMinigameID = CurrentMiniGameID();
                }
            }
            else
            {
                // Leaving the object exercise removes the instance.
                if (this._mirrorAndObjects_instantiatedGame)
                {
                    Destroy( this._mirrorAndObjects_instantiatedGame );
                }
            }
        }
    }

    #endregion Update functions

    // recursively find transform
    public Transform FindObjectInChildsRecursively(Transform transform, string targetName)
    {
        // Depth-first: each child is compared before its own subtree is searched, so the first
        // match in that order wins, and the transform passed in is never compared itself. Example:
        // with children A (holding X) then X, A's X is returned.
        if (transform == null)
        {
            return null;
        }

        foreach (Transform child in transform)
        {
            if (child.name == targetName)
            {
                return child;
            }

            Transform found = FindObjectInChildsRecursively( child, targetName );
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    private Vector3 MirroredPosition(Vector3 position)
    {
        // In non-mirrored mode the point is shifted, not reflected, by twice
        // initialHandToMirrorDistance along the mirror direction: positive for a left main hand,
        // negative for a right one, so both balls move the same way.
        if (Variables.NotMirroredMovement)
        {
            return position + (Variables.MainHand == Hand.Left ? Singleton<HandsManager>.Instance.MirrorDirection
              : -Singleton<HandsManager>.Instance.MirrorDirection) * 2 * Singleton<HandsManager>.Instance.initialHandToMirrorDistance;
        }

        // Reflection across the mirror plane: take the signed distance d along the direction and
        // subtract 2·d. Example with direction (1,0,0) through the origin: x 0.3 gives d 0.3 and a
        // mirrored x of -0.3. The direction must be unit length for this to hold.
        float distanceFromMirror = Vector3.Dot(position - Singleton<HandsManager>.Instance.MirrorPosition, Singleton<HandsManager>.Instance.MirrorDirection);
        Vector3 shift = Singleton<HandsManager>.Instance.MirrorDirection * distanceFromMirror;
        return position - 2 * shift;
    }

    #region Balls spawn

    private void UpdateBallSpawner()
    {
        // The main-side ball shows when the main hand is visible, the other ball when the mirror
        // is on; both need ballEnabled and an active hand target. Example: right main hand hidden
        // with mirror on shows only the left ball.
        GameObjectHelper.SetActiveIfNeeded( ballLeft, this.ballEnabled && MainHandTarget.gameObject.activeInHierarchy
            && ((Variables.MainHand == Hand.Left && Variables.MainHandVisibility == HandVisibility.Visible)
                || (Variables.MainHand == Hand.Right && Singleton<HandsManager>.Instance.mirrorEnabled)));

        GameObjectHelper.SetActiveIfNeeded( ballRight, this.ballEnabled && MainHandTarget.gameObject.activeInHierarchy
            && ((Variables.MainHand == Hand.Right && Variables.MainHandVisibility == HandVisibility.Visible)
                || (Variables.MainHand == Hand.Left && Singleton<HandsManager>.Instance.mirrorEnabled)));

        // Beams show only with their ball and only in BallCantFall mode.
        GameObjectHelper.SetActiveIfNeeded( ballBeamLeft, this.ballLeft.activeInHierarchy && Variables.BallCantFall );
        GameObjectHelper.SetActiveIfNeeded( ballBeamRight, this.ballRight.activeInHierarchy && Variables.BallCantFall );

        // Roots of (g/2)x² − (h−r)g·x + (h−r) = 0 with h the bounce height and r half the ball
        // scale; the larger one is the base speed. speedMultiplier scales both the velocity step
        // and the position step, so a higher BounceSpeed plays the same arc faster.
        float[] roots = SolveSecondDegree( Physics.gravity.magnitude / 2, (Variables.BounceHeight - ballScale / 2) * -Physics.gravity.magnitude, Variables.BounceHeight - ballScale / 2 );
        float initialSpeed = Mathf.Max( roots );
        float bounceTime = 1 / Variables.BounceSpeed; // temps de descente = temps monté
        float speedMultiplier = initialSpeed / bounceTime;
        Vector3 previousPosition = this._ballPosition;
        // While disabled, the ball is parked at the spawner with zero speed, so NewBall always
        // starts from rest.
        if (ballEnabled)
        {
            if (!this._ballControlledByAnimation)
            {
                this._ballSpeed += Physics.gravity * Time.deltaTime * speedMultiplier;
                SetMainBallPosition( this._ballPosition + this._ballSpeed * Time.deltaTime * speedMultiplier );
            }
        }
        else
        {
            this._ballSpeed = Vector3.zero;
            SetMainBallPosition( this.BallSpawner );
        }

        // Mirror ball (left)
        Material leftBallMaterial = this.ballLeft.GetComponentInChildren<Renderer>().sharedMaterial;
        leftBallMaterial.SetColor( "_mainColor", this._wantedHandOrientation == HandOrientation.Back ? this.backColor : this.palmColor );
        leftBallMaterial.SetVector( "_mirrorOrigin", Singleton<HandsManager>.Instance.MirrorPosition );
        leftBallMaterial.SetVector( "_mirrorNormal", Singleton<HandsManager>.Instance.MirrorDirection );
        // Shader mirroring is off when the mirror is disabled or the main hand is hidden.
        leftBallMaterial.SetInt( "_mirrorEnabled", !Singleton<HandsManager>.Instance.mirrorEnabled || Variables.MainHandVisibility == HandVisibility.Hidden ? 0 : 1 );

        // Mirror ball (right)
        Material rightBallMaterial = this.ballRight.GetComponentInChildren<Renderer>().sharedMaterial;
        rightBallMaterial.SetColor( "_mainColor", this._wantedHandOrientation == HandOrientation.Back ? this.backColor : this.palmColor );
        rightBallMaterial.SetVector( "_mirrorOrigin", Singleton<HandsManager>.Instance.MirrorPosition );
        rightBallMaterial.SetVector( "_mirrorNormal", -Singleton<HandsManager>.Instance.MirrorDirection );
        rightBallMaterial.SetInt( "_mirrorEnabled", !Singleton<HandsManager>.Instance.mirrorEnabled || Variables.MainHandVisibility == HandVisibility.Hidden ? 0 : 1 );

        MainBall.position = this._ballPosition;
        // The second ball is set from the main one every frame, so it always mirrors it exactly.
        SecBall.position = MirroredPosition( this._ballPosition );

        // Beam colour is the wanted orientation's colour at 0.05 alpha.
        Color sameColor = _wantedHandOrientation == HandOrientation.Palm ? new Color( palmColor.r, palmColor.g, palmColor.b, 0.05f) : new Color( backColor.r, backColor.g, backColor.b, 0.05f);
        this.ballBeamLeft.GetComponent<Renderer>().sharedMaterial.color = sameColor;
        this.ballBeamRight.GetComponent<Renderer>().sharedMaterial.color =  sameColor;

        ballBeamLeft.transform.rotation = Quaternion.identity;
        // Beams stay upright and are stretched along y to the bounce height.
        ballBeamLeft.transform.localScale = new Vector3( 1, Variables.BounceHeight, 1 );
        ballBeamRight.transform.rotation = Quaternion.identity;
        ballBeamRight.transform.localScale = new Vector3( 1, Variables.BounceHeight, 1 );

        // The left beam is hidden on the positive side of the mirror plane and the right beam on
        // the negative side, the same split as the two ball materials' normals.
        if (Vector3.Dot( ballBeamLeft.transform.position - Singleton<HandsManager>.Instance.MirrorPosition, Singleton<HandsManager>.Instance.MirrorDirection ) > 0)
        {
            GameObjectHelper.SetActiveIfNeeded( ballBeamLeft, false );
        }
        if (Vector3.Dot( ballBeamRight.transform.position - Singleton<HandsManager>.Instance.MirrorPosition, Singleton<HandsManager>.Instance.MirrorDirection ) < 0)
        {
            GameObjectHelper.SetActiveIfNeeded( ballBeamRight, false );
        }


        // Beams sit on the hand target and on its mirrored position.
        MainBeam.position = this.MainHandTarget.position;
        SecBeam.position = MirroredPosition( this.MainHandTarget.position );

        // Losing the hand target removes the ball and flags a respawn; the next frame with the
        // target active again calls NewBall.
        if (this.ballEnabled && !this.MainHandTarget.gameObject.activeInHierarchy)
        {
            this.RemoveBall();
            this.forceRespawnNextBall = true;
        }
        if (this.MainHandTarget.gameObject.activeInHierarchy && !this.ballEnabled && this.forceRespawnNextBall)
        {
            this.forceRespawnNextBall = false;
            this.NewBall();
        }

        // Turning the hand the wanted way clears an earlier error even without a bounce.
        if (GetHandOrientation() == this._wantedHandOrientation)
        {
            this._collisionError = false;
        }

        // Collision detection
        if (CheckForCollision( previousPosition, this._ballPosition ))
        {
            this.OnCollisionDetected();
        }

        // Ball has fallen
        if (_ballPosition.y < 0)
        {
            this.RemoveBall();
            Variables.Falls += 1;
            if (Variables.Loop)
                this.NewBall();
        }
    }

    public HandOrientation GetHandOrientation()
    {
        // Dot of the hand's right axis with world up, with a dead zone below 0.4. Example: 0.7
        // gives +1, -0.5 gives -1, and 0.3 gives NotDefined; the ±1 is cast straight to the enum.
        float rightUp = Vector3.Dot( MainHandTarget.right, Vector3.up );
        return Mathf.Abs( rightUp ) >= 0.4f ? (HandOrientation)Mathf.RoundToInt( rightUp / Mathf.Abs( rightUp ) ) : HandOrientation.NotDefined;
    }

    private bool CheckForCollision(Vector3 previousBallPosition, Vector3 nextBallPosition)
    {
        // Reads the stored position, which equals nextBallPosition when called from
        // UpdateBallSpawner; a ball still clear above the hand cannot hit.
        if (this._ballPosition.y - ballScale > MainHandTarget.position.y)
        {
            return false;
        }

        // The ray starts ballScale behind the previous position along the motion, so a crossing
        // just behind the start still counts.
        Vector3 rayOrigin = previousBallPosition - (nextBallPosition - previousBallPosition).normalized * ballScale;
        Ray ray = new Ray( rayOrigin, (nextBallPosition - rayOrigin).normalized );
        // Horizontal plane ballScale above the hand target; the crossing must lie within this
        // frame's path from the ray origin.
        Vector3 planePoint = MainHandTarget.position + Vector3.up * ballScale;

        Plane plane = new Plane( Vector3.up, planePoint );
        if (plane.Raycast( ray, out float dist ) && dist <= Vector3.Distance( nextBallPosition, rayOrigin ))
        {
            Vector3 collisionPoint = rayOrigin + (nextBallPosition - rayOrigin).normalized * dist;
            float distanceToMiddle = Vector2.Distance( new Vector2( collisionPoint.x, collisionPoint.z ),
                                                       new Vector2( planePoint.x, planePoint.z ) );

            // Horizontal distance from the hand target must be under ballScale + 0.025; with the
            // default 0.05 that is 0.075.
            return MainHandTarget.gameObject.activeInHierarchy && distanceToMiddle < ballScale + 0.025f;
        }

        return false;
    }

    private void OnCollisionDetected()
    {
        HandOrientation handOrientation = GetHandOrientation();

        if (handOrientation == this._wantedHandOrientation)
        {
            if (handOrientation == HandOrientation.Palm)
                Variables.PalmBounces += 1;
            else
                Variables.BackBounces += 1;

            // either switch type or not, if it was the first press it isn't
            if (this._lastSide != HandOrientation.NotDefined && this._lastSide != handOrientation)
            {
                // Example: a palm bounce then a back bounce adds one rotation; two palm bounces
                // add none.
                Variables.HandRotations += 1;
            }
            this._lastSide = handOrientation;

            // The next orientation is chosen only after a correct bounce, so a wrong one must be
            // retried.
            _wantedHandOrientation = NextHandOrientation();
            this._collisionError = false;
        }
        else
        {
            // A wrong orientation still bounces the ball below.
            this._collisionError = true;
            Variables.BounceErrors += 1;
        }

        // The squash is offset from the impact position, not from the live one.
        Vector3 savedBallPosition = _ballPosition;
        // Squash lasts 0.15 / BounceSpeed. Example: BounceSpeed 1 gives 0.15 s; at 0.075 s squash
        // is 0.5 and, with ballScale 0.05, the ball is lowered by 0.025, never below the hand
        // target.
        this.StartCoroutine( Animation( 0.15f / Variables.BounceSpeed, (t, duration) => {
            this._ballControlledByAnimation = true;
            float squash = 1 - 0.5f * Mathf.Sin( Mathf.PI * t / duration );
            this.ballLeft.transform.localScale = new Vector3( 1, squash, 1 );
            this.ballRight.transform.localScale = new Vector3( 1, squash, 1 );
            Vector3 newPosition = savedBallPosition - Vector3.up * ballScale * (1 - squash);
            newPosition.y = Mathf.Max( newPosition.y, this.MainHandTarget.position.y );
            SetMainBallPosition( newPosition );
        }, () => {
            this.ballLeft.transform.localScale = Vector3.one;
            this.ballRight.transform.localScale = Vector3.one;

            // Rebound velocity points up (gravity negated), sized by the distance to the spawner
            // minus half the ball scale.
            this._ballSpeed = ((this.BallSpawner - this._ballPosition).magnitude - ballScale / 2) * -Physics.gravity;

            this._ballControlledByAnimation = false;
        } ) );
    }

    /// <summary>
    /// Calls animationCallback each frame with the elapsed time, then once more with time equal to
    /// duration so the last state is exact, then the end callback. A negative duration does
    /// nothing, not even the end callback.
    /// </summary>
    private IEnumerator Animation(float duration, Action<float, float> animationCallback, Action animationEndedCallback = null)
    {
        if (duration < 0)
        {
            yield break;
        }
        for (float time = 0.0f; time < duration; time += Time.deltaTime)
        {
            animationCallback?.Invoke( time, duration );
            // Resumes at the end of the frame, after this frame's Update has run.
            yield return new WaitForEndOfFrame();
        }

        animationCallback?.Invoke( duration, duration );
        animationEndedCallback?.Invoke();
    }

    public bool MainHandDetected()
    {
        // The null check comes first, so a missing target reads as not detected.
        return MainHandTarget != null && MainHandTarget.gameObject.activeInHierarchy;
    }

    private HandOrientation NextHandOrientation()
    {
        // The index wraps at palm count plus back count, negatives counted as zero and never below
        // 1. Example with 3 palm and 2 back: after starting at 0, indices 1 and 2 give palm, 3 and
        // 4 give back, then 0 gives palm again.
        this._handSideSequenceIndex =
            (this._handSideSequenceIndex + 1) % Mathf.Max( 1, Mathf.Max( 0, Variables.SequencePalmCount ) + Mathf.Max( 0, Variables.SequenceBackCount ) );

        switch (Variables.Sequence)
        {
        case SequenceType.Alternative:
            // Negates the enum's number, the same ±1 form that GetHandOrientation builds.
            return (HandOrientation)(-(int)this._wantedHandOrientation);
        case SequenceType.Random:
            return UnityEngine.Random.value >= 0.5f ? HandOrientation.Palm : HandOrientation.Back;
        case SequenceType.Sequence:
        default:
            {
                // Indices below the palm count give palm, the rest give back.
                return this._handSideSequenceIndex >= Variables.SequencePalmCount
                  ? HandOrientation.Back : HandOrientation.Palm;
            }
        }
    }

    /// <summary>
    /// Switching the mirror removes the ball, so it must be respawned in the new state.
    /// </summary>
    public void EnableMirror()
    {
        Singleton<HandsManager>.Instance.EnableMirror();
        RemoveBall();
    }

    public void DisableMirror()
    {
        Singleton<HandsManager>.Instance.DisableMirror();
        RemoveBall();
    }

    public void NewBall()
    {
        // Ignored outside the ball exercise.
        if (Variables.CurrentExercice != Mode.Mirror_Ball)
        {
            return;
        }

        ballEnabled = true;
        SetMainBallPosition( BallSpawner );
        _ballSpeed = Vector3.zero;
        _collisionError = false;
        // This also cancels a running squash, whose end callback would otherwise set a rebound
        // speed on the new ball.
        this.StopAllCoroutines();
        // StartCoroutine runs the first step at once, so the t 0 branch drops the ball by 40% of
        // the bounce height inside this call. Over 0.5 s the scale then grows from 0 to 1 while
        // the ball rises by a step that fades to zero, and the final call at t equal to duration
        // leaves the scale at exactly 1.
        this.StartCoroutine( Animation( 0.5f, (t, duration) => {
            if (t == 0)
            {
                this.SetMainBallPosition( _ballPosition - Vector3.up * (Variables.BounceHeight * 0.4f) );
                return;
            }

            this._ballControlledByAnimation = true;
            float progress = t / duration;
            this.ballLeft.transform.localScale = Vector3.one * (t / duration);
            this.ballRight.transform.localScale = Vector3.one * (t / duration);
            SetMainBallPosition( this._ballPosition + Vector3.up * Time.deltaTime * (0.5f / Variables.BounceSpeed) * (1 - progress));
        }, () => {
            this._ballControlledByAnimation = false;
        } ) );
    }

    public void RemoveBall()
    {
        // Only clears the flag; the next UpdateBallSpawner hides the ball and parks it at the
        // spawner.
        ballEnabled = false;
    }

    #endregion Ball

    private float[] SolveSecondDegree(float a, float b, float c)
    {
        // Discriminant gives 0, 1 or 2 roots; a must not be zero, and with a above zero the
        // smaller root comes first.
        float delta = b * b - 4 * a * c;
        if (delta < 0)
            return new float[0];
        else if (delta == 0)
            return new float[1] { -b / (2 * a) };
        else
            return new float[2]{ (-b - Mathf.Sqrt( delta )) / (2 * a), (-b + Mathf.Sqrt( delta )) / (2 * a) };
    }

    public void Quit()
    {
        Application.Quit();
    }

    public void CalibrateFingers()
    {
        // Takes five angles from the first MirrorFingersGame found, thumb to pinky at indices 0 to
        // 4, and stores each as a rest parameter.
        float[] thumbToPinkyAngles = FindObjectOfType<MirrorFingersGame>().GetResultAngles();
        Solvira.PatientManager.GPv3.TrySetParameter( "rest_thumb", thumbToPinkyAngles[0] );
        Solvira.PatientManager.GPv3.TrySetParameter( "rest_index", thumbToPinkyAngles[1] );
        Solvira.PatientManager.GPv3.TrySetParameter( "rest_middle", thumbToPinkyAngles[2] );
        Solvira.PatientManager.GPv3.TrySetParameter( "rest_ring", thumbToPinkyAngles[3] );
        Solvira.PatientManager.GPv3.TrySetParameter( "rest_pinky", thumbToPinkyAngles[4] );
    }

    public void OnApplicationQuit()
    {
        // On quit, parameters and results are sent first, then the table height is written
        // locally.
        Variables.SendParametersToGPv3();
        Variables.SendResultsToGPv3();
        SaveSettings();
    }

    private void OnDrawGizmos()
    {
    }
}
