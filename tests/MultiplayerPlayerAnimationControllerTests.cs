/*
 * Checks the animation controller against the shown engine and network types. Each test builds a
 * fresh scene, spawns owner and remote copies, moves them by setting positions and stepping
 * frames, and reads the animator parameters back. Engine.Step runs the Update of every enabled
 * behaviour in the scene, so a Move on one copy also steps every other copy spawned in that test.
 * Remote copies change only through CopyNetworkVariablesTo or a direct RPC call.
 */
using System;
using System.IO;
using TelbeDor.Multiplayer.Runtime;
using UnityEngine;
using Xunit;

// Time and the scene are static, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelbeDor.Multiplayer.Tests
{
    /// <summary>
    /// Spawns copies of the component on the engine and network stand-ins and steps them frame by
    /// frame.
    /// </summary>
    public class MultiplayerPlayerAnimationControllerTests
    {
        private const float FRAME_TIME = 1f / 60f;

        public MultiplayerPlayerAnimationControllerTests()
        {
            // xUnit builds a new instance for each test, so this clears the static scene, clock
            // and held keys before every test; Time.deltaTime keeps its last value.
            Engine.Reset();
        }

        private static MultiplayerPlayerAnimationController Spawn(bool isOwner, bool withAnimator = true)
        {
            GameObject player = new GameObject(isOwner ? "Owner" : "Remote");
            if (withAnimator)
            {
                // The named controller lets this animator pass the no-controller check that
                // AnimatorGuardsSkipOrReenable exercises.
                player.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "Masculine" };
            }
            player.AddComponent<CharacterController>();
            MultiplayerPlayerAnimationController component = player.AddComponent<MultiplayerPlayerAnimationController>();
            component.IsOwner = isOwner;
            component.OnNetworkSpawn();
            return component;
        }

        /// <summary>
        /// Moves the owner at velocity for a number of frames; after each, the network copies its
        /// variables into the remote copy, where there is one.
        /// </summary>
        private static void Move(MultiplayerPlayerAnimationController owner, Vector3 velocity, int frames, MultiplayerPlayerAnimationController remote = null)
        {
            for (int i = 0; i < frames; i++)
            {
                // At 3 m/s each frame moves 0.05 m. The network copy follows the step, after the
                // remote's own Update has run.
                owner.transform.position = owner.transform.position + velocity * FRAME_TIME;
                Engine.Step(FRAME_TIME);
                if (remote != null)
                {
                    owner.CopyNetworkVariablesTo(remote);
                }
            }
        }

        private static string ErrorsOf(Action action)
        {
            // Debug.LogWarning and LogError write to Console.Error, so a StringWriter in its place
            // captures them. The finally restores the real stream even if the action throws.
            TextWriter standardError = Console.Error;
            StringWriter errors = new StringWriter();
            Console.SetError(errors);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(standardError);
            }
            return errors.ToString();
        }

        private static void AddGround(float x, int layer)
        {
            // The 10 x 1 x 10 box sits 0.5 m down, so its top face is at y = 0 over x - 5 to x + 5
            // and z -5 to 5. Physics.Raycast counts it only where the mask holds bit 1 << layer.
            GameObject ground = new GameObject("Ground") { layer = layer };
            ground.transform.position = new Vector3(x, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);
        }

        [Fact]
        public void OwnerTurnsItsMovementIntoAnimatorParameters()
        {
            MultiplayerPlayerAnimationController owner = Spawn(true);
            Animator animator = owner.animator;

            // After one frame at 3 m/s, CurrentGait already reads 2, while MoveSpeed has only
            // begun rising toward 3 and input is not yet counted as pressed.
            Move(owner, new Vector3(0f, 0f, 3f), 1);
            Assert.Equal(2, animator.GetInteger("CurrentGait"));
            Assert.InRange(animator.GetFloat("MoveSpeed"), 0.01f, 1f);
            Assert.False(animator.GetBool("MovementInputPressed"));

            // Sixty frames in all make one second. By then MoveSpeed has settled near 3, and
            // forward motion with no rotation gives a strafe direction of 0 in x and 1 in z.
            Move(owner, new Vector3(0f, 0f, 3f), 59);
            Assert.InRange(animator.GetFloat("MoveSpeed"), 2.95f, 3.05f);
            Assert.False(animator.GetBool("IsWalking"));
            Assert.False(animator.GetBool("IsStopped"));
            Assert.True(animator.GetBool("MovementInputHeld"));
            Assert.True(animator.GetBool("MovementInputPressed"));
            Assert.True(animator.GetBool("MovementInputTapped"));
            Assert.InRange(animator.GetFloat("StrafeDirectionZ"), 0.99f, 1f);
            Assert.InRange(animator.GetFloat("StrafeDirectionX"), -0.01f, 0.01f);
            Assert.Equal(0f, animator.GetFloat("IsStrafing"));
        }

        /// <summary>
        /// The thresholds are strict: exactly 0.1 still counts as stopped, 2 stays gait 1 and 5
        /// stays gait 2, while 5.5 reaches gait 3.
        /// </summary>
        [Theory]
        [InlineData(0.1f, 0, false, true)]
        [InlineData(2f, 1, true, false)]
        [InlineData(5f, 2, false, false)]
        [InlineData(5.5f, 3, false, false)]
        public void GaitThresholdsAreStrict(float speed, int gait, bool walking, bool stopped)
        {
            MultiplayerPlayerAnimationController owner = Spawn(true);

            // Jumping from the origin in one 1 s step makes the measured speed equal this
            // distance, so 5.5 m gives 5.5 m/s.
            owner.transform.position = new Vector3(0f, 0f, speed);
            Engine.Step(1f);

            Assert.Equal(gait, owner.animator.GetInteger("CurrentGait"));
            Assert.Equal(walking, owner.animator.GetBool("IsWalking"));
            Assert.Equal(stopped, owner.animator.GetBool("IsStopped"));
        }

        [Fact]
        public void StrafeDirectionIsInTheTransformsOwnSpace()
        {
            MultiplayerPlayerAnimationController owner = Spawn(true);
            // A 90° yaw maps local +z to world +x, so the inverse rotation turns the world +x
            // motion back into local +z.
            owner.transform.rotation = Quaternion.Euler(0f, 90f, 0f);

            Move(owner, new Vector3(3f, 0f, 0f), 60);

            Assert.InRange(owner.animator.GetFloat("StrafeDirectionZ"), 0.99f, 1f);
            Assert.InRange(owner.animator.GetFloat("StrafeDirectionX"), -0.01f, 0.01f);
        }

        [Fact]
        public void GroundIsTheControllersOrARayOntoTheGroundLayers()
        {
            // Ground on layer 0 lies under the origin and ground on layer 8 under x = 20. The copy
            // at x = 40 has no ground under it, but its CharacterController reports grounded.
            AddGround(0f, 0);
            AddGround(20f, 8);
            MultiplayerPlayerAnimationController onGround = Spawn(true);
            MultiplayerPlayerAnimationController inAir = Spawn(true);
            inAir.transform.position = new Vector3(0f, 1f, 0f);
            MultiplayerPlayerAnimationController onOtherLayer = Spawn(true);
            onOtherLayer.transform.position = new Vector3(20f, 0f, 0f);
            MultiplayerPlayerAnimationController controllerGrounded = Spawn(true);
            controllerGrounded.transform.position = new Vector3(40f, 0f, 0f);
            controllerGrounded.controller.isGrounded = true;

            // Fifteen frames are 0.25 s, past the 0.2 s that a ground change must hold.
            Move(onGround, new Vector3(), 15);

            Assert.True(onGround.animator.GetBool("IsGrounded"));
            Assert.False(inAir.animator.GetBool("IsGrounded"));
            Assert.False(onOtherLayer.animator.GetBool("IsGrounded"));
            Assert.True(controllerGrounded.animator.GetBool("IsGrounded"));
        }

        [Fact]
        public void GroundChangeCountsOnlyOnceHeldFor0_2Seconds()
        {
            MultiplayerPlayerAnimationController owner = Spawn(true);
            owner.controller.isGrounded = true;

            // Eleven frames are about 0.183 s, short of 0.2 s; two more make about 0.217 s, and
            // the change counts.
            Move(owner, new Vector3(), 11);
            Assert.False(owner.animator.GetBool("IsGrounded"));
            Move(owner, new Vector3(), 2);
            Assert.True(owner.animator.GetBool("IsGrounded"));

            // A short landing in the middle of a fall starts the 0.2 s again.
            owner.controller.isGrounded = false;
            Move(owner, new Vector3(), 6);
            owner.controller.isGrounded = true;
            Move(owner, new Vector3(), 1);
            owner.controller.isGrounded = false;
            // The one grounded frame restarts the count, so these 9 frames hold the fall for only
            // 0.15 s. Four more make 13 frames, about 0.217 s, and IsGrounded turns false.
            Move(owner, new Vector3(), 9);
            Assert.True(owner.animator.GetBool("IsGrounded"));
            Move(owner, new Vector3(), 4);
            Assert.False(owner.animator.GetBool("IsGrounded"));
        }

        [Fact]
        public void CrouchAndJumpComeFromTheFPSCamera()
        {
            MultiplayerPlayerAnimationController owner = Spawn(true);
            // The camera is added after the controller component, and Engine.Step keeps the order
            // in which they were added. Within a frame the controller therefore sees the value the
            // camera set the frame before, which is why each Move steps two frames.
            owner.gameObject.AddComponent<FPSCamera>();
            MultiplayerPlayerAnimationController remote = Spawn(false);
            MultiplayerPlayerAnimationController withoutCamera = Spawn(true);
            Input.SetKey(KeyCode.LeftControl, true);

            // The remote follows only through the copied variables; withoutCamera is an owner with
            // no camera and stays false.
            Move(owner, new Vector3(), 2, remote);
            Assert.True(owner.animator.GetBool("IsCrouching"));
            Assert.False(owner.animator.GetBool("IsJumping"));
            Assert.True(remote.animator.GetBool("IsCrouching"));
            Assert.False(withoutCamera.animator.GetBool("IsCrouching"));

            Input.SetKey(KeyCode.LeftControl, false);
            Input.SetKey(KeyCode.Space, true);
            Move(owner, new Vector3(), 2, remote);
            Assert.False(owner.animator.GetBool("IsCrouching"));
            Assert.True(owner.animator.GetBool("IsJumping"));
            Assert.True(remote.animator.GetBool("IsJumping"));
            Assert.False(withoutCamera.animator.GetBool("IsJumping"));
        }

        [Fact]
        public void RemoteCopyMirrorsTheOwnerUntilDespawned()
        {
            MultiplayerPlayerAnimationController owner = Spawn(true);
            MultiplayerPlayerAnimationController remote = Spawn(false);

            // The remote's Update ran before the copy, so the callback set the gait.
            Move(owner, new Vector3(0f, 0f, 3f), 1, remote);
            Assert.Equal(2, remote.animator.GetInteger("CurrentGait"));

            // After 30 frames, half a second, the remote's MoveSpeed is held to a looser range
            // than the owner's was after a full second.
            Move(owner, new Vector3(0f, 0f, 3f), 29, remote);
            Assert.InRange(remote.animator.GetFloat("MoveSpeed"), 2.9f, 3.1f);
            Assert.True(remote.animator.GetBool("MovementInputHeld"));
            Assert.True(remote.animator.GetBool("MovementInputPressed"));
            Assert.True(remote.animator.GetBool("MovementInputTapped"));
            Assert.InRange(remote.animator.GetFloat("StrafeDirectionZ"), 0.9f, 1f);

            Move(owner, new Vector3(), 2, remote);
            Assert.True(remote.animator.GetBool("IsStopped"));
            Assert.False(remote.animator.GetBool("MovementInputPressed"));
            Assert.False(remote.animator.GetBool("MovementInputTapped"));

            // Disabling makes Engine.Step skip the remote's Update. With the despawn as well, the
            // gait is expected to stay at the 0 from the stop while the owner moves at 3 m/s.
            remote.OnNetworkDespawn();
            remote.enabled = false;
            Move(owner, new Vector3(0f, 0f, 3f), 1, remote);
            Assert.Equal(0, remote.animator.GetInteger("CurrentGait"));
        }

        [Fact]
        public void SpawnFindsItsComponentsAndMeasuresFromTheSpawnPosition()
        {
            GameObject player = new GameObject("Player");
            Animator animator = player.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController();
            CharacterController controller = player.AddComponent<CharacterController>();
            // The object is placed 50 m out before spawning. A still frame reads as stopped only
            // if speed is measured from here; from the origin it would be 50 m in 1/60 s, or 3000
            // m/s.
            player.transform.position = new Vector3(50f, 0f, 0f);
            MultiplayerPlayerAnimationController component = player.AddComponent<MultiplayerPlayerAnimationController>();
            component.IsOwner = true;
            component.OnNetworkSpawn();

            Engine.Step(FRAME_TIME);

            Assert.Same(animator, component.animator);
            Assert.Same(controller, component.controller);
            Assert.True(animator.GetBool("IsStopped"));
            Assert.Contains("No Animator component found!", ErrorsOf(() => Spawn(true, withAnimator: false)));
        }

        [Fact]
        public void AnimatorGuardsSkipOrReenable()
        {
            // The copy without an Animator is spawned with its error swallowed, so only the
            // frame's warnings are asserted.
            ErrorsOf(() => Spawn(true, withAnimator: false));
            MultiplayerPlayerAnimationController withoutController = Spawn(true);
            // Assigning null also clears the animator's parameters, so IsStopped reads false
            // unless this frame writes it.
            withoutController.animator.runtimeAnimatorController = null;
            MultiplayerPlayerAnimationController disabled = Spawn(true);
            disabled.animator.enabled = false;

            string warnings = ErrorsOf(() => Engine.Step(FRAME_TIME));

            Assert.Contains("Animator is null", warnings);
            Assert.Contains("Animator has no controller assigned", warnings);
            Assert.False(withoutController.animator.GetBool("IsStopped"));
            // The disabled animator is expected to be switched back on and written in the same
            // frame.
            Assert.True(disabled.animator.enabled);
            Assert.True(disabled.animator.GetBool("IsStopped"));
        }

        [Fact]
        public void PlayAnimationRunsOnEveryClient()
        {
            MultiplayerPlayerAnimationController owner = Spawn(true);
            MultiplayerPlayerAnimationController remote = Spawn(false);

            owner.TriggerAnimationServerRpc("Wave");
            remote.PlayAnimationClientRpc("Wave");

            Assert.Equal("Wave", owner.animator.CurrentStateName);
            Assert.Equal("Wave", remote.animator.CurrentStateName);
        }

        [Fact]
        public void TriggerJumpSetsIsJumping()
        {
            MultiplayerPlayerAnimationController owner = Spawn(true);

            owner.TriggerJumpServerRpc();

            Assert.True(owner.animator.GetBool("IsJumping"));
        }

        [Fact]
        public void AnimationStyleSwitchesOnlyToAnAssignedController()
        {
            MultiplayerPlayerAnimationController owner = Spawn(true);
            RuntimeAnimatorController masculine = new RuntimeAnimatorController { name = "Masculine" };
            // Assert.Same below checks that this exact instance, not Spawn's own "Masculine"
            // controller, ends up assigned.
            Engine.SetSerializedField(owner, "masculineController", masculine);

            owner.SetAnimationStyle(false);
            Assert.Same(masculine, owner.animator.runtimeAnimatorController);

            // The feminine field is never set here, so the switch is expected to log an error and
            // leave the masculine controller in place.
            Assert.Contains("Feminine controller not assigned", ErrorsOf(() => owner.SetAnimationStyle(true)));
            Assert.Same(masculine, owner.animator.runtimeAnimatorController);
        }
    }
}
