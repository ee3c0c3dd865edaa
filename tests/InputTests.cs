/*
 * Drives the input manager with touches and key state: tapped boxes log their names, swipe
 * callbacks log a direction, and an idle callback counts periods. The camera ray runs along +z
 * from the touch point, so a tap at the origin meets every box centred on the z axis.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class InputTests : TestScene
{
    readonly List<string> log = new List<string>();
    readonly SceneInputManager input;

    public InputTests()
    {
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        input = new GameObject("Input").AddComponent<SceneInputManager>();
        LayerMask.layerNames[8] = "Low";
        LayerMask.layerNames[9] = "High";
    }

    /// <summary>
    /// A box of size by size by 1 at depth z, registered as a tap target that logs its name.
    /// </summary>
    GameObject Box(string name, int layer, float z, float size = 1)
    {
        GameObject go = new GameObject(name) { layer = layer };
        go.transform.position = new Vector3(0, 0, z);
        go.AddComponent<BoxCollider>().size = new Vector3(size, size, 1);
        input.AddTiggerObj(go, p => log.Add(name));
        return go;
    }

    /// <summary>
    /// Holds one touch for a single frame, then clears the list so that later frames see no touch.
    /// </summary>
    static void Touch(float x, float y, TouchPhase phase)
    {
        Input.touches.Clear();
        Input.touches.Add(new Touch { fingerId = 0, position = new Vector2(x, y), phase = phase });
        Frames(1);
        Input.touches.Clear();
    }

    static void Tap(float x, float y, float dx = 0, float dy = 0)
    {
        Touch(x, y, TouchPhase.Began);
        Touch(x + dx, y + dy, TouchPhase.Ended);
    }

    [Fact]
    public void TapReachesHighestPriorityThenNearestAndNotOverUI()
    {
        GameObject low = Box("low", 8, 10);
        Box("high", 9, 20);
        // With Low at sort 0 and High at 1, high takes the tap though low is nearer; with both at
        // 0 and low moved to z 30, the nearer high wins; once High is removed, low takes it.
        input.AddLayerMask("Low", 0);
        input.AddLayerMask("High", 1);
        Tap(0, 0);
        input.SetLayerMaskSort("High", 0);
        low.transform.position = new Vector3(0, 0, 30);
        Tap(0, 0);
        input.RemoveLayerMask("High");
        Tap(0, 0);
        EventSystem.uiAreas.Add(new Rect(-5, -5, 10, 10));
        // A touch that begins over UI logs no tap, even though it ends outside the UI.
        Touch(0, 0, TouchPhase.Began);
        EventSystem.uiAreas.Clear();
        Touch(0, 0, TouchPhase.Ended);
        Assert.Equal(new[] { "high", "high", "low" }, log);
    }

    [Fact]
    public void SwipeRunsItsDirectionAndNoTap()
    {
        Box("tap", 0, 10, 1000);
        input.SetMoveUpCallBack(() => log.Add("up"));
        input.SetMoveDownCallBack(() => log.Add("down"));
        input.SetMoveLeftCallBack(() => log.Add("left"));
        input.SetMoveRightCallBack(() => log.Add("right"));
        // The larger offset picks the axis: (100, 60) is right and (60, 100) is up; (40, -40) is
        // still a tap.
        Tap(0, 0, 100, 60);
        Tap(0, 0, -100, 60);
        Tap(0, 0, 60, 100);
        Tap(0, 0, -60, -100);
        Tap(0, 0, 40, -40);
        Assert.Equal(new[] { "right", "left", "up", "down", "tap" }, log);
    }

    [Fact]
    public void NoInputFiresEachPeriodUntilHeroMovesOrKeyIsPressed()
    {
        int calls = 0;
        GameObject hero = new GameObject("hero");
        input.SetNoInputCallBack(() => calls++);
        input.SetNoInputDuration(1);
        input.SetHeroTransform(hero.transform);
        input.EnableNoInputTimer(true);
        // Frames here are 0.25 s against a 1 s period: no call in four frames, two by the ninth,
        // none through the hero move and the key press, and a third on the fourth frame after the
        // key frame.
        Frames(4, 0.25f);
        Assert.Equal(0, calls);
        Frames(5, 0.25f);
        Assert.Equal(2, calls);
        Frames(3, 0.25f);
        hero.transform.position = new Vector3(6, 0, 0);
        Frames(1, 0.25f);
        Frames(3, 0.25f);
        Input.anyKeyDown = true;
        Frames(1, 0.25f);
        Input.anyKeyDown = false;
        Frames(3, 0.25f);
        Assert.Equal(2, calls);
        Frames(1, 0.25f);
        Assert.Equal(3, calls);
    }
}
