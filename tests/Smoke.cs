using UnityEngine;
using Xunit;

public class SmokeTests : TestScene
{
    [Fact]
    public void PackagedTextureLoads()
    {
        Package("a/t.unity3d", Bundle(("t.png", Png(4, 8))));
        GameManagerObject();
        Texture2D tex = null;
        ResourceManager.GetInstance().LoadAsset("a/t.unity3d", "t", typeof(Texture2D), o => tex = (Texture2D)o);
        Assert.Null(tex);
        Frames(1);
        Assert.Equal(8, tex.height);
    }
}
