using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// Left and right antennae that turn out of the way of what they would touch, and
    /// let go again when they are clear. Their rest is where the model puts them.
    /// </summary>
    [DefaultExecutionOrder(30)]
    public class Feelers : MonoBehaviour
    {
        [Tooltip("What its antennae keep out of: what its feet stand on and its body cannot go through.")]
        public LayerMask mask = ~0;
        [Tooltip("Left and right antenna, at the joint with the head.")]
        public Transform[] bases = new Transform[0];
        [Tooltip("Left and right antenna, at the elbow. The creature leaves these as they were made: so this does too, but for turning them out of the way.")]
        public Transform[] elbows = new Transform[0];
        /// <summary>The person this head belongs to. When they are not in the game the antennae rest.</summary>
        public PartyMember member;
        /// <summary>Which way is up and out for the antennae, and where walls between it and them are looked for. This object if none.</summary>
        public Transform head;

        [Header("As the ant's (see AntSecondaryMotion)")]
        /// <summary>How close its antennae keep to anything they may not touch, in world units.</summary>
        public float clearance = 0.06f;
        /// <summary>How far ahead its antennae feel for what is in the way.</summary>
        public float feelsAhead = 0.3f;
        /// <summary>How fast its antennae give way.</summary>
        public float givesWay = 60f;
        /// <summary>How fast its antennae come back.</summary>
        public float comesBack = 12f;
        /// <summary>How high and out to either side its antennae keep.</summary>
        public float upAndOut = 0.5f;

        Quaternion[] _elbowRest;
        Quaternion[] _firstAway;
        Quaternion[] _whipAway;
        float[] _whipLength;

        void Awake()
        {
            // Only pairs with both a base and an elbow are moved. Any extra in the longer list is
            // left alone.
            int n = Mathf.Min(bases.Length, elbows.Length);
            _elbowRest = new Quaternion[n];
            _firstAway = new Quaternion[n];
            _whipAway = new Quaternion[n];
            _whipLength = new float[n];
            for (int i = 0; i < n; i++)
            {
                _elbowRest[i] = elbows[i].localRotation;
                _firstAway[i] = _whipAway[i] = Quaternion.identity;
                float total = 0f;
                foreach (Transform part in elbows[i])
                {
                    // The length of the whip from the elbow to the tip, over the meshes on the elbow.
                    var f = part.GetComponent<MeshFilter>();
                    if (f != null) AntSecondaryMotion.Measure(f, elbows[i].worldToLocalMatrix * part.localToWorldMatrix, ref _whipLength[i], ref total);
                }
            }
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // Nothing happens while time stands still, or before Awake has run.
            if (dt <= 0f || _elbowRest == null) return;
            bool here = member == null || member.Joined;
            for (int i = 0; i < _elbowRest.Length; i++)
            {
                // The elbow goes back to where it was made before each frame's turn, so the turns
                // do not add up from frame to frame.
                elbows[i].localRotation = _elbowRest[i];
                if (here) GiveWay(i, dt);
                else _firstAway[i] = _whipAway[i] = Quaternion.identity;
            }
        }

        /// <summary>
        /// One antenna: where the first part and the whip would go with nothing in the
        /// way, checked like the ant's, and pulled there rather than jumped. If that
        /// still goes into something, it is pulled faster, and at last all the way.
        /// </summary>
        void GiveWay(int i, float dt)
        {
            Transform b = bases[i];
            Transform e = elbows[i];
            float whip = _whipLength[i];
            var wantedFirst = Quaternion.identity;   // of the first part, in the body's terms
            var wantedWhip = Quaternion.identity; // of the whip

            Vector3 span = e.position - b.position;
            float spanned = span.magnitude;
            Transform eyes = head != null ? head : transform;
            int layers = mask.value;
            // With no span or no parent there is nothing to turn by, so both parts aim for rest
            // and the antenna eases back.
            if (spanned > 0.0001f && b.parent != null)
            {
                // Which way is clear for the antenna, as the head is turned: up, and out to this side.
                Vector3 aside = eyes.right * (i == 0 ? -1f : 1f);
                Vector3 where = eyes.up * 0.8f + aside * 0.6f;

                // A wall between the head and the antenna's base: keep that much further from it.
                Vector3 lookAt = Vector3.zero, wallSays = Vector3.zero;
                bool wall = Physics.Linecast(eyes.position, b.position, out RaycastHit wallHit, layers, QueryTriggerInteraction.Ignore);
                // How far the base lies past the wall along its normal, three times over, is added
                // to the clearance: a base 0.02 in keeps 0.06 further off.
                float given = wall ? 3f * Mathf.Max(0f, Vector3.Dot(wallHit.point - b.position, wallHit.normal)) : 0f;

                Vector3 way = span / spanned;
                Vector3 outTo = AntSecondaryMotion.WayClear(b.position, way, spanned, clearance + given, where, aside, layers, wall, wallHit.point, wallHit.normal, feelsAhead, upAndOut, eyes);
                var turn = Quaternion.FromToRotation(way, outTo);
                Quaternion parentTurn = b.parent.rotation;
                // The turn is in world terms. It is put into the terms of the base's parent so it
                // can go in front of the base's own local turn.
                wantedFirst = Quaternion.Inverse(parentTurn) * turn * parentTurn;
                // The whip is felt for from where the elbow would point after the first part
                // turns.
                Vector3 was = turn * e.forward;
                if (whip > 0.0001f)
                {
                    Vector3 outAgain = AntSecondaryMotion.WayClear(b.position + outTo * spanned, was, whip, clearance, where, aside, layers, wall, wallHit.point, wallHit.normal, feelsAhead, upAndOut, eyes);
                    Quaternion now = turn * b.rotation;
                    wantedWhip = Quaternion.Inverse(now) * Quaternion.FromToRotation(was, outAgain) * now;
                }
            }

            var local = b.localRotation;
            var elbow = e.localRotation;
            // It is coming back when the turn it wants, both parts together, is smaller than the
            // turn it holds now.
            bool back = Quaternion.Angle(Quaternion.identity, wantedFirst) + Quaternion.Angle(Quaternion.identity, wantedWhip)
                < Quaternion.Angle(Quaternion.identity, _firstAway[i]) + Quaternion.Angle(Quaternion.identity, _whipAway[i]);
            // Eased the same at any frame rate. At 60 frames a second, givesWay 60 pulls about 63%
            // of the way each frame and comesBack 12 about 18%.
            float t = 1f - Mathf.Exp(-(back ? comesBack : givesWay) * dt);
            // Coming back tries three pulls: its own slow one, then the quick one, then all the
            // way. Giving way starts at the quick one. The third try is kept whether it touches or
            // not, so the loop always ends by then.
            for (int attempt = back ? 0 : 1; ; attempt++)
            {
                Quaternion firstTurn = Quaternion.Slerp(_firstAway[i], wantedFirst, t);
                Quaternion whipTurn = Quaternion.Slerp(_whipAway[i], wantedWhip, t);
                b.localRotation = firstTurn * local;
                e.localRotation = whipTurn * elbow;
                // Never into anything, whatever else it costs.
                if (attempt>1 || (!Physics.Linecast(b.position, e.position, layers, QueryTriggerInteraction.Ignore)
                    && (whip <= 0.0001f || !Physics.Raycast(e.position, e.forward, whip, layers, QueryTriggerInteraction.Ignore))))
                {
                    _firstAway[i] = firstTurn;
                    _whipAway[i] = whipTurn;
                    return;
                }
                t = attempt == 0 ? 1f - Mathf.Exp(-givesWay * dt) : 1f;
            }
        }
    }
}
