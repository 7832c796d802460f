using UnityEngine;

namespace TelbeDor.Multiplayer.Runtime
{
    /// <summary>
    /// Reads the player's crouch and jump keys each frame, for the animation controller to sync.
    /// </summary>
    public class FPSCamera : MonoBehaviour
    {
        [SerializeField] private KeyCode crouchKey = KeyCode.LeftControl;
        [SerializeField] private KeyCode jumpKey = KeyCode.Space;

        /// <summary>
        /// True while the crouch key is held.
        /// </summary>
        public bool IsCrouching { get; private set; }

        /// <summary>
        /// True while the jump key is held.
        /// </summary>
        public bool IsJumping { get; private set; }

        private void Update()
        {
            IsCrouching = Input.GetKey(crouchKey);
            IsJumping = Input.GetKey(jumpKey);
        }
    }
}
