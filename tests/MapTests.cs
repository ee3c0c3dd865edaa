/*
 * Checks the map image loader against downloaded bundles: an overview image and a grid of
 * 512-pixel tiles per map id, plus background images and a background table. Scene builds the
 * tagged map hierarchy, a tile template, and a camera that targets its own transform. Tests then
 * set a map, move the shown position and step frames. Shown tiles are found by their positions and
 * checked for textures, UVs and colour.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class MapTests : TestScene
{
    /// <summary>
    /// Row spacing along z: 512 / sin 35 degrees, about 892.6.
    /// </summary>
    readonly float height = 512f / Mathf.Sin(35 / 180f * Mathf.PI);
    MapImageLoader loader;
    Transform target, background;
    MapBgImage bg;

    void Scene()
    {
        // The b 7 120 -40 entry matches background 7, which shows at local offset (120, -40).
        Downloaded("assets/map/background/background.unity3d", Bundle(("background.bytes", Text("b 5 1 2 b 7 120 -40 "))));
        background = new GameObject("Background").transform;
        background.parent = new GameObject("Map") { tag = "Map" }.transform;
        bg = Child("bg").AddComponent<MapBgImage>();
        GameObject image = Child("image");
        image.AddComponent<MeshFilter>();
        image.AddComponent<MapImage>();
        CameraController camera = new GameObject("Main Camera").AddComponent<CameraController>();
        GameObject gameManager = GameManagerObject();
        gameManager.AddComponent<GlobalObject>().CameraCtrl = camera;
        camera.mapImageLoader = loader = gameManager.AddComponent<MapImageLoader>();
        camera.target = target = camera.transform;
        Frames(2);
    }

    GameObject Child(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.parent = background;
        go.AddComponent<Renderer>();
        return go;
    }

    static void Map(int id, int rows, int cols)
    {
        Downloaded($"assets/map/{id}/{id}_small.unity3d", Bundle(($"{id}_small.png", Png(64, 64))));
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                Downloaded($"assets/map/{id}/textures/{id}_{r}_{c}.unity3d", Bundle(($"{id}_{r}_{c}.png", Png(512, 512))));
    }

    MapImage[] Shown()
    {
        return background.GetComponentsInChildren<MapImage>();
    }

    MapImage Tile(int row, int col)
    {
        // x / 512 gives the column and z / row spacing gives the row, both rounded; Single fails
        // on zero or two tiles in a cell.
        return Shown().Single(t => (int)System.Math.Round(t.transform.position.x / 512) == col && (int)System.Math.Round(t.transform.position.z / height) == row);
    }

    static Material Mat(Component c)
    {
        return c.GetComponent<Renderer>().material;
    }

    static void Uvs(MapImage tile, float u0, float u1, float vTop, float vBottom)
    {
        // Vertex order is top-left, top-right, bottom-left, bottom-right, compared to four
        // decimals.
        float[] expected = { u0, vTop, u1, vTop, u0, vBottom, u1, vBottom };
        float[] uv = tile.GetComponent<MeshFilter>().mesh.uv.SelectMany(v => new[] { v.x, v.y }).ToArray();
        for (int i = 0; i < 8; i++)
            Assert.Equal(expected[i], uv[i], 4);
    }

    // Tiles stream in around the position, show the overview while loading, and come from the pool.
    [Fact]
    public void TilesStreamAroundThePosition()
    {
        Scene();
        Map(1, 8, 3);
        float progress = 0;
        // A 1300 by 4000 map on 3 by 8 tiles of 512 (1536 by 4096); progress is already 1 when the
        // call returns.
        loader.SetMapImage(1, 1300, 4000, 0, 0, 0, p => progress = p);
        Assert.Equal(1, progress);
        target.position = new Vector3(700, 0, 1.5f * height);
        loader.UpdateShowPosition(Vector3.zero);
        Assert.Empty(Shown());

        Frames(1);
        Assert.Equal("1_small", Mat(Tile(2, 1)).mainTexture.name);
        // The overview is cut to the cell: column 1 spans 512 to 1024 of 1300 in u, and row 2
        // spans 1024 to 1536 of 4000, so v runs from 0.384 at the top to 0.256.
        Uvs(Tile(2, 1), 512 / 1300f, 1024 / 1300f, 0.384f, 0.256f);

        Frames(1);
        MapImage[] shown = Shown();
        Assert.Equal(9, shown.Length);
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
            {
                Assert.Equal($"1_{r}_{c}", Mat(Tile(r, c)).mainTexture.name);
                Uvs(Tile(r, c), 0, 1, 1, 0);
            }

        loader.UpdateShowPosition(new Vector3(1100, 0, 7.5f * height));
        Assert.Equal(6, Shown().Length);
        // xUnit's Subset checks that the second set lies within the first, so the six shown tiles
        // are reused objects.
        Assert.Subset(shown.ToHashSet(), Shown().ToHashSet());
        // The corner cell is clipped to the map: u from 1024/1300 to 1, and v from 3584/4000 =
        // 0.896 to 1.
        Uvs(Tile(7, 2), 1024 / 1300f, 1, 1, 0.896f);
        Frames(1);
        Assert.Equal("1_7_2", Mat(Tile(7, 2)).mainTexture.name);

        // Rows 4 and 5 need three clones of the template, which shows row 4's overview by then;
        // the clone for the cell with no bundle stays hidden.
        System.IO.File.Delete(System.IO.Path.Combine(Application.persistentDataPath, "assets/map/1/textures/1_5_1.unity3d"));
        loader.UpdateShowPosition(new Vector3(1100, 0, 5.5f * height));
        Assert.Equal(11, Shown().Length);
    }

    // The background shows at its offset on each map, even with an unchanged id, and scrolls; color and destroy.
    [Fact]
    public void BackgroundColorAndDestroy()
    {
        Scene();
        Map(1, 1, 1);
        Map(2, 1, 1);
        Map(3, 1, 1);
        Downloaded("assets/map/background/textures/7.unity3d", Bundle(("7.png", Png(256, 256))));
        for (int id = 1; id <= 2; id++)
        {
            loader.SetMapImage(id, 512, 512, 7, 64, 30, p => { });
            loader.UpdateShowPosition(Vector3.zero);
            Frames(1);
            Assert.True(bg.gameObject.activeSelf);
            Assert.Equal(new Vector3(120, -40, 0), bg.transform.localPosition);
            Assert.Equal(30, bg.transform.localEulerAngles.z);
            Assert.True(Mat(bg).mainTexture && Mat(bg).mainTexture.name == "7");
        }
        Frames(1);
        // After one more frame the offset is 64 × 0.1 / 256 = 0.025, with 256 the width of texture
        // 7.
        Assert.Equal(64 * 0.1f / 256, Mat(bg).mainTextureOffset.x, 4);

        Color color = new Color(1, 0, 0, 1);
        // The colour is applied to both a tile's material and the background's material.
        loader.SetMapColor(color);
        Assert.Equal(color, Mat(Tile(0, 0)).color);
        Assert.Equal(color, Mat(bg).color);

        loader.SetMapImage(3, 512, 512, 7, 0, 0, p => { });
        Frames(1);
        loader.UpdateShowPosition(Vector3.zero);
        Assert.Single(Shown());
        // DestroyMap leaves no tiles and hides the background within two frames.
        loader.DestroyMap();
        Frames(2);
        Assert.Empty(Shown());
        Assert.False(bg.gameObject.activeSelf);
    }
}
