/*
 * Starts the game manager with Lua packs registered as packaged and downloaded bundles. The tests
 * check which pack each required module comes from, that Tick runs every frame, and that
 * destroying the manager unloads the packs and closes the Lua state. Scripts report by setting
 * globals, which Global reads back. OldPack builds the pack layout used below app version 8.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SharpCompress.Compressors.LZMA;
using SLua;
using UnityEngine;
using Xunit;

public class LuaLoaderTests : TestScene
{
    /// <summary>
    /// Each module sets a global of its own name; pcall catches the require of a module no source
    /// has and leaves its error text in miss.
    /// </summary>
    const string Main = "require 'A' require 'b' require 'c' require 'd' require 'Agent' miss = select(2, pcall(require, 'nothere')) ";

    public LuaLoaderTests()
    {
        WriteFile(Path.Combine(Application.dataPath, "Resources", "Agent.txt"), Text("Agent = 'res'"));
        Package("assets/uishader/uishader.unity3d", Bundle(("SequenceFrame.shader", Text(""))));
        Package("assets/artshader/shader.unity3d", Bundle(("a.shader", Text(""))));
    }

    static GameObject Start()
    {
        return new GameObject("GameManager") { tag = "GameManager" }.AddComponent<GameManager>().gameObject;
    }

    static string Global(string name)
    {
        // The pop leaves the stack as it was; a nil global gives null, as the version-7 test
        // expects for Agent.
        LuaDLL.lua_getglobal(LuaStack.state, name);
        string value = LuaDLL.lua_tostring(LuaStack.state, -1);
        LuaDLL.lua_pop(LuaStack.state, 1);
        return value;
    }

    static (string, byte[]) Set(string name, string value)
    {
        return (name, Text(name + " = '" + value + "'"));
    }

    /// <summary>A pack below app version 8: LZMA properties, size, then name and body records.</summary>
    static byte[] OldPack(params (string name, byte[] body)[] modules)
    {
        MemoryStream records = new MemoryStream();
        foreach ((string name, byte[] body) in modules)
        {
            // Each record is the name length and the body length as 4-byte ints, each ahead of its
            // bytes.
            records.Write(BitConverter.GetBytes(name.Length));
            records.Write(Text(name));
            records.Write(BitConverter.GetBytes(body.Length));
            records.Write(body);
        }
        MemoryStream data = new MemoryStream();
        byte[] properties;
        using (LzmaStream lzma = new LzmaStream(new LzmaEncoderProperties(), false, data))
        {
            records.WriteTo(lzma);
            properties = lzma.Properties;
        }
        // records.Length is a long, so the uncompressed size takes 8 bytes between the properties
        // and the compressed data.
        return Bundle(("luaPack.bytes", properties.Concat(BitConverter.GetBytes(records.Length)).Concat(data.ToArray()).ToArray()));
    }

    [Fact]
    public void StartTicksAndFindsModulesInPackOrderThenUnloads()
    {
        Package("luatotal.unity3d", Bundle(("main", Text(Main + "n = 0 function Tick() n = n + 1 end")),
            Set("A", "total"), Set("b", "total"), Set("c", "total"), Set("d", "total")));
        Downloaded("luaupdate.unity3d", Bundle(Set("A", "u1"), Set("b", "u1"), Set("c", "u1")));
        Downloaded("luaupdate2.unity3d", Bundle(Set("A", "u2"), Set("b", "u2"), Set("Agent", "u2")));
        Downloaded("luaupdateex.unity3d", Bundle(Set("A", "ex")));
        GameObject gameManager = Start();
        Frames(3);

        // Agent reads res though luaupdate2 defines it too, so Resources is searched first. Among
        // the packs, luaupdateex beats luaupdate2, which beats luaupdate, which beats luatotal. n
        // = 3 means Tick ran once in each frame.
        Assert.Equal(new[] { "ex", "u2", "u1", "total", "res", "3" }, new[] { "A", "b", "c", "d", "Agent", "n" }.Select(Global));
        Assert.Contains("nothere", Global("miss"));

        // These are private static fields; each pack is loaded while the manager lives and
        // unloaded once it is destroyed.
        AssetBundle[] packs = new[] { "s_total", "s_update1", "s_update2", "s_updateEx" }
            .Select(f => (AssetBundle)typeof(LuaLoader).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).ToArray();
        Assert.All(packs, pack => Assert.True(pack));
        UnityEngine.Object.Destroy(gameManager);
        Assert.All(packs, pack => Assert.False(pack));
        Assert.Equal(IntPtr.Zero, LuaStack.state);
    }

    [Fact]
    public void RequireAfterUnloadGivesAnError()
    {
        Package("luatotal.unity3d", Bundle(("main", Text("function Tick() late = select(2, pcall(require, 'e')) end"))));
        Start();
        // After this unload, the require inside the next frame's Tick fails with an error naming
        // e.
        LuaLoader.unloadAssetBundle();
        Frames(1);
        Assert.Contains("'e'", Global("late"));
    }

    [Fact]
    public void BelowVersion8PacksAreUnpackedByLowercaseName()
    {
        SDK.AppVersion = 7;
        // Old packs use lowercase names: require 'A' finds a. require 'Agent' runs agent from
        // luaupdateex, so the Resources file never sets Agent. luaupdateex also beats luaupdate
        // for b.
        Package("luatotal.unity3d", OldPack(("main", Text(Main)), Set("a", "total"), Set("b", "total"), Set("c", "total"), Set("d", "total")));
        Downloaded("luaupdate.unity3d", OldPack(Set("a", "u1"), Set("c", "u1")));
        Downloaded("luaupdateex.unity3d", OldPack(Set("agent", "ex"), Set("b", "ex")));
        Start();

        Assert.Equal(new[] { "u1", "ex", "u1", "total", null }, new[] { "a", "b", "c", "d", "Agent" }.Select(Global));
        Assert.Equal("ex", Global("agent"));
        Assert.Contains("nothere", Global("miss"));
    }
}
