// Stand-in for the Unity engine's legacy Animation: clips are added by the host, and playing,
// crossfading, queueing and stopping keep the state that IsPlaying and the states report. Time
// advances each frame by the frame's delta times the state's speed.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueueMode
    {
        CompleteOthers = 0,
        PlayNow = 4
    }

    public class AnimationClip : Object
    {
        /// <summary>Host side: the clip's length in seconds.</summary>
        public float length { get; set; } = 1;

        /// <summary>Host side: the time last sampled, -1 before any.</summary>
        public float sampledTime { get; private set; } = -1;

        public void SampleAnimation(GameObject go, float time)
        {
            sampledTime = time;
        }
    }

    public class AnimationState
    {
        public string name { get; internal set; }
        public AnimationClip clip { get; internal set; }
        public float time { get; set; }
        public float speed { get; set; } = 1;

        /// <summary>Host side: the fade length of the crossfade that started it, 0 for a cut.</summary>
        public float fadeLength { get; internal set; }

        public float length
        {
            get { return clip.length; }
        }

        public float normalizedTime
        {
            get { return time / length; }
            set { time = value * length; }
        }
    }

    public class Animation : Behaviour
    {
        readonly Dictionary<string, AnimationState> m_states = new Dictionary<string, AnimationState>();
        readonly List<AnimationState> m_queue = new List<AnimationState>();
        AnimationState m_playing;

        public AnimationState this[string name]
        {
            get
            {
                AnimationState state;
                return m_states.TryGetValue(name, out state) ? state : null;
            }
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            m_states[newName] = new AnimationState { name = newName, clip = clip };
        }

        public bool Play(string animation)
        {
            return CrossFade(animation, 0);
        }

        public bool CrossFade(string animation, float fadeLength)
        {
            AnimationState state = this[animation];
            if (state == null)
                return false;
            m_queue.Clear();
            m_playing = state;
            state.fadeLength = fadeLength;
            return true;
        }

        public AnimationState CrossFadeQueued(string animation, float fadeLength, QueueMode queue)
        {
            AnimationState state = this[animation];
            if (state == null)
                return null;
            if (queue == QueueMode.PlayNow || m_playing == null)
                CrossFade(animation, fadeLength);
            else
            {
                state.fadeLength = fadeLength;
                m_queue.Add(state);
            }
            return state;
        }

        public AnimationState PlayQueued(string animation, QueueMode queue)
        {
            return CrossFadeQueued(animation, 0, queue);
        }

        public void Stop()
        {
            m_playing = null;
            m_queue.Clear();
        }

        public bool IsPlaying(string name)
        {
            return m_playing != null && m_playing.name == name;
        }

        /// <summary>A clip that reaches its end gives way to the next one queued.</summary>
        void Update()
        {
            if (m_playing == null)
                return;
            m_playing.time += Time.deltaTime * m_playing.speed;
            if (m_queue.Count > 0 && m_playing.time >= m_playing.length)
            {
                m_playing = m_queue[0];
                m_playing.time = 0;
                m_queue.RemoveAt(0);
            }
        }
    }
}
