/*
 * Maps integer states to legacy Animation clip names and default cross-fade lengths read from JSON
 * in Awake. Its Lua methods look a state up and then play, cross-fade, queue or sample its clip,
 * or change its speed or time. Every public method returning bool gives false when the object has
 * no Animation component or the state is unknown. The two queued methods can repeat through
 * LuaLooper timers whose keys are kept, so StopMotionTimer can pause or restart them and OnDestroy
 * can unschedule them.
 */
using System;
using System.Collections.Generic;
using SLua;
using UnityEngine;

/// <summary>
/// 动作过渡
/// </summary>
[CustomLuaClass]
public class MotionBlend : MonoBehaviour
{
    /// <summary>
    /// A state's clip name and its default cross-fade length, used by CrossFadeNewAction, by
    /// CrossFade with a negative blend value and by CrossFadeQueued.
    /// </summary>
    public class BlendInfo
    {
        public String action;
        public float value;

        public BlendInfo(String a, float v)
        {
            action = a;
            value = v;
        }
    }

    /// <summary>
    /// JsonUtility fills these by field name, so textAsset must hold an object whose list array has
    /// entries with state, action and blendValue.
    /// </summary>
    [Serializable]
    public class StateBlendInfo
    {
        public int state;
        public String action = String.Empty;
        public float blendValue;
    }

    [Serializable]
    public class StateBlendInfos
    {
        public List<StateBlendInfo> list = new List<StateBlendInfo>();
    }

    private Animation m_animation;

    public TextAsset textAsset;

    /// <summary>
    /// Public and filled in Awake; a repeated state in the JSON makes Add throw.
    /// </summary>
    public Dictionary<int, BlendInfo> motionBlends = new Dictionary<int, BlendInfo>();

    /// <summary>
    /// Keys of interval timers from the queued methods; the list is cleared only in OnDestroy, so
    /// Stop pauses these timers rather than dropping them.
    /// </summary>
    private List<int> m_motionTimerKeys = new List<int>();

    private void Awake()
    {
        // The Animation must be on this same object; without it every play method returns false.
        m_animation = GetComponent<Animation>();
        if (textAsset != null)
        {
            StateBlendInfo info;
            StateBlendInfos infos = JsonUtility.FromJson<StateBlendInfos>(textAsset.text);
            for (int i = 0, count = infos.list.Count; i < count; ++i)
            {
                info = infos.list[i];
                motionBlends.Add(info.state, new BlendInfo(info.action, info.blendValue));
            }
        }
    }

    /// <summary>
    /// Unschedules every recorded interval timer so none runs after this component is gone.
    /// </summary>
    private void OnDestroy()
    {
        LuaLooper looper = LuaLooper.GetInstance();
        for (int i = 0, count = m_motionTimerKeys.Count; i < count; ++i)
        {
            looper.UnSchedule(m_motionTimerKeys[i]);
        }
        m_motionTimerKeys.Clear();
    }

    /* 
     * speed = 1 表速度, 数值越大, 速度越快
     */
    public bool PlayNewAction(int state)
    {
        return PlayNewAction(state, 0, 1);
    }

    public bool PlayNewAction(int state, float normalizedTime)
    {
        return PlayNewAction(state, normalizedTime, 1);
    }
    
    /// <summary>
    /// Sets the clip's start point and speed before Play, so playback begins at normalizedTime with
    /// that speed. The action must name a clip on the Animation; otherwise m_animation[info.action]
    /// is null and the next line throws.
    /// </summary>
    public bool PlayNewAction(int state, float normalizedTime, float speed)
    {
        if (m_animation == null)
        {
            return false;
        }

        BlendInfo info = null;
        if (motionBlends.TryGetValue(state, out info))
        {
            AnimationState animState = m_animation[info.action];
            animState.normalizedTime = normalizedTime;
            animState.speed = speed;
            m_animation.Play(info.action);
            return true;
        }
        return false;
    }

    public bool CrossFadeNewAction(int state)
    {
        return CrossFadeNewAction(state, 0, 1);
    }

    public bool CrossFadeNewAction(int state, float normalizedTime)
    {
        return CrossFadeNewAction(state, normalizedTime, 1);
    }

