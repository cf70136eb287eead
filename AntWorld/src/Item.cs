using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// Something the ant carries as well as finds: what the Inventory needs to find it again and
    /// to show it to the player. The item comes from a prefab, so each kind sets its own looks
    /// there rather than in shared code. Call Use to have the ant act with it.
    /// </summary>
    public abstract class Item : MonoBehaviour
    {
        /// <summary>
        /// The name saved games know this item by. Do not change it once players have it.
        /// </summary>
        [Tooltip("The name saved games know this item by. Do not change it once players have it.")]
        public string id;

        /// <summary>Its name on the inventory screen.</summary>
        [Tooltip("Its name on the inventory screen.")]
        public string         title;

        /// <summary>One line for the inventory screen: what it is and what it may be good for.</summary>
        [Tooltip("One line for the inventory screen: what it is and what it may be good for.")]
        public string         hint;

        /// <summary>Its picture on the inventory screen.</summary>
        [Tooltip("Its picture on the inventory screen.")]
        public Sprite         icon;
        /// <summary>
        /// The jaws and the left antenna are their own places; any other value is worn on the right
        /// antenna.
        /// </summary>
        public ItemPlace      place;

        /// <summary>
        /// The ant can have several of it at once (tufts of cotton). The inventory shows how many.
        /// </summary>
        [Tooltip("The ant can have several of it at once (tufts of cotton). The inventory shows how many.")]
        public bool           stacks;
        /// <summary>
        /// Inventory calls this only on the copy it has on the ant.
        /// </summary>
        public abstract void Use();

        /// <summary>
        /// The pocket slot shows this, and an item returning null shows no icon.
        /// </summary>
        public virtual Sprite Picture => icon;

        /// <summary>The child named "Model", if there is one.</summary>
        public Transform Shape => transform.Find("Model");

        /// <summary>Whether the item has a use of its own, so that it is not simply held out to give.</summary>
        public virtual bool HasOwnUse => false;
    }
}
