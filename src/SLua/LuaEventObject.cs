/*
 * Forwards a GameObject's Unity lifecycle events (Start, OnEnable, OnDisable, OnDestroy) to
 * callbacks that script code installs through the four setters. An event with no callback set is
 * ignored.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SLua
{
    [CustomLuaClass]
    public class LuaEventObject : MonoBehaviour
    {
        Action m_startfunc;
        Action m_enablefunc;
        Action m_disablefunc;
        Action m_destroyfunc;

        void Start()
        {
            if (m_startfunc != null)
            {
                m_startfunc();
            }
        }

        void OnEnable()
        {
            if (m_enablefunc != null)
            {
                m_enablefunc();
            }
        }

        void OnDisable()
        {
            if (m_disablefunc != null)
            {
                m_disablefunc();
            }
        }

        void OnDestroy()
        {
            if (m_destroyfunc != null)
            {
                m_destroyfunc();
            }
        }

        /// <summary>
        /// Each setter replaces any earlier callback for its event, and passing null turns that
        /// event off again. A callback set after Start has already run is not called for that
        /// Start.
        /// </summary>
        public void SetStartFunc(Action luafunc)
        {
            m_startfunc = luafunc;
        }

        public void SetEnableFunc(Action luafunc)
        {
            m_enablefunc = luafunc;
        }

        public void SetDisableFunc(Action luafunc)
        {
            m_disablefunc = luafunc;
        }

        public void SetDestroyFunc(Action luafunc)
        {
            m_destroyfunc = luafunc;
        }
    }
}
