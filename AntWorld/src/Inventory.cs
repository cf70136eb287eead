using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// The ant's pockets: the things it has found, whether it has one on, and what is asked of each.
    /// What an item is for is written on the item (Item), so that someone adding one adds a prefab,
    /// not a branch. What the pockets hold and what is on is handed out for saving and given back
    /// when the game is read again, so this knows nothing of saving.
    /// </summary>
    public class Inventory : MonoBehaviour
    {
        /// <summary>Two catalogue ids joined into a third.</summary>
        [Serializable]
        public struct Recipe
        {
            /// <summary>
            /// The order of first and second does not matter: JoinsWith matches the pair either way
            /// round.
            /// </summary>
            public string first;
            public string second;
            public string makes;
        }

        /// <summary>All the items there are. Nothing else can be found, loaded, or carried.</summary>
        [Tooltip("Every item there is in the game, as prefabs. An item that is not listed here "
                 + "cannot be found or loaded.")]
        public Item[] catalogue = new Item[0];

        /// <summary>What a new game starts with, by ids of the catalogue.</summary>
        [Tooltip("The ids of the items a new game starts with.")]
        public string[] startingItems = new string[0];

        /// <summary>The recipes there are. Two catalogue ids in, one made.</summary>
        public Recipe[] recipes = new Recipe[0];

        [Header("Where items are worn")]  public Transform rightAntenna;
        public Transform                   leftAntenna;
        public Transform                   jaws;

        /// <summary>Told when an antenna carries something, so that it holds still.</summary>
        [Tooltip("Told when an antenna carries something, so that it holds still.")]
        public AntSecondaryMotion   motion;

        [Header("Putting on and taking off (seconds)")]
        public float   appearTime = 0.22f;
        public float   vanishTime = 0.12f;

        public event Action         Changed;

        /// <summary>Said when two items are made into the third: what was made, not what was used up.</summary>
        public event Action<Item>   Made;

        public IReadOnlyList<Item> Items   => _items;
        public Item                Equipped => _equipped;

        /// <summary>What is on the ant, or null.</summary>
        public Item EquippedKind => _equippedKind;

        /// <summary>The id of what is on the ant, or "" for nothing.</summary>
        public string EquippedId => _equipped != null ? _equippedKind.id : "";

        /// <summary>The id of what the ant has out to give: what is on it, unless that has a way of being used.</summary>
        public string OfferedId => _equipped != null && !_equippedKind.HasOwnUse ? _equippedKind.id : "";

        /// <summary>
        /// Each kind is listed once, in the order it was first found. _counts holds how many, and a
        /// kind is in both or in neither.
        /// </summary>
        readonly List<Item>         _items = new List<Item>();
        readonly Dictionary<Item, int> _counts = new Dictionary<Item, int>();
        Item                _equipped;
        Item                _equippedKind;

        void Awake()
        {
            // Only when nothing gave it a start: a restored game writes the inventory over this right after.
            if (_items.Count == 0) Restore(null, null);
        }

        public bool IsEquipped(Item kind) => _equipped != null && _equippedKind == kind;

        /// <summary>How many of an item the ant has. Only items that stack have more than one.</summary>
        public int Count(string id) { var kind = Kind(id); return kind != null ? Count(kind) : 0; }
        public int Count(Item   kind) => kind != null && _counts.TryGetValue(kind, out var amount) ? amount : 0;
        public bool Has(string id) => Count(id) > 0;

        // ----- saving: pocket order kept, a stack as its id repeated -----

        public string[] ItemIds()
        {
            // A stack is written as its id repeated: a swab and three cotton give "swab",
            // "cotton", "cotton", "cotton". Restore adds them back one by one.
            var ids = new List<string>();
            foreach (var kind in _items)
                for (int i = 0; i < Count(kind); i++) ids.Add(kind.id);
            return ids.ToArray();
        }

        /// <summary>
        /// What a saved game put in the ant's pockets: which ones, and which one it had on.
        /// Ids that are no longer in the catalogue are forgotten: an item that has been cut
        /// away cannot be loaded any more, by design.
        /// An empty array is not a saved game but a missing section: it starts with what it starts with.
        /// </summary>
        public void Restore(string[] ids, string equippedId)
        {
            Remove();
            _items.Clear();
            _counts.Clear();

            // An unknown id gives a null kind, which Add skips. A non-stacking id written twice is
            // held once.
            foreach (var id in ids != null && ids.Length > 0 ? ids : startingItems)
                Add(Kind(id));

            var wore = string.IsNullOrEmpty(equippedId) ? null : Kind(equippedId);
            // What was on is put back only if it is still in the pockets, and it appears without
            // the grow-in.
            if (wore != null && _items.Contains(wore)) PutOn(wore);

            Changed?.Invoke();
        }

        /// <summary>Give the ant an item from outside.</summary>
        public bool Give(string id)
        {
            if (!Add(Kind(id))) return false;
            Changed?.Invoke();
            return true;
        }

        /// <summary>Take an item back.</summary>
        public bool Take(string id)
        {
            var kind = Kind(id);
            if (Count(kind) == 0) return false;
            // This takes one off a stack. Taking the last of what is on also takes it off the ant.
            Drop(kind);
            Changed?.Invoke();
            return true;
        }

        /// <summary>Click it to put it on; click the one on the ant to take it off.</summary>
        public void Equip(Item kind)
        {
            if (kind == null || !_items.Contains(kind) || IsEquipped(kind)) return;
            Remove();
            PutOn(kind);
            StartCoroutine(Resize(_equipped.transform, from: 0f, to: 1f, appearTime, thenRemove: false));
            Changed?.Invoke();
        }

        public void Unequip()
        {
            if (_equipped == null) return;
            var worn = _equipped;
            Carry(_equippedKind.place, carrying: false);
            _equipped      = null;
            _equippedKind  = null;
            worn.enabled   = false;
            // The copy is no longer _equipped, so Use cannot reach it. Resize destroys it once it
            // has shrunk.
            StartCoroutine(Resize(worn.transform, from: 1f, to: 0f, vanishTime, thenRemove: true));
            Changed?.Invoke();
        }

        /// <summary>What pocket screen meant by a click: take off the one on the ant, join it with that, or put that one on.</summary>
        public void Click(Item kind)
        {
            if (kind == null || !_items.Contains(kind)) return;
            if (IsEquipped(kind))        { Unequip();   return; }
            // Join is tried before a swap, so a click on an ingredient makes the recipe rather
            // than putting that one on.
            if (JoinsWith(kind) != null) { Join(kind);  return; }
            Equip(kind);
        }

        /// <summary>What two items made into one, in whichever order: null for a pair that means nothing.</summary>
        public Item JoinsWith(Item kind)
        {
            if (kind == null || _equippedKind == null || kind == _equippedKind) return null;
            // The first matching recipe wins. A recipe whose result is not in the catalogue gives
            // null, and the click puts the item on instead.
            foreach (var recipe in recipes)
            {
                if (( recipe.first == kind.id && recipe.second == _equippedKind.id)
                 || (recipe.first == _equippedKind.id && recipe.second == kind.id)) return Kind(recipe.makes);
            }
            return null;
        }

        /// <summary>
        /// Two items become what a recipe makes of them. The ingredients are used up, and the
        /// joined item comes already on, with the usual show of putting one on.
        /// </summary>
        void Join(Item kind)
        {
            var made = JoinsWith(kind);
            var worn = _equippedKind;
            if (made == null) return;

            // This is needed because Drop only takes an item off the ant on the last of a stack.
            Remove();
            Drop(worn);
            Drop(kind);
            // If the made item is already held and does not stack, the count stays at one, and
            // that one is put on.
            Add (made);
            PutOn(made);

            StartCoroutine(Resize(_equipped.transform, from: 0f, to: 1f, appearTime, thenRemove: false));
            Changed?.Invoke();
            // Made comes after Changed, so the screen's slots already show the made item when Made
            // reaches them.
            Made?.Invoke(made);
        }

        /// <summary>The ant uses what it has on.</summary>
        public void Use()
        {
            if (_equipped != null) _equipped.Use();
        }

        public Item Kind(string id)
        {
            foreach (var item in catalogue) if (item != null && item.id == id) return item;
            return null;
        }

        bool Add(Item kind)
        {
            if (kind == null) return false;
            var amount = Count(kind);
            if (amount > 0 && !kind.stacks) return false;        // held at most once
            if (amount == 0) _items.Add(kind);
            _counts[kind]  = amount + 1;
            return true;
        }

        void Drop(Item kind)
        {
            var amount = Count(kind);
            if (amount == 0) return;
            if (amount > 1) { _counts[kind] = amount - 1; return; }
            if (IsEquipped(kind)) Remove();
            _counts.Remove(kind);
            _items.Remove(kind);
        }

        void PutOn(Item kind)
        {
            _equipped             = Instantiate(kind, PlaceOf(kind.place));
            _equipped.name        = kind.name;
            _equippedKind         = kind;
            // No local pose held: each item prefab is laid out through its own transform, and
            // replacing it here would throw that away. Whose place it is, is enough for where it sits.
            Carry(kind.place, carrying: true);
        }

        void Remove()
        {
            if (_equipped == null) return;
            Carry(_equippedKind.place, carrying: false);
            // The copy is hidden at once, since Destroy only takes effect at the end of the frame.
            _equipped.gameObject.SetActive(false);
            Destroy(_equipped.gameObject);
            _equipped = null;
            _equippedKind = null;
        }

        Transform PlaceOf(ItemPlace place)
        {
            var part = place == ItemPlace.Jaws        ? jaws
                     : place == ItemPlace.LeftAntenna ? leftAntenna
                     : rightAntenna;
            return part != null ? part : transform;
        }

        void Carry(ItemPlace place, bool carrying)
        {
            // The jaws have nothing to hold still. The left antenna is 0, and any other place
            // counts as the right, 1.
            if (motion != null && place != ItemPlace.Jaws)
                motion.SetCarrying(place == ItemPlace.LeftAntenna ? 0 : 1, carrying);
        }

        IEnumerator Resize(Transform item, float from, float to,
                           float seconds, bool thenRemove)
        {
            float t = 0f;
            while (t < 1f && item != null)
            {
                // Growing in overshoots a little and settles; shrinking away is quick.
                float eased = to > from ? Ease.OutBack(t, 1.4f) : t * t;
                item.localScale = Vector3.one * Mathf.LerpUnclamped(from, to, eased);
                yield return null;
                // This runs on real time, so it plays while the game is held still. t grows after
                // the first yield, so the first frame shows the from scale.
                t += Time.unscaledDeltaTime / Mathf.Max(seconds, 0.01f);
            }
            // The coroutine stops if the copy was destroyed while still resizing, as Remove does
            // to one growing in.
            if (item == null) yield break;

            item.localScale = Vector3.one * to;
            if (thenRemove) Destroy(item.gameObject);
        }
    }
}
