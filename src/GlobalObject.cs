using UnityEngine;

/// <summary>
/// Scene-wide references that scripts reach through Instance.
/// </summary>
public class GlobalObject : MonoBehaviour
{
    public static GlobalObject Instance = null;

    public CameraController CameraCtrl;

    void Awake()
    {
        Instance = this;
    }
}
