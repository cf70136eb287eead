namespace AntWorld
{
    /// <summary>An item that does nothing when used.</summary>
    public class Trinket : Item
    {
        /// <summary>
        /// Left empty, so using it does nothing of its own.
        /// </summary>
        public override void Use()
        {
        }
    }
}
