/*
 * Tests the resource manager's loading of bundles, assets and disk files through callbacks. Each
 * test registers bundles with Package or Downloaded and creates the game-manager object. It then
 * starts loads whose callbacks copy the result into locals, calls Frames, and asserts on what
 * arrived and when. The loaders these calls return are what DestroyBundleLoader takes back, and
 * the bundle stays loaded until its last loader is gone.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class AssetBundleTests : TestScene
{
    /// <summary>
    /// Packaged bundle that Scene registers; it holds a 4 by 8 PNG, requested by the asset name t
    /// without its extension.
    /// </summary>
    const string T = "a/t.unity3d";

    static ResourceManager Rm
    {
        get { return ResourceManager.GetInstance(); }
    }

    void Scene()
    {
        Package(T, Bundle(("t.png", Png(4, 8))));
        GameManagerObject();
    }

    [Fact]
    public void DownloadedCopyWinsOverPackagedOne()
    {
        // This path is both packaged (height 8) and downloaded (height 16); the expected 16 shows
        // the downloaded copy is used, while T, which is only packaged, keeps 8.
        Package("a/d.unity3d", Bundle(("t.png", Png(4, 8))));
        Downloaded("a/d.unity3d", Bundle(("t.png", Png(4, 16))));
        Scene();
        Texture2D packaged = null, downloaded = null;
        Rm.LoadAsset(T, "t", typeof(Texture2D), o => packaged = (Texture2D)o);
        Rm.LoadAsset("a/d.unity3d", "t", typeof(Texture2D), o => downloaded = (Texture2D)o);
        Frames(1);
        Assert.Equal(8, packaged.height);
        Assert.Equal(16, downloaded.height);
    }

    // An open bundle calls back at once, a closed one a frame later, Asyn always later; one opening is shared.
    [Fact]
    public void CallbackTiming()
    {
        Scene();
        Object first = null, second = null, now = null, asset = null, bundle = null;
        // Neither callback has run before a frame; after one frame both hold the same bundle, so
        // the second request shares the first opening.
        Rm.LoadAssetBundle(T, o => first = o);
        Rm.LoadAssetBundle(T, o => second = o);
        Assert.Null(first);
        Frames(1);
        Assert.NotNull(first);
        Assert.Same(first, second);
        // With the bundle already open, LoadAsset calls back before it returns.
        Rm.LoadAsset(T, "t", typeof(Texture2D), o => now = o);
        Assert.NotNull(now);
        // The Asyn variants wait a frame even for an open bundle, then give the same objects as
        // before.
        Rm.LoadAssetAsyn(T, "t", typeof(Texture2D), o => asset = o);
        Rm.LoadAssetBundleAsyn(T, o => bundle = o);
        Assert.Null(asset);
        Assert.Null(bundle);
        Frames(1);
        Assert.Same(now, asset);
        Assert.Same(first, bundle);
    }

    [Fact]
    public void InstanceLoadsGiveClones()
    {
        Scene();
        Object instance = null, instanceAsyn = null;
        Rm.LoadInstanceAsset(T, "t", typeof(Texture2D), o => instance = o);
        Rm.LoadInstanceAssetAsyn(T, "t", typeof(Texture2D), o => instanceAsyn = o);
        Frames(2);
        Assert.Equal("t(Clone)", instance.name);
        Assert.Equal("t(Clone)", instanceAsyn.name);
    }

    [Fact]
    public void MuiltAssetsComeInNamesOrder()
    {
        Package("a/m.unity3d", Bundle(("x.png", Png(1, 1)), ("y.png", Png(2, 2)), ("z.png", Png(3, 3))));
        GameManagerObject();
        Object[] objs = null;
        // Names are requested as z, x rather than in the bundle's x, y, z order; the result
        // follows the request and leaves out y.
        Rm.LoadMuiltAsset("a/m.unity3d", new[] { "z", "x" }, typeof(Texture2D), o => objs = o);
        Frames(1);
        Assert.Equal(new[] { "z", "x" }, objs.Select(o => o.name));
    }

    [Fact]
    public void MissingBundleCallsBackWithNullAtOnce()
    {
        Scene();
        const string none = "a/none.unity3d";
        int nulls = 0;
        // All five loads of an absent bundle are expected to call back with null before any frame,
        // and LoadAsset returns no loader.
        LoadAssetCallback callback = o => nulls += o == null ? 1 : 0;
        Assert.Null(Rm.LoadAsset(none, "t", typeof(Texture2D), callback));
        Rm.LoadAssetAsyn(none, "t", typeof(Texture2D), callback);
        Rm.LoadAssetBundle(none, callback);
        Rm.LoadAssetBundleAsyn(none, callback);
        Rm.LoadMuiltAsset(none, new[] { "t" }, typeof(Texture2D), o => nulls += o == null ? 1 : 0);
        Assert.Equal(5, nulls);
        Assert.False(Rm.IsAssetBundlePacked(none));
        Assert.True(Rm.IsAssetBundlePacked(T));
    }

    // The last loader unloads the bundle with its assets, as does destroying the module; dropped loaders never call back.
    [Fact]
    public void LastLoaderUnloadsBundle()
    {
        Scene();
        Object asset = null, dropped = null;
        // A truth test on a Unity object is false once it is destroyed, so Assert.True(asset)
        // shows the asset is still loaded.
        AssetBundleLoader first = Rm.LoadAsset(T, "t", typeof(Texture2D), o => asset = o);
        Rm.DestroyBundleLoader(Rm.LoadAsset(T, "t", typeof(Texture2D), o => dropped = o));
        Frames(1);
        Assert.True(asset);
        AssetBundleLoader pending = Rm.LoadAssetAsyn(T, "t", typeof(Texture2D), o => dropped = o);
        // The pending Asyn loader still holds the bundle, so the asset survives this; destroying
        // that last loader unloads it at once, and the loader's callback never fires.
        Rm.DestroyBundleLoader(first);
        Assert.True(asset);
        Rm.DestroyBundleLoader(pending);
        Assert.False(asset);
        Frames(1);
        Assert.Null(dropped);

        Rm.LoadAsset(T, "t", typeof(Texture2D), o => asset = o);
        Frames(1);
        // Tearing down the whole module also unloads what a live loader holds.
        Rm.DestroyAssetBundleModule();
        Assert.False(asset);
    }

    [Fact]
    public void FontAndShadersLoad()
    {
        Package("assets/dynamicfont/msyhbd.unity3d", Bundle(("msyhbd.ttf", Text("f"))));
        Package("assets/uishader/uishader.unity3d", Bundle(("SequenceFrame.shader", Text("s"))));
        Package("assets/artshader/shader.unity3d", Bundle(("a.shader", Text("s"))));
        GameManagerObject();
        Rm.InitFont();
        Rm.InitShader();
        Frames(1);
        Assert.Equal("msyhbd", Rm.defaultFont.name);
        Shader shader = ResourceManager.GetSequenceFrameMaterial().shader;
        Assert.True(shader);
        Assert.Equal("SequenceFrame", shader.name);
    }

    [Fact]
    public void FilesLoadFromDisk()
    {
        GameManagerObject();
        string text = Path.Combine(root, "a.txt"), image = Path.Combine(root, "a.png"), none = Path.Combine(root, "none");
        WriteFile(text, Text("hello"));
        WriteFile(image, Png(4, 8));
        // missing starts as an empty string, so the later null check proves its callback ran with
        // null.
        string read = null, missing = "";
        Texture2D texture = null;
        Sprite sprite = null;
        int nulls = 0;
        Rm.LoadText(text, s => read = s);
        Rm.LoadText("file://" + none, s => missing = s);
        Rm.LoadImageTexture(image, o => texture = (Texture2D)o);
        Rm.LoadImageSprite("file://" + image, o => sprite = (Sprite)o);
        Rm.LoadImageTexture(none, o => nulls += o == null ? 1 : 0);
        Rm.LoadImageSprite(none, o => nulls += o == null ? 1 : 0);
        Frames(1);
        Assert.Equal("hello", read);
        Assert.Null(missing);
        Assert.Equal(8, texture.height);
        // The sprite is expected to cover the whole 4 by 8 texture.
        Assert.Equal(new Rect(0, 0, 4, 8), sprite.rect);
        Assert.Equal(2, nulls);
    }
}
