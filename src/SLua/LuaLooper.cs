/*
 * Runs a per-frame loop for script code. Update measures real elapsed time and, once a Lua state
 * exists, ticks the RMI manager and the Lua tick callback. It then advances the seconds-based and
 * frame-based timers and samples the frame rate. Timers live in two lists whose slots are reused
 * once expired. Every schedule call hands out a new integer key from one counter shared by both
 * kinds, and the Start, Stop and UnSchedule methods search for that key. WaitForEndOfFrame batches
 * callbacks and runs them from one coroutine at the end of the frame.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using SLua;

namespace SLua
{
    [CustomLuaClass]
	public class LuaLooper : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so GetInstance returns the most recently awakened instance and returns
        /// null before any Awake has run.
        /// </summary>
        static LuaLooper m_instance = null;

        public static LuaLooper GetInstance()
        {
            return m_instance;
        }

        bool isUpdate = false;
        public bool IsUpdate
        {
            get { return isUpdate; }
            set { isUpdate = value; }
        }

        bool isLateUpdate = false;
        public bool IsLateUpdate
        {
            get { return isLateUpdate; }
            set { isLateUpdate = value; }
        }

        bool isFixedUpdate = false;
        public bool IsFixedUpdate
        {
            get { return isFixedUpdate; }
            set { isFixedUpdate = value; }
        }

        Action tickUpdate;
        public Action TickUpdate
        {
            set
            {
                tickUpdate = value;
            }
        }

        Action<float> fpsUpdateFunction;
        public Action<float> FpsUpdateFunction
        {
            set
            {
                fpsUpdateFunction = value;
            }
        }

        private float m_lastTime = 0;
        private float m_curTime = 0;
        private float m_deltaTime = 0;
        //定时器任务列表
        class Timer
        {
            public System.Action<float> func; //回调函数
            public float interval; //回调间隔
            public int repeat;//重复次数, 如果是 -1 的话就是永远执行
            public float delay;//延迟时间，这个时间过了以后才会开始第一次执行
            public bool paused;//是否暂停计时
            /// <summary>
            /// Seconds accumulated toward the next call. After each call one interval is
            /// subtracted, so leftover time carries over.
            /// </summary>
            public float elapsed;
            public bool useDelay;//是否使用了delay
            public bool useForever;//是否是永远执行
            public int key;//定时器的key，可以用于控制定时器的开始、暂停、继续、结束
            /// <summary>
            /// Makes UpdateSchedule skip the first Update after scheduling, so the delta of that
            /// frame is not counted.
            /// </summary>
            public bool first = true;
            public bool isExpire = true;//定时器是否过期了

            /// <summary>
            /// Resets every field except key.
            /// </summary>
            public void Clear()
            {
                func = null;
                interval = 0;
                repeat = 0;
                delay = 0;
                paused = false;
                first = true;
                elapsed = 0;
                useDelay = false;
                useForever = false;
                isExpire = true;
            }
        }

        class FrameTimer
        {
            public System.Action<int> func; //回调函数
            public int interval; //回调间隔
            public int repeat;//重复次数, 如果是 -1 的话就是永远执行
            public int delay;//延迟时间，这个时间过了以后才会开始第一次执行
            public bool paused;//是否暂停计时
            public int elapsed;
            public bool useDelay;//是否使用了delay
            public bool useForever;//是否是永远执行
            public int key;//定时器的key，可以用于控制定时器的开始、暂停、继续、结束
            public bool isExpire = true;//定时器是否过期了

            public void Clear()
            {
                func = null;
                interval = 0;
                repeat = 0;
                delay = 0;
                paused = false;
                elapsed = 0;
                useDelay = false;
                useForever = false;
                isExpire = true;
            }
        }
        

        //定时器
        
        //记录一个新的key，方便全局访问
        private int m_newkey = 1;
        //定时器列表
        private List<Timer> m_timers = new List<Timer>();
        //回调列表
        private List<System.Action> m_callBacks = new List<System.Action>();
        //帧定时器
        private List<FrameTimer> m_frameTimers = new List<FrameTimer>();

        //监控相关
        private float m_lastCheckFPSInterval = 0;
        /// <summary>
        /// Frames counted since m_lastCheckFPSInterval, the start of the current sampling window.
        /// </summary>
        private int m_frames = 0;


        void Awake()
        {
            m_instance = this;
            // Starting both clocks here makes the first Update delta and the first FPS window
            // measure from Awake rather than from zero.
            m_lastTime = Time.realtimeSinceStartup;
            m_lastCheckFPSInterval = Time.realtimeSinceStartup;
            m_frames = 0;
        }
        
		void Update()
		{
            //update
            m_curTime = Time.realtimeSinceStartup;
            // realtimeSinceStartup ignores Time.timeScale, so seconds timers keep running when the
            // time scale is set to zero.
            m_deltaTime = m_curTime - m_lastTime;
            m_lastTime = m_curTime;

            if (LuaStack.state != IntPtr.Zero)
            {
                RMI.CRmiManager.Instance.Update();
                tickUpdate();
            }

            if (m_timers.Count > 0)
            {
                UpdateSchedule(m_deltaTime);
            }

            if (m_frameTimers.Count > 0)
            {
                UpdateFrameSchedule(Time.frameCount);
            }

            UpdateFPSRate(m_curTime);
        }

        void UpdateFPSRate(float time)
        {
            m_frames++;
            // Reports once a window exceeds two seconds. For example, 125 frames over 2.05 s gives
            // about 61 fps, and then the count and window restart.
            if (time > m_lastCheckFPSInterval + 2.0f)
            {
                float fps = m_frames / (time - m_lastCheckFPSInterval);
                m_frames = 0;
                m_lastCheckFPSInterval = time;
                if (fpsUpdateFunction != null)
                {
                    fpsUpdateFunction(fps);
                }
            }
        }

        /** 定时器的超简单实现，不用于重要的地方 
         *  
         * */
        //定时器列表，每次创建一个新的定时器就塞到这里面，那么定时器就会在update中自动刷新了

        private void UpdateSchedule(float deltaTime)
        {
            for (int index = 0; index < m_timers.Count; index++)
            {
                Timer t = m_timers[index];
                // The key is captured before any callback runs. If the callback unschedules this
                // timer and a new Schedule call reuses the same slot, the key changes. The loop
                // then stops touching the slot, which now belongs to the new timer.
                int key = t.key;
                if (t.paused || t.isExpire)
                {
                    continue;
                }

                if (t.first)
                {
                    t.first = false;
                    continue;
                }

                t.elapsed += deltaTime;

                //延迟
                if (t.useDelay)
                {
                    if (t.elapsed < t.delay)
                    {
                        continue;
                    }

                    // A delayed timer fires once when the delay has passed and counts that as one
                    // repeat. It then falls through to the interval loop, which can fire again in
                    // the same frame if the leftover time already covers an interval. The callback
                    // always receives the configured interval, not the measured time.
                    t.func(t.interval);

                    if (key != t.key)
                    {
                        continue;
                    }

                    t.elapsed -= t.delay;
                    t.useDelay = false;

                    if (!t.useForever)
                    {
                        t.repeat--;
                        if (t.repeat <= 0)
                        {
                            t.isExpire = true;
                            t.func = null;
                            continue;
                        }
                    }
                }

                // A non-positive interval means once per frame: elapsed equals this frame's delta,
                // so the loop fires once and brings elapsed back to zero.
                float interval = t.interval > 0f ? t.interval : deltaTime;

                // The loop catches up after a long frame. With interval 0.5 and 1.2 s elapsed, it
                // fires twice and keeps 0.2 s for the next frame. Pausing or expiring the timer
                // from inside the callback stops the catch-up.
                while (t.elapsed >= interval)
                {
                    if (t.paused || t.isExpire)
                    {
                        break;
                    }

                    t.func(t.interval);

                    if (key != t.key)
                    {
                        break;
                    }

                    t.elapsed -= interval;

                    if (!t.useForever)
                    {
                        // repeat counts the calls left. ScheduleOnce passes 0, which drops to -1
                        // after the first call and expires the timer, so 0 and 1 both give a
                        // single call.
                        t.repeat--;
                        if (t.repeat <= 0)
                        {
                            t.isExpire = true;
                            t.func = null;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For frame timers, elapsed is the absolute frame number of the next fire, not a count.
        /// delay is likewise the absolute frame at which the delay ends.
        /// </summary>
        private void UpdateFrameSchedule(int frame)
        {
            for (int index = 0; index < m_frameTimers.Count; index++)
            {
                FrameTimer t = m_frameTimers[index];
                int key = t.key;
                if (t.paused || t.isExpire)
                {
                    continue;
                }

                // When the delay frame is reached nothing fires; the next call is set one interval
                // later. FrameScheduleOnce(f, 3) at frame 100 sets delay and elapsed to 103. At
                // frame 103 it reaches the delay and moves elapsed to 106, and it fires at frame
                // 106.
                if (t.useDelay)
                {
                    if (frame < t.delay)
                    {
                        continue;
                    }
                    t.elapsed = t.interval + frame;
                    t.useDelay = false;
                }
                else
                {
                    if (frame < t.elapsed)
                    {
                        continue;
                    }

                    t.func(t.interval);
                    if (key != t.key)
                    {
                        continue;
                    }

                    // The next call is measured from the current frame, not from the frame it was
                    // due. A call that runs late therefore shifts later calls instead of being
                    // made up.
                    t.elapsed = t.interval + frame;

                    if (!t.useForever)
                    {
                        t.repeat--;
                        if (t.repeat <= 0)
                        {
                            t.isExpire = true;
                            t.func = null;
                        }
                    }
                }
            }
        }

        //repat(-1 repeat forever) delay(delay seconds start first time)
        public int Schedule(System.Action<float> func, float interval, int repeat, float delay, bool paused)
        {
            //在有超时的定时器中找一个可用的
            Timer timer = null;
            {
                // An expired slot is reused before the list grows. The list only shrinks through
                // ClearInvalidTimers or ClearTimers.
                int count = m_timers.Count;
                for (int i = 0; i < count; i++)
                {
                    Timer obj = m_timers[i];
                    if (obj.isExpire)
                    {
                        timer = obj;
                        break;
                    }
                }
                //没找到就创建一个新的，然后放在列表中
                if (timer == null)
                {
                    timer = new Timer();
                    m_timers.Add(timer);
                }
            }

            //设置Timer信息
            timer.func = func;
            timer.interval = interval;
            timer.repeat = repeat;
            timer.delay = delay;
            timer.paused = paused;
            timer.elapsed = 0;
            // A positive delay sends the first call through the delay branch of UpdateSchedule.
            // Any repeat of -1 or below runs forever.
            timer.useDelay = delay > 0f;
            timer.useForever = repeat <= -1;
            timer.isExpire = false;
            timer.key = m_newkey;
            timer.first = true;
            m_newkey++;

            //返回一个唯一的key，方便外部控制
            return timer.key;
        }

        public int FrameSchedule(System.Action<int> func, int interval, int repeat, int delay, bool paused)
        {
            //在有超时的定时器中找一个可用的
            FrameTimer timer = null;
            {
                int count = m_frameTimers.Count;
                for (int i = 0; i < count; i++)
                {
                    FrameTimer obj = m_frameTimers[i];
                    if (obj.isExpire)
                    {
                        timer = obj;
                        break;
                    }
                }

                //没找到就创建一个新的，然后放在列表中
                if (timer == null)
                {
                    timer = new FrameTimer();
                    m_frameTimers.Add(timer);
                }
            }

            //设置Timer信息
            timer.func = func;
            timer.interval = interval;
            timer.repeat = repeat;
            // With no delay, the first call comes interval frames from now. FrameSchedule(f, 2, 3,
            // 0, false) at frame 50 fires at frames 52, 54 and 56, then expires.
            timer.delay = Time.frameCount + delay;
            timer.paused = paused;
            timer.elapsed = Time.frameCount + interval;
            timer.useDelay = delay > 0;
            timer.useForever = repeat <= -1;
            timer.isExpire = false;
            timer.key = m_newkey;
            m_newkey++;
            //返回一个唯一的key，方便外部控制
            return timer.key;
        }

        public int ScheduleAlways(System.Action<float> func, float interval, float delay, bool paused)
        {
            return Schedule(func, interval, -1, delay, paused);
        }

        public int FrameScheduleAlways(System.Action<int> func, int interval, int delay, bool paused)
        {
            return FrameSchedule(func, interval, -1, delay, paused);
        }

        public int ScheduleOnce(System.Action<float> func, float delay, bool paused)
        {
            // Reuses delay as the interval, with repeat 0. A positive delay fires once through the
            // delay branch. A delay of 0 gives a once-per-frame interval, so the timer fires on
            // the second Update after scheduling and then expires.
            return Schedule(func, delay, 0, delay, paused);
        }

        public int FrameScheduleOnce(System.Action<int> func, int delay, bool paused)
        {
            return FrameSchedule(func, delay, 0, delay, paused);
        }

        /// <summary>
        /// Marks the slot expired and drops the callback, but leaves the slot in the list for
        /// reuse. An unknown key does nothing, and only seconds timers are searched.
        /// </summary>
        public void UnSchedule(int key)
        {
            //找到key对应的Time
            int count = m_timers.Count;
            for (int i = 0; i < count; i++)
            {
                Timer obj = m_timers[i];
                if (obj.key == key)
                {
                    obj.isExpire = true;
                    obj.func = null;
                    break;
                }
            }
        }

        public void UnFrameSchedule(int key)
        {
            //找到key对应的Time
            int count = m_frameTimers.Count;
            for (int i = 0; i < count; i++)
            {
                FrameTimer obj = m_frameTimers[i];
                if (obj.key == key)
                {
                    obj.isExpire = true;
                    obj.func = null;
                    break;
                }
            }
        }

        /// <summary>
        /// Resumes the seconds timer with this key and restarts its count from zero. A pending
        /// delay still applies, because useDelay is left as it was.
        /// </summary>
        public void StartSchedule(int key)
        {
            int count = m_timers.Count;
            for (int i = 0; i < count; i++)
            {
                Timer obj = m_timers[i];
                if (obj.key == key)
                {
                    obj.paused = false;
                    obj.elapsed = 0;
                    break;
                }
            }
        }

        /// <summary>
        /// Pauses without resetting elapsed. It searches only m_timers, so a frame timer's key has
        /// no effect here.
        /// </summary>
        public void StopSchedule(int key)
        {
            int count = m_timers.Count;
            for (int i = 0; i < count; i++)
            {
                Timer obj = m_timers[i];
                if (obj.key == key)
                {
                    obj.paused = true;
                    break;
                }
            }
        }

        public void ClearTimers()
        {
            m_timers.Clear();
            m_frameTimers.Clear();
        }

        //移除已过期的定时器
        public void ClearInvalidTimers()
        {
            // Builds new lists holding only live timers and swaps them in, which drops expired
            // slots. Keys of live timers are unchanged.
            List<Timer> timerList = new List<Timer>();
            int count = m_timers.Count;
            Timer timer = null;
            for (int i = 0; i < count; i++)
            {
                timer = m_timers[i];
                if (!timer.isExpire)
                {
                    timerList.Add(timer);
                }
            }
            m_timers = timerList;

            List<FrameTimer> frameTimerList = new List<FrameTimer>();
            count = m_frameTimers.Count;
            FrameTimer frameTimer = null;
            for (int i = 0; i < count; i++)
            {
                frameTimer = m_frameTimers[i];
                if (!frameTimer.isExpire)
                {
                    frameTimerList.Add(frameTimer);
                }
            }
            m_frameTimers = frameTimerList;
        }

        //等待本帧结束后执行回调函数
        public void WaitForEndOfFrame(System.Action callBack)
        {
            // Only the callback that finds the list empty starts the coroutine. Later ones join
            // the pending batch.
            if (m_callBacks.Count > 0)
            {
                m_callBacks.Add(callBack);
            }
            else
            {
                m_callBacks.Add(callBack);
                StartCoroutine(EndOfFrameCoroutine());
            }
        }
        System.Collections.IEnumerator EndOfFrameCoroutine()
        {
            yield return new WaitForEndOfFrame();
            // The batch is copied first, so callbacks added while it runs go into m_callBacks and
            // not into the list being iterated.
            List<System.Action> calls = new List<System.Action>(m_callBacks);
            // Clearing before the calls lets a callback that waits again start the next batch.
            m_callBacks.Clear();
            foreach (System.Action call in calls)
            {
                call();
            }
        }
	}
}
