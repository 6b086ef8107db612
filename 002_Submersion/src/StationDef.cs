using UnityEngine;

namespace Submersion;

/// <summary>A station placed on the map: its kind, room, floor position, facing
/// and title.</summary>
public readonly struct StationDef
{
    public StationDef(StationKind kind, int room, float x, float z, char facing, string title, int param = 0)
    {
        Kind = kind;
        Room = room;
        X = x;
        Z = z;
        // Only lowercase 'n', 's' and 'e' are matched. Every other character, uppercase included,
        // faces west.
        Facing = facing switch
        {
            'n' => Vector3.forward,
            's' => Vector3.back,
            'e' => Vector3.right,
            _ => Vector3.left,
        };
        Title = title;
        Param = param;
    }

    /// <summary>Room the station belongs to.</summary>
    public readonly int Room;

    public readonly StationKind Kind;
    public readonly float X;
    public readonly float Z;
    public readonly Vector3 Facing;
    public readonly string Title;
    public readonly int Param;

    /// <summary>
    /// Stations sit on the floor plane, so Y is always 0.
    /// </summary>
    public Vector3 Position => new Vector3(X, 0f, Z);
}
