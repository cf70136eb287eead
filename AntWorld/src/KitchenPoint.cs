using UnityEngine;

namespace AntWorld
{
    // One place in the kitchen that can be worked on, each on its own: the flap of tape the lid is held down with, where the little spoon
    // stopped pushing shut, the twist of wet string Snack Snip keeps tying. The kitchen decides whether it is open and what it needs.
    public class KitchenPoint : Interactable
    {
        [Tooltip("What the kitchen calls this place.")]
        public string id = "";
        public KitchenChapter kitchen;

        [Tooltip("What the one at work touches (world): the flap's edge, the spoon's stop, the knot.")]
        public Vector3 workAt;

        [Header("Where each of them stands to do its work here (world): the ant, Roll, Snip")]
        public bool[] hasStand = new bool[3];
        public Vector3[] stands = new Vector3[3];
        public Quaternion[] turns = new Quaternion[] { Quaternion.identity, Quaternion.identity, Quaternion.identity };

        [Header("How the work is seen")]
        [Tooltip("A set view while the work is done here: from where, at what (world). From behind the one at work the thing is small, or hidden by it.")]
        public bool hasView;
        public Vector3 viewFrom;
        public Vector3 viewAt;

        [Header("While there is work here")]
        [Tooltip("A star that twinkles on the thing now and then.")]
        public Transform glint;
        public float glintEvery = 2.8f;
        public float glintFor = 0.6f;

        public override Vector3 Point => transform.position;
        public override bool Open => kitchen != null && kitchen.PointOpen(this);
        public override string Needs(Interactor who) => kitchen != null ? kitchen.PointNeeds(this, who) : "";

        public override void Use(Interactor who)
        {
            if (kitchen != null) kitchen.PointUse(this, who);
        }

        // Where one of them stands to work here, and which way they turn: the ant (0), Roll (1), Snip (2).
        static int Index(string who) => who == "roll" ? 1 : who == "snip" ? 2 : 0;

        public bool StandOf(string who, out Vector3 position, out Quaternion rotation)
        {
            // Any name but "roll" or "snip" counts as the ant.
            int me = Index(who);
            // A stand needs both its flag and a place in stands. Without them the point itself,
            // turned to identity, is given and false returned. A missing turn alone falls back to
            // identity.
            bool has = me < hasStand.Length && hasStand[me] && me < stands.Length;
            position = has ? stands[me] : transform.position;
            rotation = has && me < turns.Length ? turns[me] : Quaternion.identity;
            return has;
        }

        float _glintClock;

        // The star: twinkling now and then while the kitchen says there is work waiting here, and hidden while not.
        void LateUpdate()
        {
            if (glint == null) return;
            bool on = kitchen != null && kitchen.PointWaits(this);
            // The clock restarts at zero whenever the work stops waiting, so each new wait begins
            // with a full quiet stretch before the first twinkle.
            _glintClock = on ? _glintClock + Time.deltaTime : 0f;
            // Kept at least 0.1 s longer than a twinkle, so there is a gap between twinkles. With
            // the defaults the cycle is 2.8 s and a twinkle fills its last 0.6 s: at clock 2.5, t
            // = (2.5 - 2.2) / 0.6 = 0.5.
            float cycle = Mathf.Max(glintEvery, glintFor + 0.1f);
            float t = on ? (_glintClock % cycle - (cycle - glintFor)) / glintFor : -1f;
            bool twinkling = t > 0f && t < 1f;
            if (glint.gameObject.activeSelf != twinkling) glint.gameObject.SetActive(twinkling);
            if (!twinkling) return;

            var camera = Camera.main;
            if (camera != null) glint.rotation = camera.transform.rotation * Quaternion.Euler(0f, 0f, 50f * t);
            // Grows from nothing to full size at t = 0.5 and back, while facing the camera and
            // turning up to 50°.
            glint.localScale = Vector3.one * Mathf.Sin(t * Mathf.PI);
        }
    }
}