    public bool CrossFadeNewAction(int state, float normalizedTime, float speed)
    {
        if (m_animation == null)
        {
            return false;
        }

        BlendInfo info = null;
        if (motionBlends.TryGetValue(state, out info))
        {
            AnimationState animState = m_animation[info.action];
            animState.normalizedTime = normalizedTime;
            animState.speed = speed;
            // Fades over the state's configured length, unlike CrossFadeNewActionWithBlend, which
            // takes the length from its caller.
            m_animation.CrossFade(info.action, info.value);

            return true;
        }
        return false;
    }

    public bool CrossFadeNewActionWithBlend(int state, float blendValue)
    {
        return CrossFadeNewActionWithBlend(state, blendValue, 0, 1);
    }

    public bool CrossFadeNewActionWithBlend(int state, float blendValue, float normalizedTime)
    {
        return CrossFadeNewActionWithBlend(state, blendValue, normalizedTime, 1);
    }

    public bool CrossFadeNewActionWithBlend(int state, float blendValue, float normalizedTime, float speed)
    {
        if (m_animation == null)
        {
            return false;
        }

        BlendInfo info = null;
        if (motionBlends.TryGetValue(state, out info))
        {
            AnimationState animState = m_animation[info.action];
            animState.normalizedTime = normalizedTime;
            animState.speed = speed;
            m_animation.CrossFade(info.action, blendValue);
            return true;
        }
        return false;
    }

    /// <summary>
    /// 播放动作
    /// </summary>
    /// <param name="state">Adventurer.EntityGesture</param>
    /// <returns>是否播放成功</returns>
    public bool Play(int state)
    {
        if (m_animation == null)
        {
            return false;
        }

        BlendInfo info = null;
        if (motionBlends.TryGetValue(state, out info))
        {
            m_animation.Play(info.action);
            return true;
        }
        return false;
    }

    public bool CrossFade(int state)
    {
        // -1 stands for the state's configured fade length, since any negative blendValue is
        // replaced by info.value.
        return CrossFade(state, -1);
    }

    public bool CrossFade(int state, float blendValue)
    {
        if (m_animation == null)
        {
            return false;
        }

        BlendInfo info = null;
        if (motionBlends.TryGetValue(state, out info))
        {
            blendValue = blendValue < 0 ? info.value : blendValue;
            m_animation.CrossFade(info.action, blendValue);
            return true;
        }
        return false;
    }

    /// <summary>
    /// 设置动画播放速度 1表示速度，数值越大，播放的速度越快
    /// </summary>
    public bool SetActionSpeed(int state, float speed)
    {
        if (m_animation == null)
        {
            return false;
        }

        BlendInfo info = null;
        if (motionBlends.TryGetValue(state, out info))
        {
            m_animation[info.action].speed = speed;
            return true;
        }
        return false;
    }

    /// <summary>
    /// 设置当前动画的播放时间 （0-1）的浮点数
    /// </summary>
    public bool SetActionNormalizedTime(int state, float normalizedTime)
    {
        if (m_animation == null)
        {
            return false;
        }

        BlendInfo info = null;
        if (motionBlends.TryGetValue(state, out info))
        {
            m_animation[info.action].normalizedTime = normalizedTime;
            return true;
        }
        return false;
    }

    /// <summary>
    /// With canTransitionToSelf, the speed is set and a cross-fade is always requested; &amp;&amp;
    /// stops at the first failure, so an unknown state returns false without a fade. Otherwise the
    /// fade starts only if the clip is not already playing, so a running clip only has its speed
    /// changed, and the result reflects SetActionSpeed alone.
    /// </summary>
    private bool CrossFadeWithSpeed_Internal(int state, float speed, bool canTransitionToSelf = true)
    {
        if (canTransitionToSelf)
        {
            if (SetActionSpeed(state, speed) && CrossFade(state))
            {
                return true;
            }
        }
        else
        {
            if (!IsPlaying(state)) CrossFade(state);
            if (SetActionSpeed(state, speed))
            {
                return true;
            }
        }

        return false;
    }

    public bool CrossFadeWithSpeed(int state, float speed)
    {
        return CrossFadeWithSpeed_Internal(state, speed, true);
    }

    public bool CrossFadeWithSpeed(int state, float speed, bool canTransitionToSelf)
    {
        return  CrossFadeWithSpeed_Internal(state, speed, canTransitionToSelf);
    }

