using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AntWorld
{
    /// <summary>
    /// The map, as it is opened: a sheet that slides down over the room, with pencil lines on it for everywhere the ant
    /// has been, the mark for where the ant is, and a dot for everything the ant has noted down as still to be done.
    ///
    /// The real work is the drawing (the map's shader): one texture holds which places of the room have been walked
    /// (the plan from MapMemory has it), and the sheet keeps a second, small texture of the marks found so far, so that
    /// the ones found since the map was last looked at get drawn onto it a few at a time as the map comes out. Before
    /// the map has ever been opened, it is as if all of them were already there: when the map opens, only the NEW
    /// finds are to be drawn on. The shader takes them as they are: it does not know about the sheet sliding or about
    /// rooms.
    ///
    /// Nothing about the game's rules (what has been done, which place is where) is decided here: the things to be done
    /// are asked of MapMemory, and nothing is put away or noted down by this.
    /// </summary>
    public class MapScreen : MonoBehaviour
    {
        // The shader's picture properties and parts, so that the sheet can hand it the room's picture and how far along
        // it is. Names are the same as in the shader asset.
        private static readonly int KnownPicture = Shader.PropertyToID("_Known");
        private static readonly int WalkedPicture = Shader.PropertyToID("_Walked");
        private static readonly int OwnersPicture = Shader.PropertyToID("_Owners");
        private static readonly int RoomNumber = Shader.PropertyToID("_Room");

        // How far from its place the sheet goes before it opens, in the sheet's own units (pixels on the screen, since
        // the sheet scales with the screen; it is easiest to say it in those).
        private const float Away = 1150f;

        public MapMemory memory;
        public AntController ant;
        [Header("The sheet")]
        public CanvasGroup group;
        [Tooltip("What darkens the game behind the sheet a little, so that the pencil is easy to read.")]
        public Graphic veil;
        [Tooltip("The paper with everything on it. It slides down from above the screen.")]
        public RectTransform sheet;
        [Tooltip("The pencil lines. Its material is the map's shader.")]
        public RawImage drawing;
        [Tooltip("The mark for where the ant is. It points up when the ant faces the top of the map.")]
        public RectTransform mark;
        [Tooltip("Where the name of the room is written.")]
        public TMP_Text title;
        [Tooltip("The map's own bubble: it brings back what a creature said last.")]
        public BubbleScreen bubbles;

        [Header("The creatures")]
        [Tooltip("The creatures that can be on the map, and for each its face on the sheet (a button) and the tick on it.")]
        public Creature[] creatures = System.Array.Empty<Creature>();
        public RectTransform[] faces = System.Array.Empty<RectTransform>();
        public Graphic[] ticks = System.Array.Empty<Graphic>();
        [Tooltip("For each face, the mark that says \"this one travels with the ant now\": not the tick, which says that somebody's trouble is over.")]
        public Graphic[] joined = System.Array.Empty<Graphic>();

        [Tooltip("Whether the dots are shown. Off for now: they are to come back as a hint the player asks for, and what gives the hint sets this. Only the showing is off: which places the ant has been near is noted and saved as before.")]
        public bool dotsShown;
        [Header("Things still to be done")]
        [Tooltip("Red dots. As many of them show as there are places the ant has been near and has not yet done anything at.")]
        public RectTransform[] dots = System.Array.Empty<RectTransform>();

        [Tooltip("{0} is the key that opens the map and puts it away, as the player has it (M, as the game comes).")]
        public string keysHintWith = "{0} puts the map away";
        [Tooltip("For a player with a game controller. {0} is the button that goes back.")]
        public string padHint = "{0} puts the map away";
        [Header("The line in the sheet's corner")]
        public TMP_Text hint;

        [Header("Timing (seconds)")]
        public float openTime = 0.35f;
        public float closeTime = 0.22f;
        [Tooltip("How dark the game behind the sheet gets (0 = not at all).")]
        [Range(0f, 1f)]
        public float veilStrength = 0.4f;
        [Tooltip("How long a newly found thing takes to be drawn in.")]
        public float drawInTime = 0.7f;
        [Tooltip("The pause before the next newly found thing starts. Many at once come quicker, so that all are there within a few seconds.")]
        public float drawInGap = 0.14f;

        /// <summary>Whether the map is up (or on its way up).</summary>
        public bool IsOpen { get; private set; }

        /// <summary>0 away, 1 open; the way in and out is driven from here.</summary>
        private float _progress;
        private Vector2 _home;

        private Material _material;
        // The sheet's own picture of the marks found in the room being looked at: one value (0 to 255) for each of the
        // 256 marks, sent to the shader as it is.
        private Texture2D _known;
        private byte[] _shown = new byte[256];
        // How far each mark of each plan has been drawn in so far (256 values a plan): what is known to be there but
        // not yet drawn is what gets drawn in on a new opening. Only plans that have been looked at or restored are kept here.
        private readonly Dictionary<MapMemory.Plan, byte[]> _shownOf = new Dictionary<MapMemory.Plan, byte[]>();
        // The plan the sheet is now looking at (the one the map memory currently says is the room's).
        private MapMemory.Plan _plan;
        // The picture of the places the ant has walked in this plan, sent to the shader as it is, at the plan's own size.
        private Texture2D _walked;
        private int _changesSeen = -1;
        // The places found while the sheet was there, drawn on to the map a few at a time, as [where, when to start]
        // (the time being when its turn comes). _drawFrom is the time the first of them is to start, so that they wait
        // for the map to be down before they appear.
        private readonly List<int> _waiting = new List<int>();
        private readonly List<float> _started = new List<float>();
        private float _drawFrom = -1f;
        private float _gap;
        private float _heading;
        // The face whose bubble is shown (this one again puts the bubble away); -1 if none.
        private int _asked = -1;
        private readonly List<Vector3> _toDo = new List<Vector3>();

        private void Awake()
        {
            _home = sheet.anchoredPosition;
            // The material is copied so that the pictures and room number set on it below belong
            // to this sheet alone, and the shared material asset is left as it was.
            _material = new Material(drawing.material);
            drawing.material = _material;
            // One pixel for each of the 256 marks. Point filtering keeps a mark from picking up
            // its neighbour's value, and linear keeps each byte as it is, with no colour-space
            // change on the way to the shader.
            _known = new Texture2D(256, 1, TextureFormat.R8, false, linear: true)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            _material.SetTexture(KnownPicture, _known);
            if (memory != null) memory.Restored += OnRestored;
            Controls.Changed += Tell;
            Tell();
            // The sheet takes no clicks or pointer hits until it is opened.
            group.interactable = group.blocksRaycasts = false;
            for (int i = 0; i < faces.Length; i++)
            {
                // Each button's lambda gets its own copy of the index. Capturing i itself would
                // hand every button the value it has after the loop.
                int number = i;
                Button button = faces[i].GetComponent<Button>();
                if (button != null) button.onClick.AddListener(() => Ask(number));
                faces[i].gameObject.SetActive(false);
            }
            foreach (RectTransform dot in dots) dot.gameObject.SetActive(false);
            // What is already there from before the map is opened is as if it had already been there, not new.
            ShowAllSeen();
            Place();
        }

        private void OnDestroy()
        {
            Controls.Changed -= Tell;
            if (memory != null) memory.Restored -= OnRestored;
            // The material and textures were made at run time, so they are destroyed here along
            // with the sheet.
            if (_material != null) Destroy(_material);
            if (_known != null) Destroy(_known);
            if (_walked != null) Destroy(_walked);
        }

        // Says, under the sheet, how the sheet is put away with the player's own key or button.
        private void Tell()
        {
            if (hint != null) hint.text = Controls.Pad ? string.Format(padHint, Controls.Back) : string.Format(keysHintWith, Bindings.Label("Map", "<Keyboard>/m"));
        }

        // The picture of the places the ant has been near has come back (a saved game): what was drawn before
        // it came is as if it had all been drawn on at once.
        private void OnRestored()
        {
            ShowAllSeen();
        }

        // Sets the picture of the places the ant has been near to all of it as it is now, all drawn on (nothing newly
        // found to wait for now).
        private void ShowAllSeen()
        {
            _waiting.Clear();
            _started.Clear();
            // Clearing _plan makes TakePlan take up the current plan again, so that _shown points
            // at the array just rebuilt and not at one that has been dropped.
            _shownOf.Clear();
            _plan = null;
            if (memory != null)
                foreach (MapMemory.Plan each in memory.plans)
                {
                    byte[] shown = new byte[256];
                    for (int i = 0; i < shown.Length; i++) shown[i] = each.HasSeen(i) ? (byte)255 : (byte)0;
                    _shownOf[each] = shown;
                }
            TakePlan();
            SendKnown();
            SendWalked();
        }

        // Takes the plan the map memory now has of this room, if it is a new one (the sheet only looks at the one that
        // is there): picks up its pictures, and carries on from what had been shown of it in the last look at it.
        private void TakePlan()
        {
            MapMemory.Plan now = memory != null ? memory.Now : null;
            // Update calls this every frame. Returning on the same plan keeps the pictures from
            // being rebuilt each time.
            if (now == null || now == _plan) return;
            // What of the old plan was still being drawn in counts as there, as on Close.
            if (_plan != null) foreach (int number in _waiting) _shown[number] = 255;
            _plan = now;
            drawing.texture = _plan.lines;
            drawing.rectTransform.sizeDelta = _plan.onSheet;
            _material.SetTexture(OwnersPicture, _plan.owners);
            _material.SetFloat(RoomNumber, _plan.roomNumber);
            if (title != null) title.text = _plan.title;
            if (_walked != null) Destroy(_walked);
            _walked = new Texture2D(_plan.wide, _plan.high, TextureFormat.R8, false, linear: true)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            _material.SetTexture(WalkedPicture, _walked);
            // _shown is the very array kept for the plan in _shownOf, not a copy. Whatever is
            // drawn in through _shown is therefore remembered for this plan on a later look.
            if (!_shownOf.TryGetValue(_plan, out _shown)) _shownOf[_plan] = _shown = new byte[256];
            _waiting.Clear();
            _started.Clear();
            _changesSeen = -1;
            SendKnown();
            SendWalked();
        }

        /// <summary>
        /// Opens the sheet down over the room (the creatures' faces on it, and the dots and the colour of the faces as
        /// they are at the moment).
        /// </summary>
        public void Open()
        {
            if (IsOpen) return;
            IsOpen = true;
            group.interactable = group.blocksRaycasts = true;
            _asked = -1;
            Tell();
            TakePlan();
            SendWalked();
            QueueNewFinds();
            ShowFaces();
            ShowDots();
        }

        /// <summary>Up it goes again.</summary>
        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            group.interactable = group.blocksRaycasts = false;
            if (bubbles != null) bubbles.Hide();
            // The pad selection is let go so that nothing stays chosen on a sheet that is hidden.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            // What had not yet been drawn on is counted as there after all (the ant did go by them), so that the
            // picture is not short of them on a later look.
            foreach (int number in _waiting) _shown[number] = 255;
            _waiting.Clear();
            _started.Clear();
            SendKnown();
        }

        private void Update()
        {
            float target = IsOpen ? 1f : 0f;
            // The way in and out is never too long even if Time.unscaledDeltaTime ever gave a big number at once.
            if (!Mathf.Approximately(_progress, target))
            {
                // A frame can move the sheet at most 0.05 s worth. With openTime 0.35, that is
                // about 0.14 of the way, so a long stall does not make it jump. The 0.01 floor
                // keeps a zero time from dividing by zero.
                float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f) / Mathf.Max(IsOpen ? openTime : closeTime, 0.01f);
                _progress = Mathf.MoveTowards(_progress, target, dt);
                Place();
            }
            if (!IsOpen) return;
            TakePlan();
            // Changes is compared with the count last taken, so the walked picture is only re-sent
            // and searched for finds when the memory has changed.
            if (memory != null && memory.Changes != _changesSeen) { SendWalked(); QueueNewFinds(); }
            DrawIn();
            MoveMark();
            ShowFaces();
            ShowDots();
            KeepOneChosen();
            // The face the player is pointing at is shown a little larger (so that you can see it before a press).
            EventSystem current = EventSystem.current;
            // Only the pad makes a face larger; with the mouse nothing is chosen this way.
            GameObject chosen = Controls.Pad && current != null ? current.currentSelectedGameObject : null;
            foreach (RectTransform each in faces)
            {
                float wanted = each.gameObject == chosen ? 1.25f : 1f;
                each.localScale = new Vector3(wanted, wanted, 1f);
            }
        }

        // Puts the sheet where it ought to be at the moment: part way towards the top of the game. The way out of the
        // way at the end is a quick ease-in, so that there is no hanging about saying goodbye to it.
        private void Place()
        {
            // Closing uses progress squared. At progress 0.5 the eased value is 0.25, so the sheet
            // sits 0.75 × 1150 = 862.5 units above its place.
            float eased = IsOpen ? Ease.OutBack(_progress, 0.6f) : _progress * _progress;
            sheet.anchoredPosition = _home + Vector2.up * (Away * (1f - eased));
            // The sheet stays fully opaque while any part of it shows, and goes invisible only
            // when it is all the way away.
            group.alpha = _progress > 0f ? 1f : 0f;
            if (veil != null) { Color color = veil.color; color.a = veilStrength * _progress; veil.color = color; }
        }

        // Looks over the plan for marks the ant has found that are not yet drawn on to the map, and queues them in
        // turn, starting with the end of the opening (so that what has just been found is drawn in then).
        private void QueueNewFinds()
        {
            if (memory == null || _plan == null) return;
            _changesSeen = memory.Changes;
            int first = _waiting.Count;
            // Counting starts at 1, so mark 0 is never queued. The bound on _shown.Length keeps
            // any plan with more than 255 marks from writing past the array.
            for (int number = 1; number <= _plan.Count && number < _shown.Length; number++)
            {
                if (!_plan.HasSeen(number) || _shown[number] != 0) continue;
                if (!_waiting.Contains(number)) _waiting.Add(number);
            }
            if (_waiting.Count == first) return;
            // A start time is only set when nothing was waiting; new finds added to a running
            // queue follow on after the last one. For example, opening from fully away with
            // openTime 0.35 gives a first start 0.35 s from now. Finds made once the sheet is down
            // start at once.
            if (first == 0) _drawFrom = Time.unscaledTime + Mathf.Max(0f, (1f - _progress) * openTime);
            // Several at once come a little quicker, but all of them are there within a few seconds.
            _gap = Mathf.Min(drawInGap, 2.5f / _waiting.Count);
            // _started runs alongside _waiting, one start time for each place. Only the new places
            // get times here; the times of those already queued are kept.
            while (_started.Count < _waiting.Count)
                _started.Add(_started.Count == 0 ? _drawFrom : _started[_started.Count - 1] + _gap);
        }

        // Draws in what is coming a little at a time, and sends the picture on when something has changed.
        private void DrawIn()
        {
            if (_waiting.Count == 0) return;
            bool changed = false;
            // The loop runs backwards because finished places are removed from both lists as it
            // goes.
            for (int i = _waiting.Count - 1; i >= 0; i--)
            {
                float amount = Mathf.Clamp01((Time.unscaledTime - _started[i]) / Mathf.Max(drawInTime, 0.01f));
                // Before its start time a place gets 0; halfway through drawInTime it gets 128; at
                // the end it gets 255.
                byte shown = (byte)Mathf.RoundToInt(amount * 255f);
                if (shown != _shown[_waiting[i]]) { _shown[_waiting[i]] = shown; changed = true; }
                if (amount >= 1f) { _waiting.RemoveAt(i); _started.RemoveAt(i); }
            }
            if (changed) SendKnown();
        }

        // Sends the sheet's picture of what is known over to the shader.
        private void SendKnown()
        {
            if (_known == null) return;
            _known.SetPixelData(_shown, 0);
            _known.Apply(false, false);
        }

        // Puts the plan's picture of where the ant has walked on the picture the shader reads.
        private void SendWalked()
        {
            if (_walked == null || memory == null || _plan == null || _plan.walked == null) return;
            _changesSeen = memory.Changes;
            _walked.SetPixelData(_plan.walked, 0);
            _walked.Apply(false, false);
        }

        // Works out where each of the creatures is on the sheet: its face is shown only where it has been met and is in
        // this room, and its tick shows that its trouble has been put away.
        private void ShowFaces()
        {
            // A zero-width area would make OnPaper divide by zero.
            if (_plan == null || _plan.area.width <= 0f) return;
            for (int i = 0; i < creatures.Length && i < faces.Length; i++)
            {
                Creature creature = creatures[i];
                Vector3 to = creature != null ? creature.MapPlace : Vector3.zero;
                bool shown = creature != null && creature.Met && _plan.Holds(to);
                if (faces[i].gameObject.activeSelf != shown) faces[i].gameObject.SetActive(shown);
                if (!shown) continue;
                faces[i].anchoredPosition = OnPaper(to);
                // The two marks are never shown at the same time: while it is travelling it is with the ant, and is not yet content.
                bool travels = creature.Travels;
                if (i < ticks.Length && ticks[i] != null) ticks[i].enabled = creature.Content && !travels;
                if (i < joined.Length && joined[i] != null) joined[i].enabled = travels;
            }
        }

        // Works out the places to show a dot for (at most as many of them as there are dots), out of what the map
        // memory has as still to be done in this room.
        private void ShowDots()
        {
            _toDo.Clear();
            if (dotsShown && memory != null && _plan != null && _plan.area.width > 0f) memory.ThingsToDo(_toDo);
            // When the condition above is false, _toDo stays empty, so this test never runs on a
            // null plan.
            _toDo.RemoveAll(place => !_plan.Holds(place));
            for (int i = 0; i < dots.Length; i++)
            {
                bool shown = i < _toDo.Count;
                if (dots[i].gameObject.activeSelf != shown) dots[i].gameObject.SetActive(shown);
                if (shown) dots[i].anchoredPosition = OnPaper(_toDo[i]);
            }
        }

        /// <summary>
        /// The creature on the sheet with the given face was clicked: shows what it last said, in a bubble by it on
        /// the map (pressing the same one again puts it back away).
        /// </summary>
        public void Ask(int number)
        {
            if (!IsOpen || bubbles == null || number < 0 || number >= creatures.Length || creatures[number] == null) return;
            // On the pad the choice stays marked; otherwise it comes straight back off.
            if (EventSystem.current != null && !Controls.Pad) EventSystem.current.SetSelectedGameObject(null);
            Bubble said = creatures[number].LastBubble;
            // Pressing the face whose bubble is showing puts the bubble away. So does a creature
            // that has said nothing yet.
            if (said == null || (_asked == number && bubbles.Showing != null))
            {
                bubbles.Hide();
                _asked = -1;
                return;
            }
            _asked = number;
            // Above the face, so that it does not cover it.
            Vector2 beside = (Vector2)bubbles.frame.InverseTransformPoint(faces[number].position);
            bubbles.Pin(beside + new Vector2(0f, 26f), said);
        }

        // Where a point of the room's floor is on the paper: the plan's area is spread over the whole of the paper,
        // measured from its middle.
        private Vector2 OnPaper(Vector3 place)
        {
            Rect area = _plan.area;
            Rect paper = drawing.rectTransform.rect;
            // The room's x runs across the paper and its z runs up it. For example, an area
            // starting at x = 10 with width 20, with a place at x = 15, gives 0.25 − 0.5 = −0.25;
            // on paper 400 wide that is −100 from the middle.
            float across = (place.x - area.x) / area.width - 0.5f;
            float along = (place.z - area.y) / area.height - 0.5f;
            return new Vector2(across * paper.width, along * paper.height);
        }

        // Puts the arrow where the ant is on the map and points it the way the ant faces (so that it points up,
        // to the top edge of the sheet, when the ant looks towards the top of the map). When a party has a leader
        // (Party.Now), the arrow follows the leader instead.
        private void MoveMark()
        {
            AntController who = Party.Now != null && Party.Now.Leader != null ? Party.Now.Leader : ant;
            if (mark == null || who == null || _plan == null || _plan.area.width <= 0f) return;
            mark.anchoredPosition = OnPaper(who.Centre);
            Vector3 facing = who.transform.forward;
            // When the ant faces almost straight up or down (a level part shorter than 0.2), the
            // old heading is kept so that the arrow does not spin about.
            if (facing.x * facing.x + facing.z * facing.z > 0.04f)
                _heading = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
            // Atan2(x, z) turns clockwise from the top of the map, and a UI rotation about z turns
            // the other way, hence the minus. Facing +x gives 90°, and the arrow turns to point
            // right.
            mark.localRotation = Quaternion.Euler(0f, 0f, -_heading);
        }

        // With a controller, keeps one of the faces on the sheet chosen.
        private void KeepOneChosen()
        {
            EventSystem current = EventSystem.current;
            // On the pad, one of the faces is to be chosen at every moment: so that the buttons have something to work
            // from at all (when the game was last played with the keyboard, no face may be pointed at), the first one
            // shown is taken up. With the mouse it is not done: there a pointer's hover is what marks it.
            if (current == null || !Controls.Pad) return;
            GameObject chosen = current.currentSelectedGameObject;
            // A face that is already chosen and shown is left chosen.
            foreach (RectTransform face in faces)
                if (face.gameObject.activeSelf && face.gameObject == chosen) return;
            // Otherwise the first shown face is taken; if none is shown, nothing is chosen.
            foreach (RectTransform face in faces)
                if (face.gameObject.activeSelf) { current.SetSelectedGameObject(face.gameObject); return; }
        }
    }
}
