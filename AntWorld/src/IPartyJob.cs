using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// SafePlace hands back the position and rotation where the member stops the job
    /// </summary>
    public interface IPartyJob
    {
        // a party member wants to quit the job
        void LetGo(PartyMember who);
        // party member is somewhere safe. stop the job there.
        void SafePlace(PartyMember who, out Vector3 position, out Quaternion rotation);
    }
}
