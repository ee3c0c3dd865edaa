// Stand-in for the Unity engine: touches, the camera, physics raycasts and the UI event system.
// The host sets the touches, the screen areas that UI covers and the names of user layers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TouchPhase
    {
        Began,
        Moved,
        Stationary,
        Ended,
        Canceled
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        /// <summary>Host side: the touches of this frame.</summary>
        public static readonly List<Touch> touches = new List<Touch>();

        /// <summary>Setter is host side.</summary>
        public static bool anyKeyDown { get; set; }

        public static int touchCount
        {
            get { return touches.Count; }
        }

        public static Touch GetTouch(int index)
        {
            return touches[index];
        }
    }

    public struct LayerMask
    {
        /// <summary>Host side: the names of the user layers 8 to 31; the built-in ones are Unity's.</summary>
        public static readonly string[] layerNames = new string[32];

        static LayerMask()
        {
            layerNames[0] = "Default";
            layerNames[1] = "TransparentFX";
            layerNames[2] = "Ignore Raycast";
            layerNames[4] = "Water";
            layerNames[5] = "UI";
        }

        public static string LayerToName(int layer)
        {
            return layerNames[layer] ?? string.Empty;
        }

        public static int NameToLayer(string layerName)
        {
            return Array.IndexOf(layerNames, layerName);
        }
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
    }

    public class Collider : Component
    {
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = new Vector3(1, 1, 1);
    }

    /// <summary>An orthographic camera looking along +z, one world unit to a screen pixel.</summary>
    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                GameObject go = GameObject.FindGameObjectWithTag("MainCamera");
                return go ? go.GetComponent<Camera>() : null;
            }
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            return new Ray(transform.position + new Vector3(pos.x, pos.y, 0), new Vector3(0, 0, 1));
        }
    }

    public static class Physics
    {
        /// <summary>Every active box collider on a layer in the mask that the ray meets within
        /// maxDistance, with the distance and point where it enters the box.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (GameObject go in GameObject.s_all.Where(go => go.activeInHierarchy && (layerMask & (1 << go.layer)) != 0))
            {
                foreach (BoxCollider box in go.m_components.OfType<BoxCollider>())
                {
                    Vector3 min = box.transform.position - box.size * 0.5f;
                    Vector3 max = min + box.size;
                    float near = 0, far = maxDistance;
                    if (Slab(ray.origin.x, ray.direction.x, min.x, max.x, ref near, ref far)
                        && Slab(ray.origin.y, ray.direction.y, min.y, max.y, ref near, ref far)
                        && Slab(ray.origin.z, ray.direction.z, min.z, max.z, ref near, ref far))
                        hits.Add(new RaycastHit { collider = box, distance = near, point = ray.origin + ray.direction * near });
                }
            }
            return hits.ToArray();
        }

        static bool Slab(float origin, float direction, float min, float max, ref float near, ref float far)
        {
            if (direction == 0)
                return origin >= min && origin <= max;
            float t1 = (min - origin) / direction, t2 = (max - origin) / direction;
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
            return near <= far;
        }
    }

    public static class JsonUtility
    {
        /// <summary>Fills the public fields, as Unity's serializer does.</summary>
        public static T FromJson<T>(string json)
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>Host side: the screen areas that UI covers.</summary>
        public static readonly List<Rect> uiAreas = new List<Rect>();

        public static EventSystem current { get; private set; }

        void OnEnable()
        {
            current = this;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            foreach (Rect area in uiAreas)
                if (area.Contains(eventData.position))
                    raycastResults.Add(new RaycastResult());
        }
    }

    public class PointerEventData
    {
        public Vector2 position { get; set; }

        public PointerEventData(EventSystem eventSystem)
        {
        }
    }

    public struct RaycastResult
    {
    }
}
