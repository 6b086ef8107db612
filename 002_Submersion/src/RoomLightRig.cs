/*
 * Holds the room number a light rig belongs to.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Submersion
{
    public sealed class RoomLightRig : MonoBehaviour
    {
        public int Room;
    }
}
