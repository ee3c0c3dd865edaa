/*
 * Checks material effects and resource lookup inside a fresh TestScene for each test. The material
 * tests step the engine clock with Frames and read colours back through property blocks or
 * per-renderer materials. The resource tests place packaged files, which are also listed in
 * pack1_res_list, and downloaded files on disk, then check which copy ResourceManager picks. The
 * Lua path tests build a new ResourceManager for every query through LuaPaths, so each lookup sees
 * the files added just before it, and they compare a compact string of the four paths it returns.
 */
using System.IO;
using Common;
using SLua;
using UnityEngine;
using Xunit;

public class MaterialAndResourceTests : TestScene
{
    /// <summary>
    /// Puts a Renderer on a new child of parent, because the components under test are added to the
    /// parent but their effects are read on this child.
    /// </summary>
    static Renderer Child(GameObject parent, string name)
    {
        Renderer renderer = new GameObject(name).AddComponent<Renderer>();
        renderer.transform.parent = parent.transform;
        return renderer;
    }

    [Fact]
    public void ModelMaterialFadesFlashesAndStopsOverFrames()
    {
        new GameObject("looper").AddComponent<LuaLooper>();
        GameObject model = new GameObject("model");
        Renderer body = Child(model, "body");
        ModelMaterial material = model.AddComponent<ModelMaterial>();
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        // Reads _Color from the body's property block, where ModelMaterial's changes show up, so
        // the shared material is never consulted.
        Color Tint()
        {
            body.GetPropertyBlock(block);
            return block.GetColor(Shader.PropertyToID("_Color"));
        }

        material.WaterSwitch(1);
        // Fade to alpha 0 over 0.5 s: alpha is still 1 right after the call, 0.5 after two 0.25 s
        // frames and 0 after two more.
        material.DoAlpha(0, 0.5f);
        Assert.Equal(1, Tint().a);
        Frames(2, 0.25f);
        Assert.Equal(0.5f, Tint().a);
        Frames(2, 0.25f);
        Assert.Equal(0, Tint().a);
        // The water switch set before the fade is still present in the same block after it.
        Assert.Equal(1, block.GetFloat(Shader.PropertyToID("_WaterSwitch")));

        material.PlayHitFlash();
        Frames(2, 0.075f);
        // Two 0.075 s frames into the flash, red reads 0.2 to four decimal places; Clear then
        // resets the whole colour, alpha included, to black.
        Assert.Equal(0.2f, Tint().r, 4);
        material.Clear();
        Frames(2, 0.075f);
        Assert.Equal(Color.black, Tint());

        material.DoAlpha(0, 0.5f);
        Frames(1);
        // SetAlpha during a running fade wins: three frames later alpha is still 0.3 instead of
        // moving toward 0.
        material.SetAlpha(0.3f);
        Frames(3);
        Assert.Equal(new Color(0, 0, 0, 0.3f), Tint());

        // Destroyed mid-fade, the model's timer stops with it.
        material.DoAlpha(0, 0.5f);
        Frames(1);
        UnityEngine.Object.Destroy(model);
        Frames(3, 0.25f);
        Assert.Equal(1, Tint().a);
    }

    [Fact]
    public void MaterialControllerChangesOwnCopyOfEachRenderer()
    {
        GameObject root = new GameObject("root");
        Renderer first = Child(root, "a"), second = Child(root, "b");
        // The chained assignment gives first the shared material of second, kept in shared so the
        // end of the test can show it was left untouched.
        Material shared = first.sharedMaterial = second.sharedMaterial;
        MaterialController controller = root.AddComponent<MaterialController>();
        Texture2D tex = new Texture2D(1, 1);

        // Only the first renderer receives the texture, while keywords and the Int and Float
        // setters reach both renderers.
        controller.SetTexture("_MainTex", tex);
        controller.EnableAllKeyword("A");
        controller.EnableAllKeyword("B");
        controller.DisableAllKeyword("B");
        controller.SetAllInt("_I", 2);
        controller.SetAllFloat("_F", 0.5f);

        // Renderer.material returns each renderer's own instance, which is why the shared material
        // below stays without keyword A.
        Assert.Same(tex, first.material.mainTexture);
        Assert.Null(second.material.mainTexture);
        foreach (Material own in new[] { first.material, second.material })
        {
            Assert.True(own.IsKeywordEnabled("A") && !own.IsKeywordEnabled("B"));
            Assert.Equal((2, 0.5f), (own.GetInt("_I"), own.GetFloat("_F")));
        }
        Assert.False(shared.IsKeywordEnabled("A"));
    }

