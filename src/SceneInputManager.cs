/*
 * Routes mobile touches between UI, swipe gestures and scene objects. Each frame, a touch that
 * begins over UI is flagged; other touches are passed to the gesture recognizer, and a release
 * that is not taken as a gesture casts a physics ray to find a registered object and call its
 * action with the hit point. Hits are ordered by CustomComparer, which reads per-layer sort values
 * through the static Instance set in Awake. The raycast mask is rebuilt from the registered layer
 * names whenever one is added or removed. A separate idle timer calls a callback when neither a
 * key press nor hero movement is seen for a set duration.
 */
using UnityEngine;
using System;
using System.Collections;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using SLua;

/// <summary>
/// Orders boxed RaycastHit values for Array.Sort: higher layer sort value first, then the nearer
/// hit; e.g. a hit with sort 2 at distance 30 comes before one with sort 0 at distance 5.
/// </summary>
public class CustomComparer : IComparer
{
    public int Compare(object a, object b)
    {
        RaycastHit hit_a = (RaycastHit)a;
        RaycastHit hit_b = (RaycastHit)b;
        string a_layerName = LayerMask.LayerToName(hit_a.collider.gameObject.layer);
        string b_layerName = LayerMask.LayerToName(hit_b.collider.gameObject.layer);
        // Unregistered layers read as 0, the same as Default; this depends on Instance having been
        // set in Awake.
        int a_mask = SceneInputManager.Instance.GetLayerMaskSort(a_layerName);
        int b_mask = SceneInputManager.Instance.GetLayerMaskSort(b_layerName);
        if (a_mask != b_mask)
            return a_mask > b_mask ? -1 : 1;
        else
        {
            if (hit_a.distance != hit_b.distance)
                return hit_a.distance < hit_b.distance ? -1 : 1;
        }
        return 0;
    }
}

[CustomLuaClass]
public class SceneInputManager : MonoBehaviour
{
    private static SceneInputManager m_instance = null;

    public static SceneInputManager Instance { get { return m_instance; } }

    void Awake()
    {
        // The singleton must exist before any sort, and registering Default with sort 0 puts layer
        // 0 in the initial mask.
        m_instance = this;
        AddLayerMask("Default", 0);
    }

    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        UpdateForNoInputCheck();

