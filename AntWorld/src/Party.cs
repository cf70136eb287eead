using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AntWorld
{
    /// <summary>
    /// The people who follow the ant, and the one among them the player is. Put it on the World.
    ///
    /// The one the player is leaves a trail: where it stood, at the times it was there, which way round. Each follower is put on
    /// that trail a gap behind the one in front of it, and so walks the way the leader walked rather than straight at it. A follower
    /// far off the trail is brought back to it, straight across where the way is clear. Someone walked off to have its hands used
    /// (<see cref="Take"/>) is in none of that, and comes back to the line where it is let go.
    ///
    /// Where the trail has room a follower walks beside it rather than behind it, at the leader's flank; where there is no room
    /// beside it, it walks behind, on it. Followers keep out of walls, other creatures and each other.
    /// </summary>
    [DefaultExecutionOrder(-8)]
    public class Party : MonoBehaviour
    {
        /// <summary>
        /// Index 0 is Ant. Each index is also one bit of the joined mask in SeeWhoJoined, and the
        /// order decides who walks on which side.
        /// </summary>
        [Tooltip("The ant first, then the others in the order of their pictures.")]
        public PartyMember[] members = new PartyMember[0];

        [Tooltip("As far as this the camera glides over to the one the player becomes, in so many seconds. Further, the picture blinks.")]
        public float glideWithin = 36f;
        public float glideSeconds = 0.6f;

        [Header("Following")]
        [Tooltip("Room between one of them and the next, on top of their own lengths.")]
        public float spacing = 0.7f;
        [Tooltip("The fastest a follower goes to catch up, in units a second.")]
        public float followTop = 11f;
        [Tooltip("Where there is room, a follower walks beside the trail: this far clear of the leader's side.")]
        public float sideRoom = 0.45f;
        [Tooltip("Beside the trail it keeps this much of the room it keeps on it: it walks at the leader's flank, not behind its tail.")]
        [Range(0.3f, 1f)]
        public float flank = 0.7f;
        [Tooltip("Where the trail comes back within so many units of a follower, the long way round, it walks straight across, if nothing is between.")]
        public float across = 7f;

        /// <summary>
        /// Other walking bodies the party keeps out of.
        /// </summary>
        public static readonly List<IWalker> Walkers = new List<IWalker>();

        /// <summary>
        /// Set in Awake and cleared only by the same Party, so a later one replaces it.
        /// </summary>
        public static Party Now { get; private set; }
        public Story story;

        [Header("The camera")]
        public CameraFrame view;
        public CinemachineOrbitalFollow orbit;
        public CinemachineCamera followCamera;

        [Tooltip("Black over the picture, for going over to somebody who is far away: a blink, not a flight across the room.")]
        public CanvasGroup curtain;

        [Tooltip("The keys that walk: a holder that is walked away lets go of what it holds.")]
        public InputActionReference moveAction;

        readonly Dictionary<PartyMember, (Vector3 position, Quaternion rotation)> _goingTo = new Dictionary<PartyMember, (Vector3, Quaternion)>();
        bool _waiting;
        /// <summary>How fast a waiting member walks to the place it was sent to.</summary>
        const float WaitPace = 2.4f;

        /// <summary>
        /// Tell the others to stand where they are sent -- "wait here" -- or to carry on following.
        /// </summary>
        public bool Waiting
        {
            get => _waiting;
            set
            {
                // Setting the same value again neither clears the places sent nor regroups.
                if (_waiting == value) return;
                _waiting = value;
                // Places sent for one wait are never carried into the next.
                _goingTo.Clear();
                if (!value)
                {
                    // And become a line again at once, from where each one is standing.
                    Regroup();
                }
            }
        }

        /// <summary>
        /// Send one of them to stand somewhere while the party is waiting.
        /// </summary>
        public void WaitAt(PartyMember member, Vector3 position, Quaternion rotation)
        {
            // The one the player is is never walked by Tell, so it is never entered.
            if (member == null || member == Selected) return;
            _goingTo[member] = (position, rotation);
        }

        /// <summary>Who the player is -- the ant, unless somebody else was selected.</summary>
        public PartyMember Selected { get; private set; }

        /// <summary>The ant, always.</summary>
        public PartyMember Ant => members.Length > 0 ? members[0] : null;

        /// <summary>The controller of the one the player is.</summary>
        public AntController Leader => Selected != null ? Selected.controller : null;

        public event Action Changed;

        /// <summary>Whether changing who the player is has to wait: mid-blink, scripted, hands busy, or in the air.</summary>
        public bool Busy => Selected == null || _blinking || Selected.Scripted
            || (Selected.hands != null && Selected.hands.Busy)
            || (Selected.controller != null && Selected.controller.enabled && Selected.controller.IsAirborne);

        public bool InputEnabled
        {
            get => _input;
            set
            {
                _input = value;
                foreach (var member in members)
                    if (member != null && member.controller != null)
                        member.controller.inputEnabled = value && member == Selected;
            }
        }
        /// <summary>
        /// Starts false: nobody reads input until InputEnabled is set.
        /// </summary>
        bool _input;

        public bool TurnEnabled
        {
            set
            {
                foreach (var member in members)
                    if (member != null && member.controller != null)
                        member.controller.turnEnabled = value;
            }
        }

        void Awake()
        {
            foreach (var member in members)
                if (member != null) member.Party = this;
            Selected = Ant;
            Now = this;
        }

        void OnDestroy()
        {
            if (Now == this) Now = null;
        }

        public bool Joined(PartyMember member)
        {
            // An empty mark means always joined; with a mark and no story, never.
            return member != null && (member.joinedMark.Length == 0 || (story != null && story[member.joinedMark] != 0));
        }

        public PartyMember Member(string id)
        {
            foreach (var member in members)
                if (member != null && member.id == id) return member;
            return null;
        }

        public int Count
        {
            get
            {
                int n = 0;
                foreach (var member in members)
                    if (Joined(member)) n++;
                return n;
            }
        }

        bool _all;
        bool _hidden;

        /// <summary>Out of the world for now.</summary>
        public void Hide(bool hidden)
        {
            _hidden = hidden;
            Show(_all);
        }

        /// <summary>
        /// Everyone in the world now, or only the ones that belong in it: the joined ones, and those whose home chapter this is.
        /// </summary>
        public void Show(bool all)
        {
            _all = all;
            int chapter = story != null ? story.Chapter : 0;
            foreach (var member in members)
            {
                if (member == null) continue;
                bool joined = Joined(member);
                // Hidden overrides everything, all included.
                bool here = !_hidden && (joined || all || chapter == member.homeChapter);
                if (member.gameObject.activeSelf != here) member.gameObject.SetActive(here);
                // The ones not yet joined stand solid, so that what walks is steered around them.
                foreach (var solid in member.solid)
                    if (solid != null && solid.enabled == joined) solid.enabled = !joined;
            }
        }

        int _joinedSeen = -1;

        /// <summary>Notices somebody who has joined since this last looked, and puts them on the trail from where they are.</summary>
        void SeeWhoJoined()
        {
            // The joined set is one bit per index in members. For example, members 0 and 2 joined
            // gives 0b101 = 5. _joinedSeen starts at -1, which never equals a mask built this way,
            // so the first call always goes on past the early return.
            int now = 0;
            for (int i = 0; i < members.Length; i++)
                if (Joined(members[i])) now |= 1 << i;
            if (now == _joinedSeen) return;

            int was = _joinedSeen;
            _joinedSeen = now;
            Show(_all);
            // The first look, including the one forced by Restore, only shows and hides. Nobody is
            // rejoined from wherever they happen to stand.
            if (was < 0) return;                    // the first look, before anyone has been seen at all

            for (int i = 0; i < members.Length; i++)
            {
                var member = members[i];
                // Shift binds tighter than &, so this reads now & (1 << i). A member is passed
                // over unless its bit is set now and was clear before.
                if ((now & 1 << i) == 0 || (was & 1 << i) != 0) continue;  // not joined, or joined before
                if (member == Selected || member.Job != null || member.Scripted) continue;
                Rejoin(member);
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Make <paramref name="member"/> the one the player is, and the rest follow it.
        /// </summary>
        public bool Select(PartyMember member, bool glide = true)
        {
            if (member == null || member == Selected || !Joined(member) || !member.gameObject.activeInHierarchy) return false;
            if (Busy) return false;

            var was = Selected;
            _goingTo.Remove(member);                         // the one the player picks stops waiting to walk
            // The old leader's present spot is written first, so the reversed stretch Connect adds
            // starts from where it actually stopped.
            if (!_waiting) Record(true);
            // The new leader is joined to the trail where it stands.
            if (!_waiting && !member.Scripted) Connect(member);
            StopLeading(was);
            Selected = member;
            StartLeading(member);

            // Neither the old nor the new leader keeps a side offset into the new line.
            was.arc = Mathf.Max(was.arc, 0f);
            was.aside = false;
            was.side = member.side = 0f;

            // To somebody that is far away the camera does not swim over: it blinks under a black curtain.
            if (glide && blinkBetween != null && blinkBetween(was, member) && curtain != null && view != null)
                StartCoroutine(Blink(member));
            else
                Aim(member, glide);

            Changed?.Invoke();
            return true;
        }

        public bool Select(string id, bool glide = true)
        {
            return Select(Member(id), glide);
        }

        /// <summary>Whether going from the first to the second should blink rather than glide.</summary>
        public Func<PartyMember, PartyMember, bool> blinkBetween;

        public bool Cycle(int step)
        {
            int start = Array.IndexOf(members, Selected);
            // offset stops at Length - 1, so the one already selected is never tried.
            for (int offset = 1; offset < members.Length; offset++)
            {
                // Double modulo keeps the index in range for a negative step. For example, start
                // 0, step -1, four members gives (-1 % 4 + 4) % 4 = 3.
                var member = members[((start + step * offset) % members.Length + members.Length) % members.Length];
                if (Joined(member)) return Select(member);
            }
            return false;
        }

        void StopLeading(PartyMember member)
        {
            if (member.hands != null) member.hands.enabled = false;
            if (member.controller == null) return;
            member.controller.inputEnabled = false;
            if (member.controller.enabled) member.controller.enabled = false;
            member.controller.Led(Vector3.zero, 0f, false);
        }

        void StartLeading(PartyMember member)
        {
            if (member.hands != null) member.hands.enabled = true;
            if (member.controller == null) return;
            if (member.Job == null && !member.Scripted)
            {
                member.controller.enabled = true;
                member.controller.Teleport(member.transform.position, member.transform.rotation);
            }
            member.controller.inputEnabled = _input;
        }

        void Aim(PartyMember member, bool glide)
        {
            if (view == null) return;
            // A glide of the distance still under way would undo the new one.
            if (_radiusGlide != null) StopCoroutine(_radiusGlide);
            // How far the camera is from the one it goes to.
            float to = (member.cameraTarget.position - view.transform.position).magnitude;
            if (!glide)
            {
                view.Retarget(member.controller, member.cameraTarget, 0f);
                if (orbit != null) orbit.Radius = member.cameraRadius;
                if (followCamera != null) followCamera.PreviousStateIsValid = false;       // cut, don't swing across the turn
            }
            else if (to <= glideWithin || curtain == null)
            {
                view.Retarget(member.controller, member.cameraTarget, glideSeconds);
                _radiusGlide = StartCoroutine(Reach(member.cameraRadius, glideSeconds));
            }
            else StartCoroutine(Blink(member));
        }

        /// <summary>
        /// Brings the camera round to look at this one, or at the one the player is.
        /// </summary>
        public void LookAt(PartyMember member)
        {
            if (member == null) member = Selected;
            if (view == null || member == null || view.target == member.cameraTarget) return;
            view.Retarget(member.controller, member.cameraTarget, glideSeconds);
            if (_radiusGlide != null) StopCoroutine(_radiusGlide);
            _radiusGlide = StartCoroutine(Reach(member.cameraRadius, glideSeconds));
        }

        /// <summary>
        /// Looks at a thing, and from how close.
        /// </summary>
        public void Watch(Transform at, float radius, bool glide = true)
        {
            if (view == null || at == view.Watched) return;
            view.Watch(at, glide ? glideSeconds : 0f);
            // Back from a thing, the distance of the one the player is.
            float to = at != null ? radius : Selected != null ? Selected.cameraRadius : radius;
            if (_radiusGlide != null) StopCoroutine(_radiusGlide);
            // Cleared so a later StopCoroutine does not reach a finished run.
            _radiusGlide = null;
            if (!glide)
            {
                if (orbit != null) orbit.Radius = to;
                if (followCamera != null) followCamera.PreviousStateIsValid = false;
            }
            else _radiusGlide = StartCoroutine(Reach(to, glideSeconds));
        }

        Coroutine _radiusGlide;

        IEnumerator Reach(float radius, float seconds)
        {
            if (orbit == null) yield break;
            float from = orbit.Radius;
            float t = 0f;
            while (t < 1f)
            {
                // Smoothstep: t 0.25 gives 0.156, t 0.5 gives 0.5. Unscaled time keeps it moving
                // while timeScale is 0; the 0.01 floor prevents a divide by zero.
                orbit.Radius = Mathf.Lerp(from, radius, t * t * (3f - 2f * t));
                yield return null;
                t += Time.unscaledDeltaTime / Mathf.Max(seconds, 0.01f);
            }
            orbit.Radius = radius;
        }

        bool _blinking;

        IEnumerator Blink(PartyMember member)
        {
            // While this is set, Busy is true and Select refuses.
            _blinking = true;
            // 0.14 seconds to black and 0.24 back, in unscaled time.
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.14f)
            {
                curtain.alpha = t;
                yield return null;
            }
            curtain.alpha = 1f;

            view.Retarget(member.controller, member.cameraTarget, 0f);
            if (orbit != null) orbit.Radius = member.cameraRadius;
            if (followCamera != null) followCamera.PreviousStateIsValid = false;   // no swing across to the new heading

            // the new view settles under the curtain before the darkness lifts,
            // so the cut never shows the old scene rotating into place
            yield return null;
            yield return null;

            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.24f)
            {
                curtain.alpha = 1f - t;
                yield return null;
            }
            curtain.alpha = 0f;
            _blinking = false;
        }

        // ---- holding somebody's hands ---------------------------------------------------------

        /// <summary>
        /// Somebody walked off to have their hands used: they are the job's until <see cref="Drop"/> is called.
        /// </summary>
        public void Take(PartyMember who, IPartyJob job)
        {
            if (who == null) return;
            who.Job = job;

            if (who.controller != null && who.controller.enabled)
                who.controller.enabled = false;       // the walk is being played now, not steered: a grounded controller would stand them back up

            Changed?.Invoke();
        }

        /// <summary>And back to whatever they were doing before.</summary>
        public void Drop(PartyMember who)
        {
            if (who == null || who.Job == null) return;
            who.Job = null;
            Released(who);
            Changed?.Invoke();
        }

        internal void Released(PartyMember who)
        {
            if (who.Job != null || who.Scripted) return;

            if (who == Selected)
            {
                if (who.controller != null)
                {
                    who.controller.enabled = true;
                    who.controller.Teleport(who.transform.position, who.transform.rotation);
                    who.controller.inputEnabled = _input;
                }
                Record(true);
            }
            else Rejoin(who);     // following again from where it stands
        }

        /// <summary>
        /// DefaultExecutionOrder(-8) runs this before scripts at the default order.
        /// </summary>
        void Update()
        {
            float dt = Time.deltaTime;
            // With the game paused nothing here runs, not even the check for who has joined.
            if (dt <= 0f || Selected == null) return;

            SeeWhoJoined();

            // Waiting, no trail is laid and nobody follows it.
            if (!_waiting)
            {
                Record(false);
                Follow(dt);
            }

            // What each one is doing, for its animator.
            Tell(dt);

            // A holder is let go by the player walking away from it.
            var who = Selected;
            if (who.Job != null && !who.Scripted && _input && WalkAsked()) who.Job.LetGo(who);
        }

        /// <summary>
        /// Whether the player is asking to walk: through the controller's pilot, or else the move keys.
        /// </summary>
        bool WalkAsked()
        {
            var leader = Selected.controller;
            // 0.25 squared means a stick pushed past half way.
            if (leader != null && leader.pilot != null) return leader.pilot().Item1.sqrMagnitude > 0.25f;
            if (moveAction != null) return moveAction.action.ReadValue<Vector2>().sqrMagnitude > 0.25f;
            return false;
        }

        /// <summary>
        /// Sets each one's speed, crouch and whether it is in the air, for the animations.
        ///
        /// A waiting member is walked to the place it was sent to. The leader, or one with a job or a script, reads its controller
        /// while that is moving it, and otherwise how far it moved since the last frame.
        /// </summary>
        void Tell(float dt)
        {
            foreach (var member in members)
            {
                if (member == null || !member.gameObject.activeInHierarchy) continue;

                var body = member.transform;
                var position = body.position;
                // Anyone Follow does not move, including those not yet joined, reads its own
                // motion.
                bool leader = member == Selected || member.Job != null || member.Scripted || !Joined(member);

                // Waiting: walked to the place it was sent to, and turned to face the way it was asked to once there.
                if (!leader && _waiting)
                {
                    Vector3 speed = Vector3.zero;
                    if (_goingTo.TryGetValue(member, out var there) && dt > 0f)
                    {
                        Vector3 gap = there.position - position;
                        float far = gap.magnitude;
                        // Within 5 cm it stays put and turns; the place is forgotten once within
                        // 1° of the asked rotation.
                        if (far < 0.05f)
                        {
                            body.SetPositionAndRotation(there.position, Quaternion.RotateTowards(body.rotation, there.rotation, 360f * dt));
                            if (Quaternion.Angle(body.rotation, there.rotation) < 1f) _goingTo.Remove(member);
                        }
                        else
                        {
                            // Never past the place: WaitPace 2.4 and dt 0.02 give 0.048 a frame.
                            Vector3 step = gap * Mathf.Min(1f, WaitPace * dt / far);
                            Vector3 ahead = Vector3.ProjectOnPlane(gap, body.up);
                            // Past 0.4 away it faces where it walks; nearer, the way it was asked
                            // to face.
                            var facing = far > 0.4f && ahead.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(ahead, body.up) : there.rotation;

                            body.SetPositionAndRotation(position + step, Quaternion.RotateTowards(body.rotation, facing, 300f * dt));
                            speed = step / dt;
                        }
                        position = body.position;
                    }

                    member.Velocity = speed;
                    member.Crouch = Mathf.MoveTowards(member.Crouch, 0f, dt / 0.15f);
                    member.Airborne = false;
                    if (member.controller != null && !member.controller.enabled) member.controller.Led(speed, member.Crouch, false);
                }
                else if (leader)
                {
                    // The controller's measure while it is what is moving it, else how far it moved this frame.
                    var controller = member.controller;
                    bool awake = controller != null && controller.enabled;

                    member.Velocity = awake ? controller.Velocity
                        : member.stoodKnown ? (position - member.stoodAt) / dt : Vector3.zero;
                    member.Crouch = controller != null && (awake || member.Scripted) ? controller.Crouch : Mathf.MoveTowards(member.Crouch, 0f, dt / 0.15f);
                    member.Airborne = awake && controller.IsAirborne;
                }

                member.stoodAt = position;
                member.stoodKnown = true;
            }
        }

        // ---- the trail the player walked ------------------------------------------------------

        struct Crumb
        {
            public Vector3 position;
            public Quaternion rotation;
            public float arc;
            public float time;
            public float crouch;
            public bool air;
        }

        const float CrumbEvery = 0.22f;
        const int Longest = 3600;
        const float Near = 1.1f;

        readonly List<Crumb> _trail = new List<Crumb>();
        readonly Collider[] _touching = new Collider[8];
        readonly List<PartyMember> _order = new List<PartyMember>();
        readonly PartyMember.BodyPart[] _ownParts = new PartyMember.BodyPart[8];
        readonly PartyMember.BodyPart[] _theirParts = new PartyMember.BodyPart[8];

        float Head => _trail.Count > 0 ? _trail[_trail.Count - 1].arc : 0f;

        /// <summary>Writes down where the one the player is right now is: where it is, which way round, and whether it is in the air.</summary>
        void Record(bool now)
        {
            var who = Selected;
            var tr = who.transform;
            bool air = who.controller != null && who.controller.enabled && who.controller.IsAirborne;
            float crouch = who.controller != null ? who.controller.Crouch : 0f;

            if (_trail.Count == 0)
            {
                Add(tr.position, tr.rotation, air, crouch);
                who.arc = Head;
                return;
            }

            var last = _trail[_trail.Count - 1];
            float gap = (tr.position - last.position).magnitude;

            // Somebody put somewhere far away is not on the route: the trail starts again where everyone is now.
            if (gap > 40f)
            {
                Regroup();
                return;
            }
            // A new crumb every so far, on leaving or touching the ground, when asked for, and on a sharp turn.
            if (gap >= CrumbEvery || air != last.air
                || (now && gap > 0.01f) || (gap > 0.03f && Quaternion.Angle(tr.rotation, last.rotation) > 14f))
                Add(tr.position, tr.rotation, air, crouch);

            who.arc = Head;
            // Trimming waits until the trail passes Longest (3600) and then cuts it back to 3200
            // crumbs, so the copy happens once every 400 crumbs rather than every frame. Arcs of
            // the crumbs that stay are not renumbered, so _trail[0].arc grows over time; that is
            // why bounds use _trail[0].arc and never zero.
            if (_trail.Count > Longest) _trail.RemoveRange(0, _trail.Count - Longest + 400);
        }

        /// <summary>Puts a spot on the end of the trail, at the time it was walked.</summary>
        void Add(Vector3 position, Quaternion rotation, bool air, float crouch)
        {
            float arc = 0f;
            float time = Time.time;
            if (_trail.Count > 0)
            {
                var last = _trail[_trail.Count - 1];
                // Arc is distance walked along the trail. For example, a last crumb at arc 10 and
                // a new spot 0.22 away gives 10.22.
                arc = last.arc + (position - last.position).magnitude;
                // Time is pushed at least 0.0001 past the last crumb. Several crumbs added in one
                // frame (as Regroup does) then still have strictly increasing times.
                time = Mathf.Max(time, last.time + 0.0001f);
            }
            _trail.Add(new Crumb { position = position, rotation = rotation, arc = arc, time = time, crouch = crouch, air = air });
        }

        /// <summary>
        /// Joins the new leader to the trail. If it is standing on the trail, the trail from the head back to it is walked again
        /// the other way round, so the others turn back along it and follow it from there.
        /// </summary>
        void Connect(PartyMember member)
        {
            if (_trail.Count == 0) return;
            var first = _trail[0];

            // Only a leader that is not walking onto the trail from aside, whose arc lies on the
            // trail, and who stands within 3 units (9 squared) of that arc's spot, counts as on
            // the trail.
            bool onTrail = !member.aside
                && member.arc >= first.arc - 0.01f
                && member.arc <= Head + 0.01f
                && (At(member.arc).position - member.transform.position).sqrMagnitude < 9f;

            if (onTrail)
            {
                int from = IndexOf(member.arc);
                float time = _trail[_trail.Count - 1].time;
                var round = Quaternion.Euler(0f, 180f, 0f);
                // The stretch from the head back to where the new leader stands is appended again
                // in reverse, each crumb turned 180° about its own up. Arc keeps growing from the
                // current head and time from the original spacing, so the others walk back the
                // same ground at the same pace.
                for (int i = _trail.Count - 2; i > from; i--)
                {
                    var step = _trail[i];
                    var before = _trail[i + 1];
                    var head = _trail[_trail.Count - 1];
                    time += Mathf.Max(0.0001f, before.time - step.time);
                    // the same ground walked back, facing the other way
                    _trail.Add(new Crumb
                    {
                        position = step.position, rotation = step.rotation * round, crouch = step.crouch, air = step.air,
                        arc = head.arc + (step.position - head.position).magnitude,
                        time = time,
                    });
                }
            }

            Add(member.transform.position, member.transform.rotation, false, 0f);
            member.arc = Head;
            member.aside = false;
        }

        /// <summary>
        /// The trail becomes where the party stands: a few steps behind the last of them where that is clear, then each one where
        /// it is and which way it faces, and the leader at the head.
        /// </summary>
        public void Regroup()
        {
            _trail.Clear();
            if (Selected == null) return;

            var still = new List<PartyMember>();
            foreach (var member in members)
                if (member != null && member != Selected && Joined(member) && member.gameObject.activeInHierarchy)
                    still.Add(member);

            // The farthest from the one it will follow comes first on the trail, the nearest last.
            var lead = Selected.transform.position;
            // Descending distance: the farthest follower goes first on the trail, at the lowest
            // arc.
            still.Sort((a, b) => ((b.transform.position - lead).sqrMagnitude).CompareTo((a.transform.position - lead).sqrMagnitude));

            if (still.Count > 0)
            {
                var first = still[0].transform;
                float lift = still[0].controller != null ? still[0].controller.rideHeight : 0.5f;

                var point = first.position;
                var way = new List<Vector3>();
                for (int i = 0; i < 4; i++)
                {
                    var behind = point - first.forward * 1.5f;
                    // Up to four 1.5 steps behind the farthest one, stopping at the first that is
                    // not clear.
                    if (!ClearWay(still[0], point, behind, first.up, lift)) break;
                    way.Add(behind);
                    point = behind;
                }
                // Added in reverse so the farthest point has the lowest arc.
                for (int i = way.Count - 1; i >= 0; i--) Add(way[i], first.rotation, false, 0f);
            }

            // Each stands where it is.
            foreach (var member in still)
            {
                Add(member.transform.position, member.transform.rotation, false, 0f);
                member.arc = Head;
                member.turnedBack = false;
                member.aside = false;
                member.side = 0f;
            }

            Add(Selected.transform.position, Selected.transform.rotation, false, 0f);
            Selected.arc = Head;
            Selected.aside = false;
        }

        /// <summary>
        /// Somebody put back in the party is not walked back along the route: it comes back where it is.
        ///
        /// It is filed at the nearest recent spot on the trail it can walk to straight (see <see cref="ClearWay"/>), else at the
        /// nearest spot of all, and walks there from where it stands.
        /// </summary>
        void Rejoin(PartyMember member)
        {
            member.turnedBack = false;
            member.aside = false;
            member.side = 0f;
            if (_trail.Count == 0) return;

            Vector3 here = member.transform.position;
            Vector3 up = member.transform.up;

            int best = -1;
            float bestDist = float.MaxValue;
            float lift = member.controller != null ? member.controller.rideHeight : 0.5f;

            // Scans from the head back and counts only candidates that pass the cheap tests, at
            // most 8. These tests are: on the ground, within across, on a surface within about 20°
            // of its own up, and no more than 0.3 apart in height. The first one with a clear way
            // wins, so the most recent reachable spot is taken, not the nearest.
            for (int i = _trail.Count - 1, looked = 0; i >= 0 && looked < 8; i--)
            {
                var crumb = _trail[i];
                var toCrumb = crumb.position - here;
                if (crumb.air || toCrumb.sqrMagnitude > across * across) continue;
                if (Vector3.Dot(crumb.rotation * Vector3.up, up) < 0.94f) continue;
                if (Mathf.Abs(Vector3.Dot(toCrumb, up)) > 0.3f) continue;

                looked++;
                if (!ClearWay(member, here, crumb.position, up, lift)) continue;

                best = i;
                bestDist = toCrumb.sqrMagnitude;
                break;
            }

            // Nothing clear back along the trail: the nearest spot of all.
            if (best < 0) { best = Nearest(here); bestDist = (_trail[best].position - here).sqrMagnitude; }

            float gap = Mathf.Sqrt(bestDist);
            member.arc = _trail[best].arc;
            if (gap < 0.05f) return;

            // Walks to the place on the trail straight from where it stands.
            member.aside = true;
            member.asideFrom = here;
            member.asideFacing = member.transform.rotation;
            member.asideArc = _trail[best].arc;
            // The arc is set back by the straight distance. Where then measures the walk from
            // asideFrom on the same scale. For example, asideArc 50 and gap 3 start it at 47, and
            // at 48.5 it is halfway across.
            member.arc = member.asideArc - gap;
        }

        int Nearest(Vector3 here)
        {
            int best = 0;
            float bestDist = float.MaxValue;
            for (int i = 0; i < _trail.Count; i++)
            {
                if (_trail[i].air) continue;
                float dist = (_trail[i].position - here).sqrMagnitude;
                // > rather than >= lets a later crumb win a tie.
                if (dist > bestDist) continue;
                bestDist = dist;
                best = i;
            }
            return best;
        }

        /// <summary>
        /// The least arc <paramref name="member"/> may be at: the start of the trail, or, walking to the trail from off it, the
        /// start of that walk.
        /// </summary>
        float Least(PartyMember member)
        {
            float start = _trail[0].arc;
            if (!member.aside) return start;
            // The start of the aside walk: asideArc less the straight distance to that crumb, the
            // arc at which Where puts it back at asideFrom.
            return member.asideArc - (At(member.asideArc).position - member.asideFrom).magnitude;
        }

        Crumb Where(PartyMember member, float arc)
        {
            if (!member.aside || arc >= member.asideArc) return At(arc);

            var target = At(member.asideArc);
            var to = target.position - member.asideFrom;
            float span = to.magnitude;
            // t runs 0 to 1 over the straight walk. For example, 1.5 short of asideArc on a 3-unit
            // walk gives t = 0.5.
            float t = span > 1e-3f ? Mathf.Clamp01(1f - (member.asideArc - arc) / span) : 1f;

            // Facing the way it walks, and turning to the trail's way over the last quarter of the walk.
            var up = member.asideFacing * Vector3.up;
            var flat = Vector3.ProjectOnPlane(to, up);
            var walking = flat.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(flat.normalized, up) : member.asideFacing;
            // InverseLerp(0.75, 1, t) leaves the facing on the walking direction until three
            // quarters of the way, then turns it to the trail's way.
            var facing = t <= 1e-4f ? member.asideFacing : Quaternion.Slerp(walking, target.rotation, Mathf.InverseLerp(0.75f, 1f, t));

            return new Crumb
            {
                position = Vector3.Lerp(member.asideFrom, target.position, t),
                rotation = facing,
                arc = arc,
                time = target.time,
                crouch = target.crouch * t,
                air = false,
            };
        }

        /// <summary>
        /// Binary search for the last crumb whose arc is at or below the given arc; arcs along the
        /// trail must never decrease. The mid rounds up so that lo = mid always moves. An arc below
        /// the first crumb gives 0.
        /// </summary>
        int IndexOf(float arc)
        {
            int lo = 0, hi = _trail.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (_trail[mid].arc <= arc) lo = mid; else hi = mid - 1;
            }
            return lo;
        }

        Crumb At(float arc)
        {
            if (_trail.Count == 0) return default;
            int i = IndexOf(arc);
            var a = _trail[i];
            if (i + 1 >= _trail.Count || arc <= a.arc) return a;

            var b = _trail[i + 1];
            // The 0.0001 floor keeps two crumbs at the same arc from dividing by zero.
            float t = Mathf.Clamp01((arc - a.arc) / Mathf.Max(b.arc - a.arc, 0.0001f));
            return new Crumb
            {
                position = Vector3.Lerp(a.position, b.position, t),
                rotation = Quaternion.Slerp(a.rotation, b.rotation, t),
                arc = arc,
                time = Mathf.Lerp(a.time, b.time, t),
                crouch = Mathf.Lerp(a.crouch, b.crouch, t),
                air = a.air || b.air,
            };
        }

        void Follow(float dt)
        {
            if (_trail.Count == 0) return;
            var leader = Selected;
            // Crumbs are laid only every 0.22 or so, so the head is stretched by the leader's
            // distance past the last crumb.
            float head = Head + (leader.transform.position - _trail[_trail.Count - 1].position).magnitude;

            // The whole line, walked together: each follower is put on the route a gap behind the one in front of it.
            float row = 0f;
            _order.Clear();
            foreach (var member in members)
            {
                if (member == null || member == Selected || !Joined(member) || !member.gameObject.activeInHierarchy) continue;
                if (member.Job != null || member.Scripted) continue;       // not following
                int at = _order.Count;
                while (at > 0 && _order[at - 1].arc < member.arc - 0.05f) at--;
                _order.Insert(at, member);
            }

            for (int i = 0; i < _order.Count; i++)
            {
                var member = _order[i];
                // In this loop, leader is the one in front of this member, reassigned at the end
                // of each pass; row adds up the gaps from the real leader back.
                float gap = leader.behind + member.ahead + spacing;
                row += gap;

                // Beside the trail, the one behind keeps a shorter distance along it: at the flank, not at the tail.
                float wanted = Selected.halfWidth + member.halfWidth + sideRoom;
                // The along-trail distance while at the flank, growing 0.9 per place in the line.
                // For example, with behind and ahead 0.5 and spacing 0.7, the first follower gets
                // (0.5 + 0.5 + 0.7) * 0.7 = 1.19.
                float flankAlong = (Selected.behind + member.ahead + spacing) * flank + i * 0.9f;
                float t = Mathf.Clamp01(Mathf.Abs(member.side) / wanted);
                // Smoothstep of how far out to the side it is, so the change from behind to flank
                // eases in and out.
                t *= t * (3f - 2f * t);
                float want = Mathf.Lerp(row, Mathf.Min(row, flankAlong), t);
                // The gap measured straight to the one in front is the diagonal of that distance
                // and the side offset, but never more than the on-trail gap. For example, 1.19
                // along and 1.45 across gives 1.88, capped at 1.7.
                float gapAt = Mathf.Lerp(gap, Mathf.Min(gap, Mathf.Sqrt(flankAlong * flankAlong + wanted * wanted)), t);

                // Never backed into the one behind it.
                var behindThem = i + 1 < _order.Count ? _order[i + 1] : null;
                // The one behind has already been placed at its arc from last frame; this member
                // may not go below that arc plus the two bodies' lengths between them.
                float floor = behindThem != null ? behindThem.arc + behindThem.ahead + member.behind : float.MinValue;
                Step(member, leader, gapAt, head - want, dt, Side(member), wanted, floor, i);
                leader = member;
            }
        }

        float Side(PartyMember member)
        {
            int seen = 0;
            foreach (var other in members)
            {
                if (other == member) break;
                if (other != null && other != Selected && Joined(other)) seen++;
            }
            return (seen % 2 == 0) ? 1f : -1f;
        }

        // ---- walking one of them --------------------------------------------------------------

        /// <summary>Where along the trail, from where it is, the room beside it is checked.</summary>
        static readonly float[] Looks = { -0.9f, 0f, 0.9f, 1.8f, 2.7f };

        /// <summary>
        /// Whether <paramref name="member"/>'s body can go straight from <paramref name="from"/> to <paramref name="to"/>: nothing in
        /// the way at its height, and ground under it along the way.
        /// </summary>
        static bool ClearWay(PartyMember member, Vector3 from, Vector3 to, Vector3 up, float lift)
        {
            // Radius example: halfWidth 0.4 and lift 0.5 give min(0.3, 0.4) = 0.3. The cast is at
            // ride height, so it reads the body, not the ground.
            float r = Mathf.Min(member.halfWidth * 0.75f, lift - 0.1f);
            Vector3 along = to - from;
            float far = along.magnitude;
            if (far < 0.01f) return true;

            if (Physics.SphereCast(from + up * lift, r, along / far, out var hit, far, ~0, QueryTriggerInteraction.Ignore))
                return false;

            // Ground all along the way, not only at the ends.
            for (float t = 0.2f; t < 1f; t += 0.2f)
                if (!Stands(from + along * t + up * lift, up, lift)) return false;

            return true;
        }

        /// <summary>
        /// Whether there is level ground about <paramref name="lift"/> below <paramref name="from"/>, and not a creature.
        /// </summary>
        static bool Stands(Vector3 from, Vector3 up, float lift)
        {
            // The ray reaches 0.3 below ride height and the hit must land within CrumbEvery of it.
            // For example, with lift 0.5, hits between 0.28 and 0.72 count. The normal must be
            // within about 21° of up, and a creature is not ground.
            return Physics.Raycast(from, -up, out var hit, lift + 0.3f, ~0, QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.distance - lift) < CrumbEvery
                && Vector3.Dot(hit.normal, up) > 0.93f && hit.collider.GetComponentInParent<Creature>() == null;
        }

        /// <summary>
        /// <paramref name="want"/> is distance along the trail the follower should be at. It catches up when it is behind, makes
        /// room when the one ahead comes at it, and keeps beside the trail where there is room. <paramref name="floor"/> is where the
        /// one behind it is, which it is never backed into.
        /// </summary>
        void Step(PartyMember member, PartyMember front, float gap, float want, float dt, float sign, float full, float floor, int rank)
        {
            // Walking onto the trail from off it ends where it gets there.
            if (member.aside && (member.arc >= member.asideArc || member.asideArc < _trail[0].arc)) member.aside = false;

            member.arc = Mathf.Clamp(member.arc, Least(member), Head);
            // pressedBy is cleared here and set only by MakeRoom. Followers are stepped front to
            // back, so the one behind reads this frame's value.
            member.pressedBy = 0f;

            var where = Where(member, member.arc);
            var body = member.transform;
            var offset = body.position - front.transform.position;
            float dist = offset.magnitude;

            if (where.air)
            {
                int i = IndexOf(member.arc);
                // In the air it moves at the pace the leader took that stretch, clamped to 3–40 a
                // second, with 6 past the last crumb. The time floor of 0.005 keeps the division
                // bounded.
                float sped = i + 1 < _trail.Count ? (_trail[i + 1].arc - _trail[i].arc)
                    / Mathf.Max(_trail[i + 1].time - _trail[i].time, 0.005f) : 6f;
                member.arc = Mathf.Min(Head, member.arc + Mathf.Clamp(sped, 3f, 40f) * dt);
            }
            else
            {
                Shortcut(member, body);
                var ahead = front.Velocity;
                // Hurried means the one in front moves faster than 0.5 a second, heads within
                // about 70° of straight at this one, and is closer than 0.8 of the gap.
                bool hurried = dist < gap * 0.8f && ahead.sqrMagnitude > 0.25f && dist > 0.001f
                    && Vector3.Dot(ahead.normalized, offset / dist) > 0.35f;
                // Too close to the one ahead: dropping back to keep the gap.
                bool crowding = !hurried && dist < gap * 0.6f;
                // Pressing passes back only between followers; the player's own walking never
                // presses anyone.
                bool pressed = !hurried && !crowding && front != Selected && front.pressedBy > 0f;
                float was = member.arc;

                if (hurried)
                    MakeRoom(member, front, ahead.magnitude, dt, floor);
                else if (crowding)
                    MakeRoom(member, front, 1.2f, dt, floor);
                else if (pressed)
                    MakeRoom(member, front, front.pressedBy, dt, floor);
                else if (member.arc < want - 0.02f && dist > gap * 0.92f)
                {
                    member.turnedBack = false;
                    // Before a jump it stops at its foot, unless where it wants to be is already past its top.
                    float upTo = want;
                    int atCrumb = IndexOf(member.arc);
                    if (atCrumb + 1 < _trail.Count && _trail[atCrumb + 1].air)
                    {
                        int top = atCrumb + 1;
                        while (top < _trail.Count - 1 && _trail[top].air) top++;
                        // top ends at the first crumb after the air run, or the last crumb. Unless
                        // want is past it, the follower holds at the crumb before the air run, so
                        // it never stops partway through a jump.
                        upTo = want >= _trail[top].arc ? Mathf.Max(want, _trail[atCrumb + 1].arc + 0.01f) : Mathf.Min(want, _trail[atCrumb].arc);
                    }
                    // Faster the further behind it is.
                    float sped = Mathf.Clamp((want - member.arc) * 3f, 0.8f, followTop);
                    if (want - member.arc > 120f) sped *= 3f;   // a whole route behind: back over it at speed
                    member.arc = Mathf.Min(upTo, member.arc + sped * dt);
                }
                // Could not make room along the trail: it steps aside for a moment instead.
                if ((hurried || crowding) && member.arc == was) member.dodgeUntil = Time.time + 0.6f;
            }

            if (member.aside && member.arc >= member.asideArc) member.aside = false;
            where = Where(member, member.arc);

            // Beside the trail where there is room, on its own side, or on the other side while dodging.
            float sideWanted = member.aside ? 0f : SideRoom(member, sign, full, false) * sign;
            bool dodging = !member.aside && !where.air && Time.time < member.dodgeUntil;
            if (dodging && sideWanted == 0f)
                sideWanted = SideRoom(member, -sign, full, true) * -sign;
            // In the air the side offset may shrink but not grow.
            if (where.air && Mathf.Abs(sideWanted) > Mathf.Abs(member.side))
                sideWanted = member.side;

            // Quicker to get back onto the line than to set off off it.
            member.side = Mathf.MoveTowards(member.side, sideWanted,
                (Mathf.Abs(sideWanted) < Mathf.Abs(member.side) ? 7f : dodging ? 6f : WaitPace) * dt);

            var target = where.position + where.rotation * Vector3.right * member.side;

            // never inside something in the world
            if (!where.air)
                target += KeepClear(member, target, where.rotation);

            // not inside somebody ahead of it in the line
            if (!where.air)
                target += KeepOutOfParty(member, rank, target, where.rotation);

            // Walked toward the target at its top speed, unless it is so far that it is put there.
            var pos = body.position;
            float push = (target - pos).magnitude;
            // Farther than 30 units it is put straight on the target; otherwise it moves at 1.35
            // times followTop, 14.85 at the default.
            var toward = push > 30f ? target : Vector3.MoveTowards(pos, target, followTop * 1.35f * dt);
            // Checked again at the place it actually reaches this frame, which can fall short of
            // the target.
            if (!where.air && push <= 30f) toward += KeepOutOfParty(member, rank, toward, body.rotation);

            // Facing the way it is walking, or the trail's way (turned round while backing off) when hardly moving.
            var facing = member.turnedBack ? where.rotation * Quaternion.Euler(0f, 180f, 0f) : where.rotation;
            var up = where.rotation * Vector3.up;
            var flat = Vector3.ProjectOnPlane(toward - pos, up);
            // 0.81 dt² means faster than 0.9 a second; slower, it faces the trail's way.
            if (!where.air && flat.sqrMagnitude > 0.81f * dt * dt)
                facing = Quaternion.LookRotation(flat.normalized, up);

            body.SetPositionAndRotation(toward, Quaternion.RotateTowards(body.rotation, facing, 460f * dt));
            member.Velocity = (toward - pos) / dt;
            member.Airborne = where.air;
            member.Crouch = Mathf.MoveTowards(member.Crouch, where.crouch, dt / 0.15f);

            if (member.controller != null && !member.controller.enabled)
                member.controller.Led(member.Velocity, member.Crouch, where.air);
        }

        /// <summary>
        /// Moves a follower along the trail away from the one ahead of it: back, where that takes it further from it and the one
        /// behind leaves room, else forward. Where the one behind is in the way, it is asked to back off too.
        /// </summary>
        void MakeRoom(PartyMember member, PartyMember front, float speed, float dt, float floor)
        {
            var them = front.transform.position;
            float least = Least(member);
            float lowest = Mathf.Max(least, floor);
            float now = (Where(member, member.arc).position - them).sqrMagnitude;
            float step = Mathf.Min(speed + 0.4f, followTop) * dt;
            // Half a unit each way is probed. Backing is bounded by the floor and Least, going on
            // by Head. A probe is taken only if it ends at least 0.01 (squared) further from the
            // one in front.
            float back = Mathf.Max(lowest, member.arc - 0.5f);
            float on = Mathf.Min(Head, member.arc + 0.5f);
            float behind = Mathf.Max(least, member.arc - 0.5f);

            // the one behind is in the way of backing off: it is pressed to back off as well
            if (floor > least && member.arc - 0.5f < floor && behind < member.arc - 0.001f && !Where(member, behind).air
                && (Where(member, behind).position - them).sqrMagnitude > now + 0.01f)
                member.pressedBy = Mathf.Max(speed, 1.2f);

            if (back < member.arc - 0.001f && !Where(member, back).air
                && (Where(member, back).position - them).sqrMagnitude > now + 0.01f)
            {
                member.arc = Mathf.Max(lowest, member.arc - step);
                member.turnedBack = true;
                return;
            }

            if (!Where(member, on).air && (Where(member, on).position - them).sqrMagnitude > now + 0.01f)
            {
                member.arc = Mathf.Min(Head, member.arc + step);
                member.turnedBack = false;
            }
        }

        /// <summary>
        /// Where the trail further on comes back close to where this one is, it skips ahead to there rather than walking the
        /// long way round.
        /// </summary>
        void Shortcut(PartyMember member, Transform body)
        {
            Vector3 here = member.aside ? body.position : At(member.arc).position;
            Vector3 up = body.up;

            // From the head of the trail back.
            for (int i = _trail.Count - 1; i >= 0; i--)
            {
                var crumb = _trail[i];
                float along = crumb.arc - member.arc;
                if (along < 2.5f) return;
                if (member.aside && crumb.arc < member.asideArc) return;    // already walking to a place further on
                if (crumb.air) continue;

                float across = (crumb.position - here).magnitude;
                // A skip needs a crumb within Near (1.1) and a way round at least 3 times as long
                // plus 2.5. For example, 1 unit across needs 5.5 along.
                if (across > Near || along < 3f * across + 2.5f) continue; // only close by, and much nearer than the way round
                if (Vector3.Dot(crumb.rotation * Vector3.up, up) < 0.6f) continue;

                // Where the trail there runs the opposite way, the side is flipped so it stays on
                // the same side in the world.
                if (!member.aside && Vector3.Dot(crumb.rotation * Vector3.right, At(member.arc).rotation * Vector3.right) < 0f)
                    member.side = -member.side;
                member.arc = crumb.arc;
                member.aside = false;
                return;
            }

            // Nothing close enough: a clear way straight across to the trail further on, looked for now and then.
            if (Time.time >= member.lookAcrossAt)
            {
                // The costly clear-way search runs at most every 0.3 seconds per member.
                member.lookAcrossAt = Time.time + 0.3f;
                Across(member, body);
            }
        }

        /// <summary>
        /// Looks along the trail further on for a spot within <see cref="across"/> that its own body can walk to straight, and
        /// walks there instead of the long way round.
        /// </summary>
        void Across(PartyMember member, Transform body)
        {
            Vector3 here = body.position;
            Vector3 up = body.up;
            float lift = member.controller != null ? member.controller.rideHeight : 0.5f;

            for (int i = _trail.Count - 1, looked = 0; i >= 0 && looked < 6; i--)
            {
                var crumb = _trail[i];

                float along = crumb.arc - member.arc;
                if (along < 4f) return;
                if (member.aside && crumb.arc < member.asideArc) return;
                if (crumb.air) continue;
                if (Vector3.Dot(crumb.rotation * Vector3.up, up) < 0.94f) continue;   // not a wall it was walked up

                Vector3 there = crumb.position - here;
                float dist = there.magnitude;
                if (dist > across) continue;
                // A straight walk must save a lot: 5 units across needs the way round to be at
                // least 14.
                if (along < 2.2f * dist + 3f) continue;                  // the way round is not much longer
                if (Mathf.Abs(Vector3.Dot(there, up)) > 0.3f) continue;  // not across to another floor

                looked++;
                if (!ClearWay(member, here, crumb.position, up, lift)) continue;

                member.aside = true;
                member.asideFrom = here;
                member.asideFacing = body.rotation;
                member.asideArc = crumb.arc;
                // Set back by the straight distance, as in Rejoin, so Where walks it in from
                // asideFrom.
                member.arc = crumb.arc - dist;
                member.side = 0f;
                member.turnedBack = false;
                return;
            }
        }

        /// <summary>
        /// How far beside the trail this one may walk on the side <paramref name="sign"/>: <paramref name="full"/> where along the
        /// trail around it there is nothing in the way, nothing at the place, ground under it and nobody standing there; else none.
        /// </summary>
        float SideRoom(PartyMember member, float sign, float full, bool dodge = false)
        {
            // A failed look blocks side walking for 0.45 seconds, so a member at the edge of room
            // does not flicker in and out. A dodge neither reads nor sets this.
            if (!dodge && Time.time < member.noRoomUntil) return 0f;     // there was none a moment ago

            float start = Least(member);

            float half = member.halfWidth;
            float lift = member.controller != null ? member.controller.rideHeight : 0.5f;
            float r = Mathf.Min(half * 0.75f, lift - 0.1f);

            foreach (float look in Looks)
            {
                float arc = Mathf.Clamp(member.arc + look, start, Head);
                int i = IndexOf(arc);
                Crumb place;

                // A look that lands on an air stretch is checked at the nearest ground crumb in
                // the direction of the look. If none lies that way it is passed over.
                if (_trail[i].air || (i + 1 < _trail.Count && _trail[i + 1].air && arc > _trail[i].arc))
                {
                    // a spot in the air is checked from the nearest spot on the ground
                    int step = look < 0f ? -1 : 1;
                    while (i > 0 && i < _trail.Count - 1 && _trail[i].air) i += step;
                    if (_trail[i].air) continue;
                    place = _trail[i];
                }
                else place = At(arc);

                var up = place.rotation * Vector3.up;
                var right = place.rotation * Vector3.right * sign;
                var ahead = place.rotation * Vector3.forward;
                var from = place.position + up * lift;
                var to = from + right * full;

                string reason = null;
                // The cast runs out to the far side of the body at the side spot plus 0.15, at
                // ride height.
                if (Physics.SphereCast(from, r, right, out var hit, full + half - r + 0.15f, ~0, QueryTriggerInteraction.Ignore))
                    reason = "in the way: " + hit.collider.name;
                else if (Physics.OverlapCapsuleNonAlloc(to - ahead * Mathf.Max(member.behind - r, 0f),
                    to + ahead * Mathf.Max(member.ahead - r, 0f), r, _touching, ~0, QueryTriggerInteraction.Ignore) > 0)
                    reason = "at the place: " + _touching[0].name;
                else if (!Stands(to, up, lift) || !Stands(from + right * (full + half * 0.7f), up, lift)
                         || !Stands(to + ahead * member.ahead * 0.7f, up, lift) || !Stands(to - ahead * member.behind * 0.7f, up, lift))
                    reason = "no ground";
                else if (look == 0f)
                    reason = Crowding(member, to - up * lift, ahead);

                if (reason != null)
                {
                    if (dodge) return 0f;
                    member.noRoomUntil = Time.time + 0.45f;
                    member.noRoom = reason + " (" + look.ToString("0.0") + ")";
                    return 0f;
                }
            }

            if (!dodge) member.noRoom = "";
            return full;
        }

        /// <summary>
        /// Somebody else in the party standing where this one would stand, at its front, middle or back.
        /// </summary>
        string Crowding(PartyMember member, Vector3 there, Vector3 ahead)
        {
            foreach (var other in members)
            {
                if (other == null || other == member || !Joined(other) || !other.gameObject.activeInHierarchy) continue;
                var body = other.transform;
                var from = body.position - body.forward * other.behind;
                var line = body.forward * (other.ahead + other.behind);
                float clear = (member.halfWidth + other.halfWidth) * 0.9f;

                for (int s = -1; s <= 1; s++)
                {
                    Vector3 front = there + ahead * (s > 0 ? member.ahead * 0.7f : s < 0 ? -member.behind * 0.7f : 0f);
                    // Nearest point on the other's spine, from its tail to its nose. Three points
                    // along this one are tested against 0.9 of the two half-widths added.
                    float t = Mathf.Clamp01(Vector3.Dot(front - from, line) / Mathf.Max(line.sqrMagnitude, 1e-4f));
                    if ((front - (from + line * t)).sqrMagnitude < clear * clear) return "beside " + other.id;
                }
            }
            return null;
        }

        // ---- staying out of things ------------------------------------------------------------

        /// <summary>
        /// Backs off enough that a body standing here is not inside another creature.
        ///
        /// The body is a capsule from ahead to behind it; only the simple colliders of creatures outside the party are avoided.
        /// </summary>
        Vector3 KeepClear(PartyMember member, Vector3 at, Quaternion facing)
        {
            float lift = member.controller != null ? member.controller.rideHeight : 0.5f;
            // At least 0.2 wide, whatever the member's size.
            float r = Mathf.Max(0.2f, Mathf.Min(member.halfWidth * 0.8f, lift + 0.1f));

            Vector3 up = facing * Vector3.up;
            Vector3 ahead = facing * Vector3.forward;
            Vector3 centre = at + up * lift;
            Vector3 toward = centre + ahead * Mathf.Max(0f, member.ahead - r);
            Vector3 away = centre - ahead * Mathf.Max(0f, member.behind - r);

            int n = Physics.OverlapCapsuleNonAlloc(toward, away, r, _touching, ~0, QueryTriggerInteraction.Ignore);
            Vector3 push = Vector3.zero;

            for (int i = 0; i < n; i++)
            {
                var other = _touching[i];
                if (other == null) continue;

                // Mesh and terrain colliders are never pushed out of here.
                if (other is not CapsuleCollider && other is not SphereCollider && other is not BoxCollider) continue;

                var creature = other.GetComponentInParent<Creature>();
                if (creature == null || creature.GetComponent<PartyMember>() != null) continue;   // only creatures outside the party

                // The way out of it for whichever part of the body is in it.
                foreach (var part in new[] { toward, centre, away })
                {
                    var nearest = other.ClosestPoint(part);
                    var gap = part - nearest;
                    float gapDist = gap.magnitude;
                    if (gapDist >= r) continue;

                    if (gapDist < 1e-3f) gap = part - other.bounds.center;        // dead centre of something: out from its middle
                    // Pushed along the ground only, never up or down.
                    gap = Vector3.ProjectOnPlane(gap, up);
                    // Straight into or out of something along the facing leaves no sideways
                    // direction, so it backs straight off.
                    if (gap.sqrMagnitude < 1e-6f) gap = -ahead;          // gone into dead ahead or dead behind
                    var way = gap.normalized * (r - gapDist);
                    // The largest single push is kept, not the sum, so two overlaps never add up
                    // to a double step.
                    if (way.sqrMagnitude > push.sqrMagnitude) push = way;
                }
            }
            return push;
        }

        /// <summary>
        /// Backs off enough that the body is not inside anyone ahead of it in the line, or any other walker.
        /// </summary>
        Vector3 KeepOutOfParty(PartyMember member, int rank, Vector3 at, Quaternion facing)
        {
            Vector3 up = facing * Vector3.up;
            var push = Vector3.zero;

            // Out of the deepest overlap each time, over as many steps as it takes.
            for (int iteration = 0; iteration < 5; iteration++)
            {
                int own = member.Body(at + push, facing, _ownParts);
                float deepest = 0.002f;
                var wayOut = Vector3.zero;

                void OutOf(int theirs, Vector3 them)
                {
                    // Which way it is from them, as the way out.
                    var wayIn = Vector3.ProjectOnPlane(member.transform.position - them, up);

                    for (int o = 0; o < own; o++)
                        for (int t = 0; t < theirs; t++)
                        {
                            // Each pass takes only the single deepest overlap, up to five passes;
                            // overlaps under 0.002 are ignored.
                            float overlap = _ownParts[o].Into(_theirParts[t], PartyMember.Legroom, out var apart);
                            if (overlap <= deepest) continue;

                            var way = Vector3.ProjectOnPlane(apart, up);
                            float length = way.magnitude;

                            if (length < 0.3f) { way = Vector3.ProjectOnPlane(at + push - them, up); length = 1f; }
                            // A way out that points back across the other body is replaced by the
                            // way it stands from them now, so it is never pushed through them.
                            if (wayIn.sqrMagnitude > 0.01f
                                && (way.sqrMagnitude < 1e-4f || Vector3.Dot(way, wayIn) < 0f)) { way = wayIn; length = 1f; }
                            if (way.sqrMagnitude < 1e-4f) continue;

                            deepest = overlap;
                            wayOut = way.normalized * ((overlap + 0.02f) / length);
                        }
                }

                foreach (var other in members)
                {
                    // IndexOf gives -1 for anyone outside _order (the leader, one with a job or
                    // script), so they are always avoided; of the followers, only those ahead in
                    // the line are.
                    if (other == null || other == member || !Joined(other) || !other.gameObject.activeInHierarchy || _order.IndexOf(other) > rank) continue;
                    var body = other.transform;
                    OutOf(other.Body(body.position, body.rotation, _theirParts), body.position);
                }
                foreach (var walker in Walkers)
                    if (walker != null && walker.Here) OutOf(walker.Body(_theirParts), walker.transform.position);

                if (wayOut == Vector3.zero) break;         // clear of everyone
                push += wayOut;
            }
            if (push == Vector3.zero) return push;

            // The push is taken only where the body can go there and stand.
            float lift = member.controller != null ? member.controller.rideHeight : 0.5f;
            var by = at + push;
            // The whole push is dropped unless the body can walk there straight and stand at the
            // end.
            return ClearWay(member, at, by, up, lift) && Stands(by + up * lift, up, lift) ? push : Vector3.zero;
        }

        /// <summary>
        /// Puts somebody at a place, through its controller where that is running, and at rest.
        /// </summary>
        public void Place(PartyMember member, Vector3 position, Quaternion rotation)
        {
            if (member == null) return;
            if (member.controller != null && member.controller.enabled)
                member.controller.Teleport(position, rotation);
            else
            {
                member.transform.SetPositionAndRotation(position, rotation);
                if (member.controller != null) member.controller.Led(Vector3.zero, 0f, false);
            }

            if (member.legs != null) member.legs.PoseAtRest();
            member.Velocity = Vector3.zero;
            member.Airborne = false;
            member.stoodKnown = false;
            Physics.SyncTransforms();     // so the next query sees it where it is now
        }

        /// <summary>
        /// Walked somewhere in a straight line at <paramref name="speed"/>, turning to the way it goes or to <paramref name="facing"/>.
        /// <paramref name="ducked"/> is the crouch it walks with.
        /// </summary>
        public IEnumerator Walk(PartyMember member, Vector3 to, float speed, float ducked = 0f, Quaternion? facing = null)
        {
            var body = member.transform;

            while (true)
            {
                var offset = to - body.position;
                float far = offset.magnitude;
                float step = speed * Time.deltaTime;

                // Walk flattens against world up, not the body's.
                var heading = Vector3.ProjectOnPlane(offset, Vector3.up);
                var want = facing ?? (heading.sqrMagnitude > 4e-4f ? Quaternion.LookRotation(heading.normalized, Vector3.up) : body.rotation);
                body.rotation = Quaternion.RotateTowards(body.rotation, want, 260f * Time.deltaTime);

                if (far <= step)
                {
                    body.position = to;
                    if (member.controller != null) member.controller.Led(Vector3.zero, ducked, false);
                    yield break;
                }

                var leg = offset / far * step;
                body.position += leg;
                // The floor keeps a zero-time frame from dividing by zero.
                if (member.controller != null) member.controller.Led(leg / Mathf.Max(Time.deltaTime, 1e-4f), ducked, false);
                yield return null;
            }
        }

        /// <summary>Turned to face somewhere, at the speed a body is turned anywhere.</summary>
        public IEnumerator Turn(PartyMember member, Quaternion facing, float speed = 260f)
        {
            var body = member.transform;
            // Stops within 0.5° and snaps the rest.
            while (Quaternion.Angle(body.rotation, facing) > 0.5f)
            {
                body.rotation = Quaternion.RotateTowards(body.rotation, facing, speed * Time.deltaTime);
                if (member.controller != null) member.controller.Led(Vector3.zero, member.controller.Crouch, false);
                yield return null;
            }
            body.rotation = facing;
        }

        /// <summary>
        /// Pulls the camera back and tips it up for a look over the place, over <paramref name="seconds"/>;
        /// <see cref="OverviewDone"/> puts it back.
        /// </summary>
        public IEnumerator Overview(float pitch, float zoom, float seconds = 0.8f)
        {
            if (orbit == null) yield break;

            // The view before the first overview is kept, so several in a row still return to it.
            if (!_overview)
            {
                _keptPitch = orbit.VerticalAxis.Value;
                _keptZoom = orbit.RadialAxis.Value;
                _overview = true;
            }

            float fromPitch = orbit.VerticalAxis.Value;
            float fromZoom = orbit.RadialAxis.Value;
            // Max: an overview never lowers the pitch or pulls the camera closer than the kept
            // view.
            float toPitch = Mathf.Max(pitch, _keptPitch);
            float toZoom = Mathf.Max(zoom, _keptZoom);

            float t = 0f;
            while (t < 1f)
            {
                float e = t * t * (3f - 2f * t);
                orbit.VerticalAxis.Value = Mathf.Lerp(fromPitch, toPitch, e);
                orbit.RadialAxis.Value = Mathf.Lerp(fromZoom, toZoom, e);
                yield return null;
                t += Time.deltaTime / Mathf.Max(seconds, 0.01f);
            }

            orbit.VerticalAxis.Value = toPitch;
            orbit.RadialAxis.Value = toZoom;
        }

        public IEnumerator OverviewDone(float seconds = 0.8f)
        {
            if (orbit == null || !_overview) yield break;

            float fromPitch = orbit.VerticalAxis.Value;
            float fromZoom = orbit.RadialAxis.Value;

            float t = 0f;
            while (t < 1f)
            {
                float e = t * t * (3f - 2f * t);
                orbit.VerticalAxis.Value = Mathf.Lerp(fromPitch, _keptPitch, e);
                orbit.RadialAxis.Value = Mathf.Lerp(fromZoom, _keptZoom, e);
                yield return null;
                t += Time.deltaTime / Mathf.Max(seconds, 0.01f);
            }

            orbit.VerticalAxis.Value = _keptPitch;
            orbit.RadialAxis.Value = _keptZoom;
            _overview = false;
        }

        float _keptPitch;
        float _keptZoom;
        bool _overview;

        /// <summary>
        /// Which way someone at <paramref name="from"/> faces to face <paramref name="point"/>, flattened onto the ground,
        /// and kept as it already was for a point straight up or down.
        /// </summary>
        public static Quaternion Facing(Transform from, Vector3 point)
        {
            var way = Vector3.ProjectOnPlane(point - from.position, Vector3.up);
            return way.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(way.normalized, Vector3.up) : from.rotation;
        }

        // ---- putting them somewhere, and taking them back -------------------------------------

        /// <summary>
        /// The hint for changing who the player is, naming the keys or buttons bound to it.
        /// </summary>
        public static string HowToBe(string withKeys, string withPad, string byPicture, string action, string usual)
        {
            if (Controls.Pad)
            {
                string back = Bindings.Label("PrevFriend", "<Gamepad>/leftShoulder");
                string next = Bindings.Label("NextFriend", "<Gamepad>/rightShoulder");
                // withPad takes {0} back and {1} next; withKeys {0} the action key and {1} the ant
                // key; byPicture {0}. An empty label means no binding and falls through.
                if (back.Length > 0 && next.Length > 0) return string.Format(withPad, back, next);
                if (back.Length > 0 || next.Length > 0) return string.Format("{0} changes who you are", back.Length > 0 ? back : next);
            }

            string key = Bindings.Label(action, usual);
            string ant = Bindings.Label("SelectAnt", "<Keyboard>/1");
            if (key.Length > 0 && ant.Length > 0) return string.Format(withKeys, key, ant);

            string portraits = Bindings.Label("Portraits", "<Keyboard>/alt");
            if (portraits.Length > 0) return string.Format(byPicture, portraits);
            return "Open the bag and click a picture to change who you are";
        }

        /// <summary>Who is where, for a save game.</summary>
        public SaveGame.PartyPlaces Capture()
        {
            // With nobody selected, "ant" is written.
            var places = new SaveGame.PartyPlaces { selected = Selected != null ? Selected.id : "ant" };
            var others = new List<SaveGame.Companion>();

            foreach (var member in members)
            {
                // The ant is saved apart, through AntPlace.
                if (member == null || member.IsAnt || !Joined(member)) continue;
                var at = member.transform.position;
                var facing = member.transform.rotation;

                if (member.Job != null) member.Job.SafePlace(member, out at, out facing);   // in a job's hands: where the job says is safe

                others.Add(new SaveGame.Companion { id = member.id, position = at, rotation = facing });
            }

            places.companions = others.ToArray();
            return places;
        }

        /// <summary>Where the ant is, for a save game.</summary>
        public void AntPlace(out Vector3 position, out Quaternion rotation)
        {
            // Members must not be empty; Ant is null otherwise.
            var ant = Ant;
            position = ant.transform.position;
            rotation = ant.transform.rotation;
            if (ant.Job != null) ant.Job.SafePlace(ant, out position, out rotation);
        }

        public void Restore(SaveGame.PartyPlaces places)
        {
            // Stop every camera job and lift the curtain, so nothing half-done stays on.
            StopAllCoroutines();
            _blinking = false;
            _radiusGlide = null;
            if (curtain != null) curtain.alpha = 0f;

            // Forces the first look, so Show runs and nobody is rejoined from old trail state.
            _joinedSeen = -1;
            SeeWhoJoined();

            var ant = Ant;
            int waiting = 0;

            foreach (var member in members)
            {
                if (member == null) continue;
                // Jobs are cleared here without LetGo or Drop being called.
                member.Job = null;
                member.Scripted = false;
                member.turnedBack = false;
                member.aside = false;
                member.side = 0f;
                member.noRoomUntil = 0f;
                member.stoodKnown = false;

                if (member.IsAnt || !Joined(member)) continue;

                // A companion goes where the save says it was; where the save has no place for it, it stands in a line
                // behind the ant.
                waiting++;
                var was = places != null && places.companions != null
                    ? Array.Find(places.companions, (each) => each != null && each.id == member.id) : null;

                if (was != null) member.transform.SetPositionAndRotation(was.position, was.rotation);
                else
                {
                    // With no saved place, companions stand 4.0, 6.4, 8.8 … behind the ant, in
                    // array order of the joined ones.
                    member.transform.SetPositionAndRotation(
                        ant.transform.position - ant.transform.forward * (WaitPace * waiting + 1.6f),
                        ant.transform.rotation
                    );
                }
            }

            // The save may name somebody else to be the player: the ant, where it names nobody who has joined.
            var selected = places != null ? Member(places.selected) : null;
            if (selected == null || !Joined(selected)) selected = ant;

            // The old leader is stopped too, since it may not be the one now selected.
            foreach (var member in members)
                if (member != null && member != selected) StopLeading(member);

            Selected = selected;
            StartLeading(selected);

            // Regroup's ray and sphere casts must see the restored positions.
            Physics.SyncTransforms();
            Regroup();
            Aim(selected, false);
            Changed?.Invoke();
        }
    }
}