    [Fact]
    public void ResourceManagerFindsDownloadedCopyFirst()
    {
        // p.bin is only packaged, d.bin only downloaded, and both.bin exists in both places with 3
        // and 5 bytes.
        Package("p.bin", Text("abc"));
        Package("both.bin", Text("abc"));
        Downloaded("both.bin", Text("12345"));
        Downloaded("d.bin", Text("1234"));
        GameManagerObject();
        ResourceManager rm = ResourceManager.GetInstance();
        string persistent = Application.persistentDataPath + "/", packaged = Application.streamingAssetsPath + "/";

        Assert.True(rm.IsExistFile("p.bin") && rm.IsExistFile("d.bin") && !rm.IsExistFile("none"));
        Assert.Equal(packaged + "p.bin", rm.GetFullFilePath("p.bin"));
        // The downloaded copy of both.bin wins over the packaged one, and an unknown name yields
        // an empty string rather than a path.
        Assert.Equal(persistent + "both.bin", rm.GetFullFilePath("both.bin"));
        Assert.Equal("", rm.GetFullFilePath("none"));
        // Each MD5 matches the copy that GetFullFilePath chose for that name.
        Assert.Equal(XStringTools.ToMD5(Text("12345")), rm.GetFileMD5("both.bin"));
        Assert.Equal(XStringTools.ToMD5(Text("abc")), rm.GetFileMD5("p.bin"));
        // The listed size wins over the downloaded copy.
        Assert.Equal(3UL, rm.GetFileSize("both.bin"));
        // d.bin is not in the list, so its size, 4, is the length of the file itself.
        Assert.Equal(4UL, rm.GetFileSize("d.bin"));

        // Once its downloaded copy is deleted, both.bin resolves to the packaged copy again.
        rm.DeleteFile("both.bin", true);
        Assert.Equal(packaged + "both.bin", rm.GetFullFilePath("both.bin"));
        // Directory paths are relative to the persistent folder, and deleting x removes x/y along
        // with it.
        rm.CreateDirectory("x/y", true);
        Assert.True(Directory.Exists(persistent + "x/y"));
        rm.DeleteDirectory("x", true);
        Assert.False(Directory.Exists(persistent + "x"));
    }

    /// <summary>
    /// Shortens the four paths for comparison: folder prefixes become P and S, the extension is
    /// dropped and "/lua" becomes a space, so S/luatotal.unity3d reads "S total"; an empty path
    /// stays empty between its commas.
    /// </summary>
    static string LuaPaths()
    {
        ResourceManager rm = new ResourceManager();
        rm.Init();
        rm.GetLuaPath(out string total, out string one, out string two, out string ex);
        return string.Join(",", total, one, two, ex).Replace(Application.persistentDataPath, "P")
            .Replace(Application.streamingAssetsPath, "S").Replace(".unity3d", "").Replace("/lua", " ");
    }

    /// <summary>
    /// Removes only the downloaded copy; a packaged copy of the same name stays.
    /// </summary>
    static void Drop(string name)
    {
        File.Delete(Path.Combine(Application.persistentDataPath, name + ".unity3d"));
    }

    /// <summary>
    /// Uses the name itself as the file content, packaged (and listed) or downloaded as asked.
    /// </summary>
    void Add(string name, bool packaged)
    {
        if (packaged)
            Package(name + ".unity3d", Text(name));
        else
            Downloaded(name + ".unity3d", Text(name));
    }

    [Fact]
    public void LuaPathsBeforeAppVersion8()
    {
        // The scene starts at version 8; at 7 the second update slot stays empty even once a
        // downloaded luaupdate2 exists.
        SDK.AppVersion = 7;
        Assert.Equal("S total,,,", LuaPaths());
        Add("luaupdate", true);
        Add("luaupdateex", false);
        Assert.Equal("S total,S update,,P updateex", LuaPaths());
        Add("luaupdate", false);
        // A downloaded luaupdate replaces the packaged one in the update slot.
        Assert.Equal("S total,P update,,P updateex", LuaPaths());
        Add("luatotal", false);
        Add("luaupdate2", false);
        Assert.Equal("P total,P update,,P updateex", LuaPaths());
        Drop("luaupdate");
        // With luatotal downloaded, dropping the downloaded luaupdate leaves the slot empty
        // although the packaged luaupdate still exists.
        Assert.Equal("P total,,,P updateex", LuaPaths());
    }

    [Fact]
    public void LuaPathsFromAppVersion8()
    {
        Add("luaupdate2", true);
        // A packaged luaupdate2 alone fills nothing; it shows up only once luaupdate exists too.
        Assert.Equal("S total,,,", LuaPaths());
        Add("luaupdate", true);
        Assert.Equal("S total,S update,S update2,", LuaPaths());
        Add("luaupdate2", false);
        Assert.Equal("S total,S update,P update2,", LuaPaths());
        Add("luatotal", false);
        // Once luatotal is downloaded, the packaged luaupdate and the downloaded luaupdate2 are
        // both left out, until a downloaded luaupdate brings both update slots back.
        Assert.Equal("P total,,,", LuaPaths());
        Add("luaupdate", false);
        Assert.Equal("P total,P update,P update2,", LuaPaths());
        Drop("luatotal");
        Drop("luaupdate2");
        // With the downloaded luatotal and luaupdate2 gone, total falls back to the packaged copy
        // and update keeps its downloaded one, but the packaged luaupdate2 does not fill the last
        // slot.
        Assert.Equal("S total,P update,,", LuaPaths());
    }
}