        // Only 1 to 4 simultaneous touches are handled; with 5 or more, no touch in that frame is
        // processed.
        if (Input.touchCount > 0 && Input.touchCount < 5)
        {
            for (int i = 0; i < Input.touchCount; ++i)
            {
                Touch touch = Input.GetTouch(i);
                // _isClickUI has 5 slots, so finger ids of 5 or more are skipped to stay in range.
                if (touch.fingerId >= 5)
                    continue;

                if (touch.phase == TouchPhase.Began)
                {
                    _isClickUI[touch.fingerId] = IsPointerOverUIObject(touch.position);
                    if (!_isClickUI[touch.fingerId])
                        _fingerGesture.PointerDown(touch.position);
                }
                else if (touch.phase == TouchPhase.Ended)
                {
                    // PointerUp always sees the release; a true result from it, or a touch that
                    // began over UI, stops the raycast.
                    if (!_fingerGesture.PointerUp(touch.position) && !_isClickUI[touch.fingerId])
                        CheckRayCast(touch.position);
                }
            }
        }
    }

    private void CheckRayCast(Vector3 mousePosition)
    {
        Camera camera = Camera.main;
        if (!camera)
            return;

        Ray ray = camera.ScreenPointToRay(mousePosition);
        // Only colliders on layers in _layerMask within 100000 units are hit.
        RaycastHit[] hits = Physics.RaycastAll(ray, 100000f, _layerMask);
        if (hits != null && hits.Length > 0)
        {
            System.Array.Sort(hits, _comparer);
            for (int i = 0; i < hits.Length; ++i)
            {
                RaycastHit hit = hits[i];
                System.Action<Vector3> action = null;
                _triggerMap.TryGetValue(hit.collider.gameObject, out action);
                // Only the first sorted hit with a registered action fires; objects behind it get
                // nothing.
                if (action != null)
                {
                    action(hit.point);
                    break;
                }
            }
        }
    }

    private bool IsPointerOverUIObject(Vector3 mousePosition)
    {
        PointerEventData eventDataCurrentPosition = new PointerEventData(EventSystem.current);
        eventDataCurrentPosition.position = new Vector2(mousePosition.x, mousePosition.y);
        List<RaycastResult> results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventDataCurrentPosition, results);
        // Any EventSystem raycast result counts as being over UI.
        return results.Count > 0;
    }

    private Dictionary<UnityEngine.GameObject, System.Action<UnityEngine.Vector3>> _triggerMap = new Dictionary<UnityEngine.GameObject, System.Action<UnityEngine.Vector3>>();
    private Dictionary<string, int> _layerMaskMap = new Dictionary<string, int>();
    private System.Collections.IComparer _comparer = new CustomComparer();
    private FingerGestureCore _fingerGesture = new FingerGestureCore();

    //检测某触摸点是否点击UI，在移动端，点击UI区域与点击可操作的地面应当互斥
    private bool[] _isClickUI = new bool[5];

    private int _layerMask;

    public int GetLayerMaskSort(string layerMask)
    {
        int sort = 0;
        _layerMaskMap.TryGetValue(layerMask, out sort);
        return sort;
    }

    public void AddLayerMask(string layerMask, int sort)
    {
        if (!_layerMaskMap.ContainsKey(layerMask))
        {
            _layerMaskMap.Add(layerMask, sort);
            CalcLayerMask();
        }
    }

    public void RemoveLayerMask(string layerMask)
    {
        if (_layerMaskMap.ContainsKey(layerMask))
        {
            _layerMaskMap.Remove(layerMask);
            CalcLayerMask();
        }
    }

    public void SetLayerMaskSort(string layerMask, int sort)
    {
        if (_layerMaskMap.ContainsKey(layerMask))
        {
            // Only the order changes; the mask depends on names alone, so it is not rebuilt.
            _layerMaskMap[layerMask] = sort;
        }
    }

    /// <summary>
    /// Re-samples the over-UI flag for current touches, so a later release uses the state at this
    /// call rather than at touch start.
    /// </summary>
    public void ClearClickUIStatus()
    {
        if (Input.touchCount > 0 && Input.touchCount < 5)
        {
            for (int i = 0; i < Input.touchCount; ++i)
            {
                Touch touch = Input.GetTouch(i);
                if (touch.fingerId >= 5)
                    continue;

                _isClickUI[touch.fingerId] = IsPointerOverUIObject(touch.position);
            }
        }
    }

    private void CalcLayerMask()
    {
        _layerMask = 0;
        foreach (KeyValuePair<string, int> pair in _layerMaskMap)
        {
            // Each registered name sets its layer's bit; e.g. Default (layer 0) and a name on
            // layer 8 give 0x101.
            _layerMask |= 1 << LayerMask.NameToLayer(pair.Key);
        }
    }

    public void AddTiggerObj(UnityEngine.GameObject obj, System.Action<UnityEngine.Vector3> action)
    {
        // A second registration of the same object keeps the first action; remove it first to
        // replace it.
        if (!_triggerMap.ContainsKey(obj))
        {
            _triggerMap.Add(obj, action);
        }
    }

    public void RemoveTiggerObj(UnityEngine.GameObject obj)
    {
        if (_triggerMap.ContainsKey(obj))
        {
            _triggerMap.Remove(obj);
        }
    }

    public void SetMoveUpCallBack(FingerGestureCore.GestureCallBack callback)
    {
        _fingerGesture.SetMoveUpCallBack(callback);
    }

    public void SetMoveDownCallBack(FingerGestureCore.GestureCallBack callback)
    {
        _fingerGesture.SetMoveDownCallBack(callback);
    }

    public void SetMoveLeftCallBack(FingerGestureCore.GestureCallBack callback)
    {
        _fingerGesture.SetMoveLeftCallBack(callback);
    }

    public void SetMoveRightCallBack(FingerGestureCore.GestureCallBack callback)
    {
        _fingerGesture.SetMoveRightCallBack(callback);
    }

    //无输入处理
    private float _noInputDuration = 60f;
    private bool _enabledTimer = false;
    private float _currentTime = 0.0f;
    private Action _noInputCallBack = null;
    private Transform _heroTransform = null;
    private Vector3 _lastHeroPosition = Vector3.zero;

    void UpdateForNoInputCheck()
    {
        // Nothing is counted until the timer is enabled and a hero transform is set.
        if (_enabledTimer && _heroTransform != null)
        {
            if (Input.anyKeyDown)
            {
                _currentTime = 0.0f;
            }
            // _lastHeroPosition starts at zero, so a hero more than 5 units from the origin resets
            // the count on the first check.
            Vector3 heroPosition = _heroTransform.position;
            // A hero move of more than 5 units from where it last counted as input counts as input.
            if (Vector3.Distance(_lastHeroPosition, heroPosition) > 5f)
            {
                _currentTime = 0.0f;
                _lastHeroPosition = heroPosition;
            }
            if (_currentTime >= _noInputDuration)
            {
                if (_noInputCallBack != null)
                {
                    _noInputCallBack();
                }
                // Subtracting instead of zeroing repeats the callback each duration while idle;
                // e.g. with 60, reaching 60.02 leaves 0.02, so it fires again about 60 s later.
                _currentTime -= _noInputDuration;
            }
            _currentTime += Time.deltaTime;
        }
    }

    public void SetNoInputCallBack(Action callBack)
    {
        _noInputCallBack = callBack;
    }

    public void EnableNoInputTimer(bool enabled)
    {
        // Enabling or disabling restarts the count; the last hero position is kept.
        _currentTime = 0.0f;
        _enabledTimer = enabled;
    }

    public void SetNoInputDuration(float time)
    {
        // With a duration of 0, the check passes every frame, so the callback fires each frame.
        _noInputDuration = time;
    }

    public void SetHeroTransform(Transform trans)
    {
        _heroTransform = trans;
    }
}
