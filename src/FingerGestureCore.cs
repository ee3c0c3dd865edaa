using UnityEngine;

/// <summary>
/// Tells a swipe from a tap. A release far enough from its press is a swipe, and the callback of
/// its main direction runs.
/// </summary>
public class FingerGestureCore
{
    public delegate void GestureCallBack();

    // Screen pixels between press and release that make a swipe.
    private const float SwipeDistance = 50f;

    private bool m_isDown = false;
    private Vector2 m_downPosition;
    private GestureCallBack m_moveUp;
    private GestureCallBack m_moveDown;
    private GestureCallBack m_moveLeft;
    private GestureCallBack m_moveRight;

    public void PointerDown(Vector2 position)
    {
        m_isDown = true;
        m_downPosition = position;
    }

    /// <summary>
    /// Returns true when the release ends a swipe.
    /// </summary>
    public bool PointerUp(Vector2 position)
    {
        if (!m_isDown)
            return false;
        m_isDown = false;

        Vector2 delta = position - m_downPosition;
        if (Mathf.Abs(delta.x) < SwipeDistance && Mathf.Abs(delta.y) < SwipeDistance)
            return false;

        GestureCallBack callback;
        if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
            callback = delta.x > 0 ? m_moveRight : m_moveLeft;
        else
            callback = delta.y > 0 ? m_moveUp : m_moveDown;
        if (callback != null)
            callback();
        return true;
    }

    public void SetMoveUpCallBack(GestureCallBack callback)
    {
        m_moveUp = callback;
    }

    public void SetMoveDownCallBack(GestureCallBack callback)
    {
        m_moveDown = callback;
    }

    public void SetMoveLeftCallBack(GestureCallBack callback)
    {
        m_moveLeft = callback;
    }

    public void SetMoveRightCallBack(GestureCallBack callback)
    {
        m_moveRight = callback;
    }
}
