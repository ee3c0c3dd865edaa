using UnityEngine;

/// <summary>
/// Follows a target on the map and has the map loader show the tiles around it.
/// </summary>
public class CameraController : MonoBehaviour
{
    public Transform target;
    public MapImageLoader mapImageLoader;

    public void UpdateMapShowPosition()
    {
        mapImageLoader.UpdateShowPosition(target.position);
    }
}
