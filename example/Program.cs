/*
 * Runs a console loop that plays the host for an owner's copy and a remote's copy of one player.
 * Run splits each line from standard input into words and carries it out, and after each known
 * command both animators' parameters, state and controller name are printed. Only the owner copy
 * moves, turns and reads keys. The remote copy learns of these through CopyNetworkVariablesTo
 * after each frame and through the RPCs Run calls on it. Both copies share Engine's static scene,
 * clock and held keys, and both are despawned when input ends.
 */
using System;
using System.Globalization;
using System.Linq;
using TelbeDor.Multiplayer.Runtime;
using UnityEngine;

namespace TelbeDor.Multiplayer.Example
{
    /// <summary>
    /// Does the Unity host's part for two copies of one player, the owner's and a remote client's,
    /// driven by commands read from standard input, one a line.
    /// </summary>
    public static class Program
    {
        private const float FRAME_TIME = 1f / 60f;

        /// <summary>
        /// These are printed in this order. Each name must be read with the type the controller
        /// wrote, since Animator's getters cast the stored value and throw on a mismatch; unset
        /// names print their default.
        /// </summary>
        private static readonly string[] Parameters =
        {
            "MoveSpeed", "CurrentGait", "IsGrounded", "IsWalking", "IsStopped", "IsCrouching", "IsJumping", "IsStrafing",
            "StrafeDirectionX", "StrafeDirectionZ", "MovementInputHeld", "MovementInputPressed", "MovementInputTapped"
        };
        /// <summary>
        /// These are read with GetFloat and printed to two decimals, including IsStrafing.
        /// </summary>
        private static readonly string[] FloatParameters = { "MoveSpeed", "IsStrafing", "StrafeDirectionX", "StrafeDirectionZ" };

        public static void Main()
        {
            // A 100 x 1 x 100 box centred 0.5 m below the origin, on the default layer 0: its top
            // face lies at y = 0 from -50 to 50 m in x and z, so both players start standing on
            // it.
            GameObject ground = new GameObject("Ground");
            BoxCollider box = ground.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.5f, 0f);
            box.size = new Vector3(100f, 1f, 100f);

            RuntimeAnimatorController masculine = new RuntimeAnimatorController { name = "Masculine" };
            RuntimeAnimatorController feminine = new RuntimeAnimatorController { name = "Feminine" };
            MultiplayerPlayerAnimationController owner = CreatePlayer("Owner", true, masculine, feminine);
            MultiplayerPlayerAnimationController remote = CreatePlayer("Remote", false, masculine, feminine);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                bool known;
                try
                {
                    // An empty line splits into no words, so words[0] throws
                    // IndexOutOfRangeException, and so does a command with a missing word. A bad
                    // number throws FormatException and a bad key name throws ArgumentException.
                    // The filter below turns these three into "unknown command"; any other
                    // exception ends the program.
                    known = Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), owner, remote);
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                {
                    known = false;
                }
                if (!known)
                {
                    Console.WriteLine($"unknown command: {line}");
                    continue;
                }
                // This prints after turn and hold too, though the parameters change only when a
                // later move steps a frame.
                Print("owner", owner.animator);
                Print("remote", remote.animator);
            }

            owner.OnNetworkDespawn();
            remote.OnNetworkDespawn();
        }

        private static MultiplayerPlayerAnimationController CreatePlayer(
            string name, bool isOwner, RuntimeAnimatorController masculine, RuntimeAnimatorController feminine)
        {
            GameObject player = new GameObject(name);
            // Animator and CharacterController are added before the controller component, so they
            // are already on the object when OnNetworkSpawn runs.
            player.AddComponent<Animator>();
            player.AddComponent<CharacterController>();
            MultiplayerPlayerAnimationController component = player.AddComponent<MultiplayerPlayerAnimationController>();
            // This writes the private fields by reflection; a misspelt field name makes GetField
            // return null and SetValue throw.
            Engine.SetSerializedField(component, "masculineController", masculine);
            Engine.SetSerializedField(component, "feminineController", feminine);
            if (isOwner)
            {
                // Only the owner gets the key-reading camera; the remote receives crouch and jump
                // through the copied network variables.
                player.AddComponent<FPSCamera>();
            }
            component.IsOwner = isOwner;
            component.OnNetworkSpawn();
            return component;
        }

        /// <summary>
        /// Carries out one command; false where it is unknown. The RPCs run on the owner's copy,
        /// and the client RPC is then relayed to the remote copy, as the network does.
        /// </summary>
        private static bool Run(string[] words, MultiplayerPlayerAnimationController owner, MultiplayerPlayerAnimationController remote)
        {
            switch (words[0])
            {
                case "move":
                    Vector3 velocity = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
                    // Seconds become whole frames: "move 0 0 3 0.5" gives round(0.5 / 0.0167) = 30
                    // frames of 0.05 m each.
                    int frames = (int)MathF.Round(Number(words[4]) / FRAME_TIME);
                    for (int i = 0; i < frames; i++)
                    {
                        // The position moves before the step, so each Update sees one frame's
                        // displacement. The copy comes after the step, so the remote's own Update
                        // has already run.
                        owner.transform.position = owner.transform.position + velocity * FRAME_TIME;
                        Engine.Step(FRAME_TIME);
                        owner.CopyNetworkVariablesTo(remote);
                    }
                    return true;
                case "turn":
                    owner.transform.rotation = Quaternion.Euler(0f, Number(words[1]), 0f);
                    return true;
                case "hold":
                case "release":
                    // Enum.Parse takes the KeyCode name, such as Space or LeftControl, with case
                    // mattering. FPSCamera reads the held set at the next frame step.
                    Input.SetKey(Enum.Parse<KeyCode>(words[1]), words[0] == "hold");
                    return true;
                case "play":
                    owner.TriggerAnimationServerRpc(words[1]);
                    remote.PlayAnimationClientRpc(words[1]);
                    return true;
                case "jump":
                    owner.TriggerJumpServerRpc();
                    remote.TriggerJumpClientRpc();
                    return true;
                case "style":
                    if (words[1] != "masculine" && words[1] != "feminine")
                    {
                        return false;
                    }
                    owner.SetAnimationStyle(words[1] == "feminine");
                    remote.SetAnimationStyle(words[1] == "feminine");
                    return true;
                default:
                    return false;
            }
        }

        private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        private static void Print(string copy, Animator animator)
        {
            string values = string.Join(" ", Parameters.Select(name => name + "=" + (
                name == "CurrentGait" ? animator.GetInteger(name).ToString()
                : FloatParameters.Contains(name) ? animator.GetFloat(name).ToString("0.00", CultureInfo.InvariantCulture)
                : animator.GetBool(name).ToString())));
            Console.WriteLine($"{copy} {values} state={animator.CurrentStateName} controller={animator.runtimeAnimatorController?.name}");
        }
    }
}
