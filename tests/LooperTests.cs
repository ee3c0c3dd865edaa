/*
 * Covers frame-driven components: the looper's second- and frame-based timers, end-of-frame
 * callbacks, tick and FPS report; the Lua event object's lifecycle callbacks; and the motion
 * blend, whose table maps state numbers to clips and fade lengths. Each test logs events or reads
 * animation state after set numbers of frames and asserts the exact outcome.
 */
using System;
using System.Collections.Generic;
using SLua;
using UnityEngine;
using Xunit;

public class LuaLooperTests : TestScene
{
    readonly List<string> log = new List<string>();
    readonly LuaLooper looper;

    public LuaLooperTests()
    {
        looper = new GameObject("looper").AddComponent<LuaLooper>();
    }

    [Fact]
    public void SecondTimersFireAfterDelayIntervalAndRepeat()
    {
        // Expected: the repeating timer at frames 2 and 4, the one-shot at 3 with argument 0.5,
        // and the always timer at frame 12 only, because it is stopped over frames 5 to 8. The
        // 0.25 s timer fires four times in frame 14, whose delta is 1 s, and nothing fires after
        // ClearTimers.
        looper.ScheduleOnce(d => log.Add("o" + Time.frameCount + ":" + d), 0.5f, false);
        looper.Schedule(d => log.Add("r" + Time.frameCount), 0.5f, 2, 0.25f, false);
        int always = looper.ScheduleAlways(d => log.Add("a" + Time.frameCount), 1f, 0, false);
        Frames(4, 0.25f);
        looper.ClearInvalidTimers();
        looper.StopSchedule(always);
        Frames(4, 0.25f);
        looper.StartSchedule(always);
        Frames(4, 0.25f);
        looper.UnSchedule(always);
        looper.ScheduleAlways(d => log.Add("f" + Time.frameCount), 0.25f, 0, false);
        Frames(1, 0.25f);
        Frames(1, 1f);
        looper.ClearTimers();
        Frames(2, 1f);
        Assert.Equal("r2 o3:0.5 r4 a12 f14 f14 f14 f14", string.Join(" ", log));
    }

    [Fact]
    public void FrameTimersFireOnDueFrames()
    {
        // Expected: the every-frame timer at frames 1 to 3 until it is removed, the two-frame
        // timer at 2 and 4, the once timer at 6, and the one added after frame 3 at 7.
        looper.FrameSchedule(f => log.Add("s" + Time.frameCount), 2, 2, 0, false);
        looper.FrameScheduleOnce(f => log.Add("o" + Time.frameCount), 3, false);
        int always = looper.FrameScheduleAlways(f => log.Add("a" + Time.frameCount), 1, 0, false);
        Frames(3);
        looper.UnFrameSchedule(always);
        looper.FrameScheduleOnce(f => log.Add("d" + Time.frameCount), 2, false);
        Frames(5);
        Assert.Equal("a1 s2 a2 a3 s4 o6 d7", string.Join(" ", log));
    }

    [Fact]
    public void TickEndOfFrameAndFpsReport()
    {
        looper.TickUpdate = () => log.Add("t");
        looper.FpsUpdateFunction = fps => log.Add("f" + fps);
        // The Lua state is open only for frame 1, and TickUpdate logs only in that frame.
        LuaStack.state = LuaDLL.luaL_newstate();
        // e3 is queued from inside e1 yet is logged right after e2.
        looper.WaitForEndOfFrame(() => { log.Add("e1"); looper.WaitForEndOfFrame(() => log.Add("e3")); });
        looper.WaitForEndOfFrame(() => log.Add("e2"));
        Frames(1, 0.25f);
        LuaDLL.lua_close(LuaStack.state);
        LuaStack.state = IntPtr.Zero;
        // The FPS report first appears in the ninth frame, with the value 4, which matches 0.25 s
        // frames.
        Frames(7, 0.25f);
        log.Add("|");
        Frames(1, 0.25f);
        Assert.Equal("t e1 e2 e3 | f4", string.Join(" ", log));
    }
}

/// <summary>
/// Expected order: start, then disable and enable for SetActive false and true, then disable and
/// destroy on Destroy; no enable is logged before start.
/// </summary>
public class LuaEventObjectTests : TestScene
{
    [Fact]
    public void LifecycleCallbacksRun()
    {
        List<string> log = new List<string>();
        GameObject go = new GameObject();
        LuaEventObject events = go.AddComponent<LuaEventObject>();
        events.SetStartFunc(() => log.Add("start"));
        events.SetEnableFunc(() => log.Add("enable"));
        events.SetDisableFunc(() => log.Add("disable"));
        events.SetDestroyFunc(() => log.Add("destroy"));
        Frames(2);
        go.SetActive(false);
        go.SetActive(true);
        UnityEngine.Object.Destroy(go);
        Assert.Equal("start disable enable disable destroy", string.Join(" ", log));
    }
}