    public bool CrossFadeWithNormalizedTime(int state, float normalizedTime)
    {
        // normalizedTime is set before the fade, and the fade is skipped when the state is
        // unknown.
        if (SetActionNormalizedTime(state, normalizedTime) && CrossFade(state))
        {
            return true;
        }
        return false;
    }

    public void SampleAnimation(int state, float normalizedTime)
    {
        if (m_animation == null)
        {
            return;
        }

        BlendInfo info = null;
        if (motionBlends.TryGetValue(state, out info))
        {
            // normalizedTime is clamped to 0 to 1 and every clip is stopped before the object is
            // posed; 0.5 on a 2-second clip poses it at 1 second.
            if (normalizedTime > 1.0f)
                normalizedTime = 1.0f;
            else if (normalizedTime < 0.0f)
                normalizedTime = 0.0f;
            m_animation.Stop();
            AnimationClip clip = m_animation[info.action].clip;
            clip.SampleAnimation(this.gameObject, normalizedTime * clip.length);
        }
    }

    /// <summary>
    /// 动作叠加
    /// </summary>
    public bool CrossFadeQueued(int state, QueueMode queueMode, bool checkSame, float interval)
    {
        if (m_animation == null)
        {
            return false;
        }

        BlendInfo info = null;
        if (motionBlends.TryGetValue(state, out info))
        {
            // With checkSame, a run is skipped while the clip is still playing, so a repeating
            // timer does not queue it again during playback.
            Action doAction = () =>
            {
                if (checkSame && m_animation.IsPlaying(info.action))
                {
                    return;
                }
                m_animation.CrossFadeQueued(info.action, info.value, queueMode);
            };
            // A positive interval hands the action to LuaLooper.ScheduleAlways with that interval
            // and records the key; otherwise it runs once, now. Either way the result is true once
            // the state is known.
            if (interval > 0)
            {
                int key = LuaLooper.GetInstance().ScheduleAlways(delegate (float del)
                {
                    doAction();
                }, interval, 0, false);
                m_motionTimerKeys.Add(key);
            }
            else
            {
                doAction();
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// 动作叠加
    /// </summary>
    public bool PlayQueued(int state, QueueMode queueMode, bool checkSame, float interval)
    {
        if (m_animation == null)
        {
            return false;
        }

        BlendInfo info = null;
        if (motionBlends.TryGetValue(state, out info))
        {
            Action doAction = () =>
            {
                if (checkSame && m_animation.IsPlaying(info.action))
                {
                    return;
                }
                m_animation.PlayQueued(info.action, queueMode);
            };
            // Same scheduling as CrossFadeQueued, but the queued clip starts without a fade.
            if (interval > 0)
            {
                int key = LuaLooper.GetInstance().ScheduleAlways(delegate (float del)
                {
                    doAction();
                }, interval, 0, false);
                m_motionTimerKeys.Add(key);
            }
            else
            {
                doAction();
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Timers are paused, not removed, so StopMotionTimer(false) can start them again; then every
    /// clip on the Animation stops.
    /// </summary>
    public void Stop()
    {
        StopMotionTimer(true);
        if (m_animation != null)
        {
            m_animation.Stop();
        }
    }

    private bool IsPlaying(String action)
    {
        if (m_animation == null)
        {
            return false;
        }
        return m_animation.IsPlaying(action);
    }

    /// <summary>
    /// Used by CrossFadeWithSpeed_Internal; an unknown state counts as not playing.
    /// </summary>
    private bool IsPlaying(int state)
    {
        if (m_animation == null)
        {
            return false;
        }

        BlendInfo info = null;
        if (motionBlends.TryGetValue(state, out info))
        {
            return m_animation.IsPlaying(info.action);
        }
        return false;
    }

    /// <summary>
    /// 停止定时动作
    /// </summary>
    /// <param name="check">
    /// true 停止定时器
    /// false 重新启动定时器
    /// </param>
    public void StopMotionTimer(bool check)
    {
        LuaLooper looper = LuaLooper.GetInstance();
        for (int i = 0, count = m_motionTimerKeys.Count; i < count; ++i)
        {
            if (check)
            {
                looper.StopSchedule(m_motionTimerKeys[i]);
            }
            else
            {
                looper.StartSchedule(m_motionTimerKeys[i]);
            }
        }
    }
}
