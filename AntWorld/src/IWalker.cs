                    using UnityEngine;

namespace AntWorld
{
    public enum ItemPlace
    {
        RightAntenna, LeftAntenna, Jaws,
    }

    // interface for anything that controls the PartyMember body
    public interface IWalker
    {
        /// <summary>
        /// Unity components already expose transform, so a MonoBehaviour satisfies this member as
        /// is
        /// </summary>
        Transform transform { get; }
        bool Here { get; } // are we at the tile?
        // return the actual parts moved
        int Body(PartyMember.BodyPart[] into);
    }
    
}
