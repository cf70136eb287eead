/*
 * Draws a line from a tie point to a hook after other scripts have moved things each frame. When
 * lowered, the hook goes to the target given to Lower; otherwise it hangs straight down restLength
 * below the tie. Hang places a unit-long rod at the tie, aims it at the hook and stretches it
 * along z, then turns the hook to the item's level facing. Use does nothing.
 */
using UnityEngine;

namespace AntWorld
{
	[DefaultExecutionOrder(40)]
        public class HookLine : Item
        {
                [Tooltip("Where the line is tied on: the tip of the antenna.")]
                public Transform tie;

                [Tooltip("The line: a thin rod one unit long that runs from its own origin along +z. It is turned and stretched to reach from the antenna to the hook.")]
                public Transform line;

                [Tooltip("The thorn at the end of the line.")]
                public Transform hook;

                [Tooltip("Where something the hook has caught hangs: a point in the bend of the thorn.")]
                public Transform caught;

                [Tooltip("How much line hangs out when the hook is not in use, in world units.")]
                public float restLength = 0.42f;

                bool _lowered;
                Vector3 _target;

                public Vector3 Resting
                {
                        // restLength is multiplied by the item's world y scale: 0.42 at a scale of
                        // 2 hangs the hook 0.84 below the tie.
                        get { return From + Vector3.down * (restLength * transform.lossyScale.y); }
                }

                Vector3 From
                {
                        // Without a tie, the line starts at the item's own position.
                        get { return tie != null ? tie.position : transform.position; }
                }

                public void Lower (Vector3 to)
                {
                        _lowered = true;
                        _target  = to;
                }

                public void Release ()
                {
                        _lowered = false;
                }

                void LateUpdate ()
                {
                        Hang(_lowered ? _target : Resting);
                }

                public void Hang (Vector3 hookAt)
                {
                        if (line == null || hook == null) return;

                        var from = From;
                        var to   = hookAt - from;
                        float length = to.magnitude;
                        // A near-zero length has no direction, so the line and hook keep their
                        // last pose.
                        if (length < 0.0001f) return;

                        float scale = Mathf.Max(transform.lossyScale.y, 0.0001f);

                        line.position   = from;
                        // When the line is almost vertical, as at rest, forward replaces up as the
                        // up hint, since a look direction parallel to its up hint gives no defined
                        // turn.
                        line.rotation   = Quaternion.LookRotation(to / length,
                                Mathf.Abs(to.y) > 0.99f * length ? Vector3.forward : Vector3.up);
                        // The item's y scale is divided out of the z scale: a length of 0.84 at
                        // scale 2 gives 0.42.
                        line.localScale = new Vector3(1f, 1f, length / scale);

                        hook.position = hookAt;
                        // Only the item's heading turns the hook; if the item faces straight up or
                        // down, world forward is used.
                        var flat = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                        hook.rotation = Quaternion.LookRotation(flat.sqrMagnitude > 0.001f ? flat.normalized : Vector3.forward, Vector3.up);
                }

		public override void Use ()
		{
                }
        }
}
