/*
 * Runs the epilogue as a coroutine: if the publish station exists, the host presses it and waits
 * 1.5 s, then connected players are teleported into the hall for 18 s, then the street, and the
 * coroutine idles until EpilogueOver is set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Submersion.Model;
using Submersion.Model.Puzzles;
using Unity.Netcode;
using UnityEngine;

namespace Submersion
{
    public sealed partial class ChapterNet : NetworkBehaviour
    {
        /// <summary>Épilogue : la station de publication d'abord, puis le hall et la rue, jusqu'à la fin.</summary>
        IEnumerator EpilogueRoute()
        {
            if (Data.Devices.Any(d => d.Id == PublishStation))
            {
                HostUse(PublishStation, "press", 0, null);
                yield return new WaitForSeconds(1.5f);
            }
            foreach (var roomId in new[] { "hall", "rue" })
            {
                var rect = runtime.Floor.Room(roomId)?.Rect;
                // A missing room ends the whole coroutine, skipping the later room and the final
                // wait.
                if (rect == null) yield break;
                foreach (var client in NetworkManager.ConnectedClients.Values)
                {
                    var player = client.PlayerObject != null ? client.PlayerObject.GetComponent<NetworkPlayer>() : null;
                    // ClientId mod 4 picks a 2×2 offset around the room's midpoint; client 5 gives
                    // slot 1, so x +0.5 and z −0.5.
                    int slot = (int)(client.ClientId % 4ul);
                    if (player is null) continue;
                    player.ChapterTeleport(new Vector3(
                        (float)(rect[0] + rect[2]) / 2f + (slot % 2 - 0.5f),
                        Lift + 0.1f,
                        (float)(rect[1] + rect[3]) / 2f + (slot / 2 - 0.5f)));
                }
                yield return new WaitForSeconds(roomId == "hall" ? 18 : 1);
            }
            while (!EpilogueOver) yield return null;
        }
    }
}
