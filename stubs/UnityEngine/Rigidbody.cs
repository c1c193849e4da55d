// Stand-in for the Unity engine's Rigidbody.
namespace UnityEngine
{
    /// <summary>A physics body without a physics engine: velocities and the kinematic flag are kept,
    /// and the position is the object's transform position.</summary>
    public class Rigidbody : Component
    {
        private Vector3 detachedPosition;

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }

        public Vector3 position
        {
            get => transform != null ? transform.position : detachedPosition;
            set
            {
                if (transform != null)
                    transform.position = value;
                else
                    detachedPosition = value;
            }
        }
    }
}
