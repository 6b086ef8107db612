using UnityEngine;

namespace Submersion;

/// <summary>The valve that moves instead of changing colour: the device's ".on"
/// value from the chapter state drives it, the wheel turns and the stem slides
/// between its closed and open heights. The position is read every frame, so a
/// valve that appears later finds its right pose at once.</summary>
public sealed class CollectorValve : MonoBehaviour
{
    public string Device;
    public Transform Wheel;
    public Transform Stem;
    public float OpenY;
    public float ClosedY;
    public float Turns = 4f;
    public float Seconds = 1.8f;
    /// <summary>
    /// -1 means not posed yet, so the first update jumps straight to the networked state.
    /// </summary>
    private float travel = -1f;

    private void Update()
    {
        var net = ChapterNet.Instance;
        if (net == null || !net.Ready || string.IsNullOrEmpty(Device))
        {
            return;
        }
        // Any nonzero value counts as open.
        var target = net.Get(Device + ".on") != 0 ? 1f : 0f;
        if (travel < 0f)
        {
            travel = target; // first frame: a valve that is already open starts open
        }
        // With the default 1.8 s, a full stroke takes 1.8 s. The 0.1 floor keeps a zero Seconds
        // from dividing by zero.
        travel = Mathf.MoveTowards(travel, target, Time.deltaTime / Mathf.Max(0.1f, Seconds));
        Pose(travel);
    }

    public void Pose(float opening)
    {
        if (Stem != null)
        {
            var p = Stem.localPosition;
            p.y = Mathf.Lerp(ClosedY, OpenY, opening);
            Stem.localPosition = p;
        }
        if (Wheel != null)
        {
            // At full opening with 4 turns, the wheel has spun 1440 degrees around its Y axis.
            Wheel.localRotation = Quaternion.Euler(0f, opening * Turns * 360f, 0f);
        }
    }
}
