/*
 * Drives a character's Animator from its movement on the owning client and mirrors that state on
 * every other client. Each frame, the owner measures speed from the transform's displacement since
 * the last frame and derives gait, grounded, crouch, jump and a smoothed local move direction. It
 * writes changed values into owner-writable NetworkVariables and feeds its own Animator.
 * Non-owners read those variables into the same UpdateAnimator routine and also set single
 * parameters from change callbacks. RPC pairs relay one-shot plays and jump flags through the
 * server, and SetAnimationStyle swaps the controller locally.
 */
using Unity.Netcode;
using UnityEngine;

namespace TelbeDor.Multiplayer.Runtime
{
    /// <summary>
    /// Handles synchronized player animations across the network.
    /// Automatically detects movement from transform and replicates animation controller parameters to other clients.
    /// </summary>
    public class MultiplayerPlayerAnimationController : NetworkBehaviour
    {
        /// <summary>
        /// Both references may be left empty in the inspector; OnNetworkSpawn then looks for them
        /// on the same GameObject.
        /// </summary>
        [Header("Network Animation Sync")]
        [SerializeField] public Animator animator;
        [SerializeField] public CharacterController controller;

        /// <summary>
        /// These are the two controllers SetAnimationStyle chooses between. Either one may be
        /// unassigned, in which case that switch is refused with a warning.
        /// </summary>
        [Header("Animation Controllers")]
        [SerializeField] private RuntimeAnimatorController masculineController;
        [SerializeField] private RuntimeAnimatorController feminineController;

        // Animator parameter hashes (cached for performance)
        private readonly int _movementInputTappedHash = Animator.StringToHash("MovementInputTapped");
        /// <summary>
        /// Each hash is computed once per instance from the parameter name. The names must match
        /// the parameters in whichever controller is active for the Set calls to reach them.
        /// </summary>
        private readonly int _movementInputPressedHash = Animator.StringToHash("MovementInputPressed");
        private readonly int _movementInputHeldHash = Animator.StringToHash("MovementInputHeld");
        private readonly int _shuffleDirectionXHash = Animator.StringToHash("ShuffleDirectionX");
        private readonly int _shuffleDirectionZHash = Animator.StringToHash("ShuffleDirectionZ");
        private readonly int _moveSpeedHash = Animator.StringToHash("MoveSpeed");
        private readonly int _currentGaitHash = Animator.StringToHash("CurrentGait");
        private readonly int _isJumpingAnimHash = Animator.StringToHash("IsJumping");
        private readonly int _fallingDurationHash = Animator.StringToHash("FallingDuration");
        private readonly int _inclineAngleHash = Animator.StringToHash("InclineAngle");
        private readonly int _strafeDirectionXHash = Animator.StringToHash("StrafeDirectionX");
        private readonly int _strafeDirectionZHash = Animator.StringToHash("StrafeDirectionZ");
        private readonly int _forwardStrafeHash = Animator.StringToHash("ForwardStrafe");
        private readonly int _cameraRotationOffsetHash = Animator.StringToHash("CameraRotationOffset");
        private readonly int _isStrafingHash = Animator.StringToHash("IsStrafing");
        private readonly int _isTurningInPlaceHash = Animator.StringToHash("IsTurningInPlace");
        private readonly int _isCrouchingHash = Animator.StringToHash("IsCrouching");
        private readonly int _isWalkingHash = Animator.StringToHash("IsWalking");
        private readonly int _isStoppedHash = Animator.StringToHash("IsStopped");
        private readonly int _isStartingHash = Animator.StringToHash("IsStarting");
        private readonly int _isGroundedHash = Animator.StringToHash("IsGrounded");
        private readonly int _leanValueHash = Animator.StringToHash("LeanValue");
        private readonly int _headLookXHash = Animator.StringToHash("HeadLookX");
        private readonly int _headLookYHash = Animator.StringToHash("HeadLookY");
        private readonly int _bodyLookXHash = Animator.StringToHash("BodyLookX");
        private readonly int _bodyLookYHash = Animator.StringToHash("BodyLookY");
        private readonly int _locomotionStartDirectionHash = Animator.StringToHash("LocomotionStartDirection");