public class MotionBlendTests : TestScene
{
    readonly Animation anim;
    readonly MotionBlend blend;

    public MotionBlendTests()
    {
        // The table maps state 1 to idle with fade 0.3 and state 2 to run with fade 0.2; both
        // clips last 2 s.
        new GameObject("looper").AddComponent<LuaLooper>();
        GameObject go = new GameObject("hero");
        go.SetActive(false);
        anim = go.AddComponent<Animation>();
        anim.AddClip(new AnimationClip { length = 2 }, "idle");
        anim.AddClip(new AnimationClip { length = 2 }, "run");
        blend = go.AddComponent<MotionBlend>();
        blend.textAsset = new TextAsset(Text("{\"list\":[{\"state\":1,\"action\":\"idle\",\"blendValue\":0.3},{\"state\":2,\"action\":\"run\",\"blendValue\":0.2}]}"));
        go.SetActive(true);
    }

    [Fact]
    public void PlaysAndCrossfadesStatesFromTable()
    {
        Assert.False(blend.Play(9));
        // Normalized 0.5 of a 2 s clip gives time 1; the speed is 2 and there is no fade.
        Assert.True(blend.PlayNewAction(2, 0.5f, 2f));
        Assert.True(anim.IsPlaying("run"));
        Assert.Equal((1f, 2f, 0f), (anim["run"].time, anim["run"].speed, anim["run"].fadeLength));
        // Without a length, the table's 0.3 is used for idle.
        blend.CrossFade(1);
        Assert.Equal(0.3f, anim["idle"].fadeLength);
        // Normalized 0.25 gives time 0.5; fade 0.9 and speed 3 come from the arguments.
        blend.CrossFadeNewActionWithBlend(1, 0.9f, 0.25f, 3f);
        Assert.Equal((0.5f, 3f, 0.9f), (anim["idle"].time, anim["idle"].speed, anim["idle"].fadeLength));
        // The stored 0.75 becomes run time 1.5, and CrossFadeWithSpeed keeps the 0.7 fade while
        // setting speed 4.
        blend.SetActionNormalizedTime(2, 0.75f);
        blend.CrossFade(2, 0.7f);
        Assert.True(blend.CrossFadeWithSpeed(2, 4f, false));
        Assert.Equal((1.5f, 4f, 0.7f), (anim["run"].time, anim["run"].speed, anim["run"].fadeLength));
        blend.SampleAnimation(1, 1.5f);
        Assert.False(anim.IsPlaying("run"));
        Assert.Equal(2f, anim["idle"].clip.sampledTime);
    }

    [Fact]
    public void QueuesNowOrOnTimer()
    {
        blend.Play(1);
        blend.PlayQueued(2, QueueMode.CompleteOthers, false, 0);
        Assert.True(anim.IsPlaying("idle"));
        // Eight 0.25 s frames cover idle's 2 s, and run is playing by then.
        Frames(8, 0.25f);
        Assert.True(anim.IsPlaying("run"));
        blend.CrossFadeQueued(2, QueueMode.PlayNow, true, 0);
        Assert.Equal(0f, anim["run"].fadeLength);

        // With a 0.5 delay, run still plays after two frames, and idle plays with its table fade
        // by the third.
        blend.CrossFadeQueued(1, QueueMode.PlayNow, false, 0.5f);
        Frames(2, 0.25f);
        Assert.True(anim.IsPlaying("run"));
        Frames(1, 0.25f);
        Assert.Equal((true, 0.3f), (anim.IsPlaying("idle"), anim["idle"].fadeLength));
        blend.Stop();
        Frames(4, 0.25f);
        Assert.False(anim.IsPlaying("idle"));
        blend.StopMotionTimer(false);
        Frames(1, 0.25f);
        Assert.False(anim.IsPlaying("idle"));
        Frames(1, 0.25f);
        Assert.True(anim.IsPlaying("idle"));
        blend.Play(2);
        UnityEngine.Object.Destroy(blend.gameObject);
        Frames(4, 0.25f);
        Assert.True(anim.IsPlaying("run"));
    }
}
