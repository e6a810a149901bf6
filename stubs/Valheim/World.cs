// Stand-in of the game's zone system and camera: ground heights come from the terrain colliders.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    void Awake() => instance = this;

    /// <summary>Height of the terrain under p, found by a ray down on the terrain layer; p's own height off the terrain.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        var from = new Vector3(p.x, 10000f, p.z);
        return Physics.Raycast(from, Vector3.down, out var h, 20000f, LayerMask.GetMask("terrain")) ? h.point.y : p.y;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
}