        // Network variables - only the core movement data needed for detection
        private NetworkVariable<float> networkMoveSpeed = new NetworkVariable<float>(writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Holds the gait value: 0 idle, 1 walking, 2 running, 3 sprinting, as computed in
        /// UpdateOwnerAnimation.
        /// </summary>
        private NetworkVariable<int> networkCurrentGait = new NetworkVariable<int>(writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Grounded starts true and stopped (below) starts true, so a remote copy shows a standing,
        /// grounded character before the owner's first write arrives.
        /// </summary>
        private NetworkVariable<bool> networkIsGrounded = new NetworkVariable<bool>(true, writePerm: NetworkVariableWritePermission.Owner);
        private NetworkVariable<bool> networkIsWalking = new NetworkVariable<bool>(writePerm: NetworkVariableWritePermission.Owner);
        private NetworkVariable<bool> networkIsStopped = new NetworkVariable<bool>(true, writePerm: NetworkVariableWritePermission.Owner);
        private NetworkVariable<bool> networkIsCrouching = new NetworkVariable<bool>(writePerm: NetworkVariableWritePermission.Owner);
        private NetworkVariable<bool> networkIsStrafing = new NetworkVariable<bool>(writePerm: NetworkVariableWritePermission.Owner);
        private NetworkVariable<bool> networkIsJumping = new NetworkVariable<bool>(writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Every variable here is created with owner write permission, so only the owning client
        /// may assign Value. Other peers only read it and receive change events.
        /// </summary>
        private NetworkVariable<bool> networkMovementInputHeld = new NetworkVariable<bool>(writePerm: NetworkVariableWritePermission.Owner);
        
        // Strafe direction detected from movement
        private NetworkVariable<float> networkStrafeDirectionX = new NetworkVariable<float>(writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Holds the owner's smoothed local-space move direction. It is resent only when it drifts
        /// more than 0.01 from the last sent value.
        /// </summary>
        private NetworkVariable<float> networkStrafeDirectionZ = new NetworkVariable<float>(writePerm: NetworkVariableWritePermission.Owner);

        // Movement detection state
        private float _speed2D;
        /// <summary>
        /// On the owner these are lerped each frame; on non-owners they are overwritten from the
        /// network variables. In both cases UpdateAnimator reads them directly rather than taking
        /// them as arguments.
        /// </summary>
        private float _strafeDirectionX;
        private float _strafeDirectionZ;
        private float _forwardStrafe;
        private float _cameraRotationOffset;
        private float _leanValue;
        private float _headLookX;
        private float _headLookY;
        private float _bodyLookX;
        private float _bodyLookY;
        private float _locomotionStartDirection;
        private float _inclineAngle;
        private float _fallingDuration;
        private bool _isTurningInPlace;
        private bool _isStarting;
        private bool _movementInputTapped;
        private bool _movementInputPressed;
        private bool _movementInputHeld;
        private float _shuffleDirectionX;
        private float _shuffleDirectionZ;

        // Internal values
        private Vector3 _moveDirection;
        private Vector3 _cameraForward;
        private float _strafeAngle;
        private float _newDirectionDifferenceAngle;
        private float _rotationRate;
        private Vector3 _currentRotation;
        private Vector3 _previousRotation;

        /// <summary>
        /// Thresholds are in world units per second and are compared with strict greater-than. With
        /// the defaults, 0.1 to 2 is walking, over 2 to 5 running, and above 5 sprinting.
        /// </summary>
        [Header("Movement Detection")]
        [SerializeField] private float movementThreshold = 0.1f;
        [SerializeField] private float runThreshold = 2f;
        [SerializeField] private float sprintThreshold = 5f;
        /// <summary>
        /// A LayerMask of 1 selects only bit 0, the Default layer, for the raycast in IsGrounded.
        /// </summary>
        [Header("Ground Detection")]
        [SerializeField] private LayerMask groundLayerMask = 1; // Default layer

        // Animation spacing - adjustable
        private const float ANIMATION_DAMP_TIME = 0.1f;

        // Track previous position for smooth speed calculation
        private Vector3 lastPosition;
        /// <summary>
        /// currentSpeed and speedVelocity are SmoothDamp state. They must persist between frames
        /// for the damping to carry momentum, so neither is reset anywhere.
        /// </summary>
        private float currentSpeed;
        private float speedVelocity;

        // Ground detection
        private bool wasGrounded;
        
        // Double jump detection
        private bool wasGroundedLastFrame;

        /// <summary>
        /// Holds the time of the last frame on which the detected ground state matched the accepted
        /// one, or when a change was accepted. IsGrounded measures its 0.2 second hold from this
        /// value.
        /// </summary>
        private float groundCheckTimer;

        /// <summary>
        /// Fills in missing component references, seeds lastPosition so the owner's first speed
        /// sample is not measured from the origin, and on non-owners attaches the change callbacks.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            
            // Find Animator if not assigned
            if (animator == null)
            {
                animator = GetComponent<Animator>();
            }
            
            // Find CharacterController if not assigned
            if (controller == null)
            {
                controller = GetComponent<CharacterController>();
            }
            
            // The missing Animator is only logged here. UpdateAnimator checks for null again each
            // frame and returns early.
            if (animator == null)
            {
                Debug.LogError("No Animator component found!");
            }
            
            // Initialize last position
            lastPosition = transform.position;
            
            // Only subscribe to changes if we're not the owner
            if (!IsOwner)
            {
                // Subscribe to network variable changes
                networkMoveSpeed.OnValueChanged += OnMoveSpeedChanged;
                // These subscriptions are added only when IsOwner is false. OnNetworkDespawn
                // removes them under the same condition, so the two checks must stay identical for
                // the handlers to be detached.
                networkCurrentGait.OnValueChanged += OnCurrentGaitChanged;
                networkIsGrounded.OnValueChanged += OnIsGroundedChanged;
                networkIsWalking.OnValueChanged += OnIsWalkingChanged;
                networkIsStopped.OnValueChanged += OnIsStoppedChanged;
                networkIsCrouching.OnValueChanged += OnIsCrouchingChanged;
                networkIsStrafing.OnValueChanged += OnIsStrafingChanged;
                networkIsJumping.OnValueChanged += OnIsJumpingChanged;
                networkMovementInputHeld.OnValueChanged += OnMovementInputHeldChanged;
                networkStrafeDirectionX.OnValueChanged += OnStrafeDirectionXChanged;
                networkStrafeDirectionZ.OnValueChanged += OnStrafeDirectionZChanged;
            }
        }

        public override void OnNetworkDespawn()
        {
            base.OnNetworkDespawn();
            
            // This mirrors the ownership check in OnNetworkSpawn so that only handlers that were
            // added are removed.
            if (!IsOwner)
            {
                // Unsubscribe from network variable changes
                networkMoveSpeed.OnValueChanged -= OnMoveSpeedChanged;
                networkCurrentGait.OnValueChanged -= OnCurrentGaitChanged;
                networkIsGrounded.OnValueChanged -= OnIsGroundedChanged;
                networkIsWalking.OnValueChanged -= OnIsWalkingChanged;
                networkIsStopped.OnValueChanged -= OnIsStoppedChanged;
                networkIsCrouching.OnValueChanged -= OnIsCrouchingChanged;
                networkIsStrafing.OnValueChanged -= OnIsStrafingChanged;
                networkIsJumping.OnValueChanged -= OnIsJumpingChanged;
                networkMovementInputHeld.OnValueChanged -= OnMovementInputHeldChanged;
                networkStrafeDirectionX.OnValueChanged -= OnStrafeDirectionXChanged;
                networkStrafeDirectionZ.OnValueChanged -= OnStrafeDirectionZChanged;
            }
        }

        /// <summary>
        /// Ownership decides the data source each frame: the owner produces values from its own
        /// motion, everyone else consumes the replicated ones.
        /// </summary>
        private void Update()
        {
            if (IsOwner)
            {
                // Owner detects movement from transform and updates network variables
                UpdateOwnerAnimation();
            }
            else
            {
                // Non-owners update local animator from network variables
                UpdateNonOwnerAnimation();
            }
        }

        /// <summary>
        /// The order here matters: speed is measured, state is derived and sent, the Animator is
        /// fed, and only then is lastPosition moved forward. The next frame's delta therefore
        /// covers exactly one frame.
        /// </summary>
        private void UpdateOwnerAnimation()
        {
            Vector3 currentPosition = transform.position;
            Vector3 deltaPosition = currentPosition - lastPosition;
            // The raw speed from one frame's displacement: 0.05 m in 0.016 s gives 3.125 m/s, which
            // is gait 2 with the default thresholds.
            float rawSpeed = deltaPosition.magnitude / Time.deltaTime;
            
            // Detect movement based on speed thresholds
            bool isMoving = rawSpeed > movementThreshold;
            // Because all three tests use the same rawSpeed, sprinting implies running and running
            // implies moving, which the gait chain below relies on.
            bool isRunning = rawSpeed > runThreshold;
            bool isSprinting = rawSpeed > sprintThreshold;
            
            // Detect movement input
            _movementInputHeld = isMoving;
            // networkIsStopped still holds the value written last frame at this point. On the
            // first moving frame after a stop it is still true, so Pressed stays false that frame
            // and becomes true on the next.
            _movementInputPressed = isMoving && !networkIsStopped.Value;
            _movementInputTapped = _movementInputPressed; // For simplicity, tapped = pressed when starting
            
            // Calculate gait state
            int gait = 0; // Idle
            // Walking at 1.5 units/s gives moving true and running false, so gait 1. At 6 units/s
            // all three flags are true, and the last branch gives gait 3.
            if (isMoving && !isRunning)
                gait = 1; // Walking
            else if (isRunning && !isSprinting)
                gait = 2; // Running
            else if (isSprinting)
                gait = 3; // Sprinting
            
            // Ground detection
            bool grounded = IsGrounded();
            
            // Crouch detection - check FPSCamera component if it exists
            bool crouching = false;
            bool jumping = false;
            // The component is looked up on every call. If it is absent, crouching and jumping
            // stay false.
            FPSCamera fpsCam = GetComponent<FPSCamera>();
            if (fpsCam != null)
            {
                crouching = fpsCam.IsCrouching;
                jumping = fpsCam.IsJumping;
            }
            
            // The 0.01 displacement check keeps normalized from being applied to a near-zero
            // vector, which would produce an unstable direction.
            if (isMoving && deltaPosition.magnitude > 0.01f)
            {
                // Calculate strafe direction in local space
                Vector3 localMovement = transform.InverseTransformDirection(deltaPosition.normalized);
                // The lerp factor is deltaTime times 10. At 60 fps that is about 0.167, so each
                // frame covers roughly a sixth of the remaining gap. Mathf.Lerp clamps the factor
                // at 1, so a frame longer than 0.1 s snaps straight to the target.
                _strafeDirectionX = Mathf.Lerp(_strafeDirectionX, localMovement.x, Time.deltaTime * 10f);
                _strafeDirectionZ = Mathf.Lerp(_strafeDirectionZ, localMovement.z, Time.deltaTime * 10f);
            }
            else
            {
                // Returning to neutral when not moving
                _strafeDirectionX = Mathf.Lerp(_strafeDirectionX, 0f, Time.deltaTime * 10f);
                // The same factor pulls the direction back toward zero, so it decays smoothly
                // rather than dropping to neutral at once.
                _strafeDirectionZ = Mathf.Lerp(_strafeDirectionZ, 0f, Time.deltaTime * 10f);
            }
            
            // Track grounded state for double jump detection
            wasGroundedLastFrame = grounded;
            
            // Only update network variables if values changed significantly
            // This reduces network traffic
            if (Mathf.Abs(networkMoveSpeed.Value - rawSpeed) > 0.1f)
            {
                // Speed is resent only when it differs from the last sent value by more than 0.1.
                // The discrete flags and gait below are resent on any change.
                networkMoveSpeed.Value = rawSpeed;
            }
            // Comparing before assigning avoids marking the variable dirty on every frame when the
            // value has not changed.
            if (networkCurrentGait.Value != gait)
            {
                networkCurrentGait.Value = gait;
            }
            if (networkIsGrounded.Value != grounded)
            {
                networkIsGrounded.Value = grounded;
            }
            if (networkIsWalking.Value != (isMoving && !isRunning))
            {
                networkIsWalking.Value = isMoving && !isRunning;
            }
            if (networkIsStopped.Value != !isMoving)
            {
                networkIsStopped.Value = !isMoving;
            }
            if (networkIsCrouching.Value != crouching)
            {
                networkIsCrouching.Value = crouching;
            }
            if (networkIsJumping.Value != jumping)
            {
                networkIsJumping.Value = jumping;
            }
            if (networkMovementInputHeld.Value != _movementInputHeld)
            {
                networkMovementInputHeld.Value = _movementInputHeld;
            }
            
            // The smaller 0.01 tolerance lets direction changes through at a finer grain than
            // speed changes.
            if (Mathf.Abs(networkStrafeDirectionX.Value - _strafeDirectionX) > 0.01f)
            {
                networkStrafeDirectionX.Value = _strafeDirectionX;
            }
            if (Mathf.Abs(networkStrafeDirectionZ.Value - _strafeDirectionZ) > 0.01f)
            {
                networkStrafeDirectionZ.Value = _strafeDirectionZ;
            }
            
            // Update local animator with all the synced fields for owner
            UpdateAnimator(
                rawSpeed,
                gait,
                grounded,
                isMoving && !isRunning,
                !isMoving,
                crouching,
                false,
                jumping,
                _movementInputHeld,
                _movementInputPressed,
                _movementInputTapped
            );

            // Moving this assignment earlier would make the next frame's delta measure from the
            // wrong point and inflate or zero the speed.
            lastPosition = currentPosition;
        }

        /// <summary>
        /// Reads the replicated values every frame. Pressed and Tapped are rebuilt locally with the
        /// same rule the owner uses, but against the current replicated stopped flag.
        /// </summary>
        private void UpdateNonOwnerAnimation()
        {
            // Update all local values from network variables
            _strafeDirectionX = networkStrafeDirectionX.Value;
            _strafeDirectionZ = networkStrafeDirectionZ.Value;
            bool movementInputHeld = networkMovementInputHeld.Value;
            bool movementInputPressed = movementInputHeld && !networkIsStopped.Value;
            bool movementInputTapped = movementInputPressed;
            
            UpdateAnimator(
                networkMoveSpeed.Value,
                networkCurrentGait.Value,
                networkIsGrounded.Value,
                networkIsWalking.Value,
                networkIsStopped.Value,
                networkIsCrouching.Value,
                networkIsStrafing.Value,
                networkIsJumping.Value,
                movementInputHeld,
                movementInputPressed,
                movementInputTapped
            );
        }

        /// <summary>
        /// Shared by owner and non-owner paths. Passed-in flags and the strafe direction come from
        /// the caller's side; the remaining locomotion fields are written as they currently stand
        /// in this instance.
        /// </summary>
        private void UpdateAnimator(
            float moveSpeed,
            int currentGait,
            bool isGrounded,
            bool isWalking,
            bool isStopped,
            bool isCrouching,
            bool isStrafing,
            bool isJumping,
            bool movementInputHeld,
            bool movementInputPressed,
            bool movementInputTapped)
        {
            // Safety check - ensure animator is valid
            if (animator == null)
            {
                // Returning here skips every parameter write for the frame, including the speed
                // damping step.
                Debug.LogWarning("Animator is null in UpdateAnimator");
                return;
            }
            
            if (animator.runtimeAnimatorController == null)
            {
                // Parameters cannot be set without a controller, so the whole update is skipped
                // until one is assigned, for example by SetAnimationStyle.
                Debug.LogWarning($"Animator has no controller assigned. IsOwner: {IsOwner}, Animator: {animator.name}");
                return;
            }
            
            // Ensure animator is enabled
            if (!animator.enabled)
            {
                Debug.LogWarning($"Animator was disabled! Re-enabling. IsOwner: {IsOwner}");
                // The Animator is turned back on here so that parameter updates keep taking
                // effect.
                animator.enabled = true;
            }
            
            // Smoothly damp the speed value in animator to prevent jank
            currentSpeed = Mathf.SmoothDamp(currentSpeed, moveSpeed, ref speedVelocity, ANIMATION_DAMP_TIME);
            
            // Set animator parameters using cached hash values
            animator.SetFloat(_moveSpeedHash, currentSpeed);
            // Going from 0 to 3 m/s, SmoothDamp with a 0.1 s damp time moves the MoveSpeed
            // parameter there over a few frames rather than in one step.
            animator.SetInteger(_currentGaitHash, currentGait);
            animator.SetBool(_isGroundedHash, isGrounded);
            animator.SetBool(_isWalkingHash, isWalking);
            animator.SetBool(_isStoppedHash, isStopped);
            animator.SetBool(_isCrouchingHash, isCrouching);
            // IsStrafing is written as a float, 1 or 0, here and in OnIsStrafingChanged. The
            // matching animator parameter has to be a float for these calls to take effect.
            animator.SetFloat(_isStrafingHash, isStrafing ? 1f : 0f);
            animator.SetBool(_isJumpingAnimHash, isJumping);
            animator.SetBool(_movementInputHeldHash, movementInputHeld);
            animator.SetBool(_movementInputPressedHash, movementInputPressed);
            animator.SetBool(_movementInputTappedHash, movementInputTapped);
            animator.SetFloat(_strafeDirectionXHash, _strafeDirectionX);
            animator.SetFloat(_strafeDirectionZHash, _strafeDirectionZ);
            
            // Locomotion parameters
            animator.SetFloat(_forwardStrafeHash, _forwardStrafe);
            animator.SetFloat(_cameraRotationOffsetHash, _cameraRotationOffset);
            animator.SetFloat(_leanValueHash, _leanValue);
            animator.SetFloat(_headLookXHash, _headLookX);
            animator.SetFloat(_headLookYHash, _headLookY);
            animator.SetFloat(_bodyLookXHash, _bodyLookX);
            animator.SetFloat(_bodyLookYHash, _bodyLookY);
            animator.SetFloat(_locomotionStartDirectionHash, _locomotionStartDirection);
            animator.SetFloat(_inclineAngleHash, _inclineAngle);
            animator.SetFloat(_fallingDurationHash, _fallingDuration);
            animator.SetBool(_isTurningInPlaceHash, _isTurningInPlace);
            animator.SetBool(_isStartingHash, _isStarting);
            animator.SetFloat(_shuffleDirectionXHash, _shuffleDirectionX);
            animator.SetFloat(_shuffleDirectionZHash, _shuffleDirectionZ);
        }

        #region Network Variable Change Callbacks

        /// <summary>
        /// Each callback pushes the new value into the Animator as soon as it arrives. The next
        /// Update then writes it again through UpdateAnimator, where MoveSpeed goes through the
        /// damped path.
        /// </summary>
        private void OnMoveSpeedChanged(float previousValue, float newValue)
        {
            if (!IsOwner && animator != null)
            {
                animator.SetFloat(_moveSpeedHash, newValue);
            }
        }

        /// <summary>
        /// Gait is an integer parameter, so it is set with SetInteger rather than SetFloat.
        /// </summary>
        private void OnCurrentGaitChanged(int previousValue, int newValue)
        {
            if (!IsOwner && animator != null)
            {
                animator.SetInteger(_currentGaitHash, newValue);
            }
        }

        /// <summary>
        /// Each callback repeats the ownership and null checks even though it is only subscribed on
        /// non-owners.
        /// </summary>
        private void OnIsGroundedChanged(bool previousValue, bool newValue)
        {
            if (!IsOwner && animator != null)
            {
                animator.SetBool(_isGroundedHash, newValue);
            }
        }

        private void OnIsWalkingChanged(bool previousValue, bool newValue)
        {
            if (!IsOwner && animator != null)
            {
                animator.SetBool(_isWalkingHash, newValue);
            }
        }

        /// <summary>
        /// This setter and the other boolean ones below follow the same pattern: one replicated
        /// value to one animator parameter.
        /// </summary>
        private void OnIsStoppedChanged(bool previousValue, bool newValue)
        {
            if (!IsOwner && animator != null)
            {
                animator.SetBool(_isStoppedHash, newValue);
            }
        }

        private void OnIsCrouchingChanged(bool previousValue, bool newValue)
        {
            if (!IsOwner && animator != null)
            {
                animator.SetBool(_isCrouchingHash, newValue);
            }
        }

        /// <summary>
        /// The float encoding keeps the type the same as the write in UpdateAnimator.
        /// </summary>
        private void OnIsStrafingChanged(bool previousValue, bool newValue)
        {
            if (!IsOwner && animator != null)
            {
                animator.SetFloat(_isStrafingHash, newValue ? 1f : 0f);
            }
        }

        private void OnIsJumpingChanged(bool previousValue, bool newValue)
        {
            if (!IsOwner && animator != null)
            {
                animator.SetBool(_isJumpingAnimHash, newValue);
            }
        }

        /// <summary>
        /// Only the held flag is replicated. Pressed and tapped are derived from it each frame in
        /// UpdateNonOwnerAnimation.
        /// </summary>
        private void OnMovementInputHeldChanged(bool previousValue, bool newValue)
        {
            if (!IsOwner && animator != null)
            {
                animator.SetBool(_movementInputHeldHash, newValue);
            }
        }

        /// <summary>
        /// The strafe callbacks set the same parameters that UpdateAnimator fills from
        /// _strafeDirectionX and _strafeDirectionZ.
        /// </summary>
        private void OnStrafeDirectionXChanged(float previousValue, float newValue)
        {
            if (!IsOwner && animator != null)
            {
                animator.SetFloat(_strafeDirectionXHash, newValue);
            }
        }

        private void OnStrafeDirectionZChanged(float previousValue, float newValue)
        {
            if (!IsOwner && animator != null)
            {
                animator.SetFloat(_strafeDirectionZHash, newValue);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Only the owning client may invoke this. The server then relays the state name to every
        /// client, including the owner, through PlayAnimationClientRpc.
        /// </summary>
        [ServerRpc(RequireOwnership = true)]
        public void TriggerAnimationServerRpc(string animationName)
        {
            PlayAnimationClientRpc(animationName);
        }

        /// <summary>
        /// Runs on each client and plays the named state directly, outside the parameter-driven
        /// transitions.
        /// </summary>
        [ClientRpc]
        public void PlayAnimationClientRpc(string animationName)
        {
            if (animator != null)
            {
                animator.Play(animationName);
            }
        }

        /// <summary>
        /// Routes a jump from the owner through the server so that every client receives
        /// TriggerJumpClientRpc.
        /// </summary>
        [ServerRpc(RequireOwnership = true)]
        public void TriggerJumpServerRpc()
        {
            TriggerJumpClientRpc();
        }

        /// <summary>
        /// The true value set here lasts only until the next Update on that client. UpdateAnimator
        /// then rewrites IsJumping from the FPSCamera value on the owner, or from the replicated
        /// value elsewhere.
        /// </summary>
        [ClientRpc]
        public void TriggerJumpClientRpc()
        {
            // Trigger jump for all clients including owner
            if (animator != null)
            {
                // Only the IsJumping bool is set; no trigger parameter is fired.
                animator.SetBool(_isJumpingAnimHash, true);
            }
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// Updates grounded state by checking CharacterController and raycast.
        /// Returns true if near ground surface.
        /// </summary>
        private bool IsGrounded()
        {
            // With no CharacterController, this always reports not grounded. wasGrounded and the
            // timer are left untouched in that case.
            if (controller == null)
            {
                // Don't log here every frame to avoid spam
                return false;
            }

            // Improved ground detection combining multiple methods
            bool controllerGrounded = controller.isGrounded;
            
            // Secondary raycast check for more accurate detection
            bool raycastGrounded = Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, 0.5f, groundLayerMask);

            // Hybrid approach: use controller primarily, fallback to raycast
            bool grounded = controllerGrounded || raycastGrounded;
            
            // Add state changed detection to avoid flickering
            if (grounded != wasGrounded)
            {
                // Require a small delay between state changes to avoid jank
                if (Time.time - groundCheckTimer > 0.2f)
                {
                    // A change is accepted only after the new state has disagreed with the
                    // accepted one for more than 0.2 s. Example: if the last agreeing frame was at
                    // 4.99 s and the character lands at 5.00 s, the accepted state stays false
                    // until the first frame after 5.19 s.
                    wasGrounded = grounded;
                    groundCheckTimer = Time.time;
                }
            }
            else
            {
                // Resetting the timer on every agreeing frame restarts the 0.2 s window, so brief
                // contacts or gaps shorter than that never flip the result.
                groundCheckTimer = Time.time;
            }
            
            // The accepted, debounced state is returned, not the raw result of this frame's
            // checks.
            return wasGrounded;
        }

        /// <summary>
        /// Switches animator to masculine or feminine animation controller.
        /// </summary>
        public void SetAnimationStyle(bool useFeminine)
        {
            // Nothing here is sent over the network; each client must call this on its own copy to
            // match styles.
            if (animator == null) return;
            
            // The raycast above starts 0.1 above the pivot and reaches 0.5 down, so ground up to
            // 0.4 below the pivot counts when the controller says otherwise. Below, the chosen
            // controller is assigned only if it is set, and the current one stays in place
            // otherwise.
            RuntimeAnimatorController targetController = useFeminine ? feminineController : masculineController;
            if (targetController != null)
            {
                animator.runtimeAnimatorController = targetController;
                Debug.Log($"[AnimationController] Switched to {(useFeminine ? "feminine" : "masculine")} controller");
            }
            else
            {
                Debug.LogWarning($"[AnimationController] {(useFeminine ? "Feminine" : "Masculine")} controller not assigned!");
            }
        }

        #endregion
    }
}
