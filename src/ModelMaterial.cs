/*
 * Drives the _Color and _WaterSwitch shader values of the first renderer found on or under this
 * object through a MaterialPropertyBlock shared by all instances. DoAlpha and PlayHitFlash animate
 * the colour with a LuaLooper timer, and only one timer runs per component because these methods,
 * SetAlpha and Clear each unschedule the previous one first. Each method that touches the renderer
 * returns early when none was found.
 */
using UnityEngine;
using SLua;

[CustomLuaClass]
public class ModelMaterial : MaterialBase
{
    /// <summary>
    /// Colours start from Color.black, so rgb starts at 0 and alpha at 1; a hit flash blends toward
    /// grey 0.4 over m_restoreTime seconds.
    /// </summary>
    private Color m_origColor = Color.black;
    private Color m_flashColor = new Color(0.4f, 0.4f, 0.4f, 1);
    private float m_restoreTime = 0.15f;
    private Color m_curColor;

    /// <summary>
    /// 0 means no timer is scheduled.
    /// </summary>
    private int m_timerKey = 0;
    private Renderer m_renderer;
    private float m_runTime = 0;
    private static int colorID;
    private static int waterID;

    void Awake()
    {
        // The static ids and block are created by whichever instance wakes first and are shared
        // after that.
        if (prop == null)
        {
            colorID = Shader.PropertyToID("_Color");
            waterID = Shader.PropertyToID("_WaterSwitch");
            prop = new MaterialPropertyBlock();
        }

        m_renderer = this.transform.GetComponentInChildren<Renderer>();

        if (m_renderer != null)
        {
            m_renderer.GetPropertyBlock(prop);
        }
    }

    /// <summary>
    /// Unschedules the running colour timer, so none runs against this destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        if (m_timerKey != 0)
        {
            LuaLooper.GetInstance().UnSchedule(m_timerKey);
        }
    }

    public override void DoAlpha(float alpha, float time)
    {
        if (m_renderer == null)
            return;

        if (m_timerKey != 0)
        {
            LuaLooper.GetInstance().UnSchedule(m_timerKey);
        }

        SetColor(m_origColor);
        m_runTime = 0;
        m_timerKey = LuaLooper.GetInstance().Schedule(delegate(float del)
        {
            m_runTime += Time.deltaTime;
            float percent = m_runTime / time;
            if (percent >= 1)
            {
                Color toColor = m_origColor;
                toColor.a = alpha;
                SetColor(toColor);

                // The timer unschedules itself and clears the key once the target alpha is
                // reached.
                LuaLooper.GetInstance().UnSchedule(m_timerKey);
                m_timerKey = 0;
            }
            else
            {
                Color newColor = m_origColor;
                // Elapsed time grows by Time.deltaTime per tick. With alpha 0 and time 0.5, after
                // 0.25 s percent is 0.5, so alpha is (0 - 1) * 0.5 + 1 = 0.5.
                newColor.a = (alpha - m_origColor.a) * percent + m_origColor.a;
                SetColor(newColor);
            }
            
        }, 0, -1, 0, false);

    }

    public override void PlayHitFlash()
    {
        if (m_renderer == null)
            return;

        if (m_timerKey != 0)
        {
            LuaLooper.GetInstance().UnSchedule(m_timerKey);
        }

        SetColor(m_origColor);
        m_runTime = 0;
        m_timerKey = LuaLooper.GetInstance().Schedule(delegate(float del)
        {
            m_runTime += Time.deltaTime;
            float percent = m_runTime / m_restoreTime;
            if (percent >= 1)
            {
                SetColor(m_origColor);
                LuaLooper.GetInstance().UnSchedule(m_timerKey);
                m_timerKey = 0;
            }
            else
            {
                // The colour ramps from black toward the flash grey over 0.15 s and then snaps
                // back to the original; halfway it is rgb 0.2 with alpha still 1.
                Color newColor = (m_flashColor - m_origColor) * percent + m_origColor;
                SetColor(newColor);
            }
        }, 0, -1, 0, false);
    }

    private void SetColor(Color color)
    {
        // Reading the renderer's block first keeps values already set on it, such as _WaterSwitch,
        // because the same static block serves every instance.
        m_renderer.GetPropertyBlock(prop);
        prop.SetColor(colorID, color);
        m_renderer.SetPropertyBlock(prop);
    }

    public override void SetAlpha(float value)
    {
        if (m_renderer == null)
            return;

        if (m_timerKey != 0)
        {
            LuaLooper.GetInstance().UnSchedule(m_timerKey);
        }
        m_timerKey = 0;

        Color newColor = m_origColor;
        newColor.a = value;
        SetColor(newColor);
    }

    public override void WaterSwitch(int value)
    {
        if (m_renderer == null)
            return;

        m_renderer.GetPropertyBlock(prop);
        prop.SetFloat(waterID, value);
        m_renderer.SetPropertyBlock(prop);
    }

    public override void EnableKeyword(string key)
    {
        
    }

    public override void DisableKeyword(string key)
    {
        
    }

    public override void SetInt(string name, int value)
    {
        
    }

    public override void SetFloat(string name, float value)
    {
        
    }

    public override void Clear()
    {
        // The timer is cancelled even when no renderer was found; only the colour reset needs one.
        if (m_timerKey != 0)
        {
            LuaLooper.GetInstance().UnSchedule(m_timerKey);
        }
        m_timerKey = 0;
        if (m_renderer == null)
            return;
        SetColor(m_origColor);
    }

    /// <summary>
    /// Shared by all instances and left null until the first Awake.
    /// </summary>
    private static MaterialPropertyBlock prop = null;
}
