/*
 * Streams a tiled map around a world position. Each tile's texture comes from its own asset
 * bundle, and only tiles near the position are kept on a fixed 20 by 20 board. Released tiles are
 * hidden and returned to a pool for reuse. SetMapImage must run first: it sets the map id and
 * size, starts loading one small whole-map texture and loads the background; UpdateShowPosition
 * then loads and releases tiles around the given position. While a tile's own texture is pending,
 * the matching region of the small texture stands in for it, if that texture has loaded and
 * IsAssetBundlePacked reports the tile's bundle.
 */
using UnityEngine;
using SLua;
using System.Collections.Generic;
using DG.Tweening;

public class MapImageLoader : MonoBehaviour
{
    /// <summary>
    /// Pairs a tile view with the loader that owns its texture bundle; the loader is null while the
    /// entry sits in the pool, and PushMapImage destroys it on release.
    /// </summary>
    public class MapImageInfo
    {
        public MapImage image = null;
        public AssetBundleLoader loader = null;
    };

    // : 地图Id
    private int m_mapId = 0;
    // : 地图大小
    private int m_mapHeight = 0;
    private int m_mapWidth = 0;
    // : 该地图上能放置的图行列总数
    private int m_mapRow = 0;
    /// <summary>
    /// m_mapRow and m_mapCol are the map size divided by the 512 unit tile width, rounded up (1200
    /// gives 3); both must stay at most 20, the board's fixed size, or indexing the board throws.
    /// The board is indexed [row, col], and null marks an empty cell.
    /// </summary>
    private int m_mapCol = 0;

    // : 图模板
    private GameObject m_imageTemplate = null;
    // : 当前地图中已显示的地图图块
    private MapImageInfo[,] m_mapImageBoard = new MapImageInfo[20, 20];

    // : 地图图块对象池
    private List<MapImageInfo> m_mapImagePool = new List<MapImageInfo>();

    // : 大地图背景字典
    private Dictionary<int, Vector2> m_bgDict = new Dictionary<int, Vector2>();

    /// <summary>
    /// Loader for the current background texture; m_mapBgId holds its id, where 0 means no
    /// background, and LoadBgImage skips the load when asked for the id already held.
    /// </summary>
    private AssetBundleLoader m_mapBgLoader = null;
    private MapBgImage m_mapBgImage = null;
    private int m_mapBgId = 0;

    // : 地图小图
    private AssetBundleLoader m_mapSmallLoader = null;
    private Texture2D m_mapSmallTexture = null;
    /// <summary>
    /// Set when tiles are placed before the small texture exists, so its arrival asks the camera
    /// controller to run UpdateMapShowPosition again.
    /// </summary>
    private bool m_updateWhenSmallMapLoad = false;

    /// <summary>
    /// Tile size in world units: 512 along x, and along z 512 divided by sin 35°, about 892.6, so a
    /// tile's origin is (col * 512, 0, row * 892.6).
    /// </summary>
    private readonly float width = 512f;
    private readonly float height = 512f / Mathf.Sin(35 / 180f * Mathf.PI);

    void Start()
    {
        // Reads background offsets asynchronously. Each record is a 'b', one more character, then
        // the id, x and y, each ended by a space, and every record becomes an m_bgDict entry keyed
        // by id. A missing trailing space or a non-numeric field throws from Substring or
        // int.Parse, and a repeated id throws from Add.
        ResourceManager.GetInstance().LoadAsset("assets/map/background/background.unity3d", "background.bytes", typeof(TextAsset),
            delegate (UnityEngine.Object assetobj) {
                TextAsset text = assetobj as TextAsset;
                int bgbegin = text.text.IndexOf('b');
                int bgend = 0;
                int bgtid = 0;
                int bgx = 0, bgy = 0;
                while (bgbegin != -1)
                {
                    bgend = text.text.IndexOf(' ', bgbegin + 2);
                    bgtid = int.Parse(text.text.Substring(bgbegin + 2, bgend - bgbegin - 2));
                    bgbegin = bgend + 1;

                    bgend = text.text.IndexOf(' ', bgbegin);
                    bgx = int.Parse(text.text.Substring(bgbegin, bgend - bgbegin));
                    bgbegin = bgend + 1;

                    bgend = text.text.IndexOf(' ', bgbegin);
                    bgy = int.Parse(text.text.Substring(bgbegin, bgend - bgbegin));

                    m_bgDict.Add(bgtid, new Vector2(bgx, bgy));

                    // Searching from the space after y finds the next record; when none is left
                    // IndexOf gives -1 and the loop ends.
                    bgbegin = text.text.IndexOf('b', bgend);
                }
            });

        for (int i = 0; i < 20; i++)
        {
            for (int j = 0; j < 20; j++)
            {
                m_mapImageBoard[i, j] = null;
            }
        }

        // Needs an object tagged Map with a Background child that holds bg and image; if any of
        // these is missing, these lookups throw.
        Transform background = GameObject.FindWithTag("Map").transform.Find("Background");
        m_mapBgImage = background.Find("bg").GetComponent<MapBgImage>();
        m_imageTemplate = background.transform.Find("image").gameObject;

        // The template itself goes into the pool, so the first popped tile reuses it and clones
        // are made only once the pool is empty.
        MapImageInfo info = new MapImageInfo();
        info.image = m_imageTemplate.GetComponent<MapImage>();
        PushMapImage(info);
    }

    /// <summary>
    /// Releases all tiles and the background and clears the map id; the small texture and its
    /// loader stay until the next SetMapImage.
    /// </summary>
    public void DestroyMap()
    {
        ResetMapImageBoard();
        ResetMapBgImage();
        this.m_mapId = 0;
        this.m_mapBgId = 0;
    }

    public void UpdateShowPosition(Vector3 position, int showrow = 3, int showcol = 5)
    {
         // The cell under the position comes from truncating its world coordinates by the tile
         // size; (1500, 0, 1000) gives playerRow 1 and playerCol 2.
         int playerRow = (int)(position.z / height);
         int playerCol = (int)(position.x / width);

        int row = 0;
        int col = 0;
        int halfRowShowNum = showrow / 2;
        int halfColShowNum = showcol / 2;
        // frontRow and backRow bound the rows kept, one row wider on each side than the rows
        // loaded below. A tile just outside the loaded rows therefore stays until the position
        // moves a further row. With playerRow 5, showrow 3 and 10 rows, rows 3 to 7 are kept and 4
        // to 6 loaded.
        int frontRow = playerRow >= m_mapRow - (halfRowShowNum + 1) ? m_mapRow : playerRow + halfRowShowNum + 2;
        int backRow = playerRow <= halfRowShowNum ? 0 : playerRow - (halfRowShowNum + 1);
        int frontCol = playerRow >= m_mapCol - (halfColShowNum + 1) ? m_mapCol : playerRow + halfColShowNum + 2;
        int backCol = playerRow <= halfColShowNum ? 0 : playerRow - (halfColShowNum + 1);

        // Releases every tile in rows before backRow and from frontRow on, returning each one to
        // the pool.
        for (row = 0; row < backRow; row++)
        {
            for (col = 0; col < m_mapCol; col++)
            {
                MapImageInfo info = m_mapImageBoard[row, col];
                if (info == null)
                    continue;

                PushMapImage(info);
                m_mapImageBoard[row, col] = null;
            }
        }

        for (row = frontRow; row < m_mapRow; row++)
        {
            for (col = 0; col < m_mapCol; col++)
            {
                MapImageInfo info = m_mapImageBoard[row, col];
                if (info == null)
                    continue;

                PushMapImage(info);
                m_mapImageBoard[row, col] = null;
            }
        }

        // Within the kept rows, columns more than 3 to the left of playerCol, or 4 or more to the
        // right, are released; with playerCol 6, columns 0 to 2 and 10 onward go.
        for (row = backRow; row < frontRow; row++)
        {
            for (col = 0; col < playerCol - 3; col++)
            {
                MapImageInfo info = m_mapImageBoard[row, col];
                if (info == null)
                    continue;

                PushMapImage(info);
                m_mapImageBoard[row, col] = null;
            }

            for (col = playerCol + 4; col < m_mapCol; col++)
            {
                MapImageInfo info = m_mapImageBoard[row, col];
                if (info == null)
                    continue;

                PushMapImage(info);
                m_mapImageBoard[row, col] = null;
            }
        }

        // The loaded window is showrow by showcol cells centred on the player cell and cut at the
        // map edges; loadRight is the lowest column and loadLeft the one past the highest. With
        // showcol 5 on a 10-column map, playerCol 2 loads columns 0 to 4, and playerCol 9 loads 7
        // to 9.
        int loadFront = playerRow >= m_mapRow - halfRowShowNum ? m_mapRow : playerRow + halfRowShowNum + 1;
        int loadBack = playerRow <= halfRowShowNum - 1 ? 0 : playerRow - halfRowShowNum;
        int loadLeft = playerCol >= m_mapCol - halfColShowNum ? m_mapCol : playerCol + halfColShowNum + 1;
        int loadRight = playerCol <= halfColShowNum - 1 ? 0 : playerCol - halfColShowNum;

        for (row = loadBack; row < loadFront; row++)
        {
            for (col = loadRight; col < loadLeft; col++)
            {
                // Cells that already hold a tile are left alone, so a tile keeps its current image
                // until it is released.
                if (m_mapImageBoard[row, col] != null)
                    continue;

                LoadMapImage(row, col);
            }
        }

        if(m_mapSmallTexture == null)
        {
            m_updateWhenSmallMapLoad = true;
        }
    }

    /// <summary>
    /// Takes a pooled tile and requests its bundle named from map id, row and col: map 3, row 1,
    /// col 2 gives 3_1_2 in assets/map/3/textures/3_1_2.unity3d.
    /// </summary>
    private void LoadMapImage(int row, int col)
    {
        MapImageInfo info = PopMapImage();

        bool isAlreadySetImage = false;
        int mapId = this.m_mapId;
        Vector3 imagePos = new Vector3(col * width, 0, row * height);

        string resName = string.Format("{0}_{1}_{2}", mapId, row, col);
        string bundleName = string.Format("assets/map/{0}/textures/{1}.unity3d", mapId, resName);
        info.loader = ResourceManager.GetInstance().LoadAsset(bundleName, resName, typeof(Texture2D),
            delegate (UnityEngine.Object loadObject){
                Texture2D texture = loadObject as Texture2D;
                if (texture != null)
                {
                    info.image.SetImage(imagePos, texture, null);
                    isAlreadySetImage = true;
                }
            });

        // The cell is filled at once, before the texture arrives, so later updates neither load
        // the tile again nor miss it when releasing.
        m_mapImageBoard[row, col] = info;

        // isAlreadySetImage is true here only if the callback ran inside LoadAsset; otherwise the
        // small texture's region for this tile is shown until the tile's texture replaces it.
        if (!isAlreadySetImage)
        {
            if (m_mapSmallTexture != null)
            {
                if (ResourceManager.GetInstance().IsAssetBundlePacked(bundleName))
                {
                    // UVs give the tile's rectangle in the small texture in the order (left,
                    // upper), (right, upper), (left, lower), (right, lower), where upper is the
                    // row + 1 edge. The last row and column end at 1 because the map need not be a
                    // whole number of tiles; with m_mapWidth 1200, col 2 spans u from 1024/1200 ≈
                    // 0.853 to 1.
                    Vector2[] uvs = new Vector2[4];
                    uvs[0].x = (col * width) / m_mapWidth;
                    uvs[0].y = (row + 1 == m_mapRow ? 1 : ((row + 1) * width / m_mapHeight));
                    uvs[1].x = (col + 1 == m_mapCol ? 1 : ((col + 1) * width / m_mapWidth));
                    uvs[1].y = (row + 1 == m_mapRow ? 1 : ((row + 1) * width / m_mapHeight));
                    uvs[2].x = (col * width) / m_mapWidth;
                    uvs[2].y = (row * width / m_mapHeight);
                    uvs[3].x = (col + 1 == m_mapCol ? 1 : ((col + 1) * width / m_mapWidth));
                    uvs[3].y = (row * width / m_mapHeight);
                    info.image.SetImage(imagePos, m_mapSmallTexture, uvs);
                }
            }
        }
    }

    /// <summary>
    /// Starts a new map: it releases the old tiles and background, recomputes the grid size,
    /// destroys any previous small-map loader before requesting the new one, and loads the
    /// background. callback receives 1 right after these loads are requested, without waiting for
    /// their textures.
    /// </summary>
    public void SetMapImage(int mapId, int mwidth, int mheight, int id, int speed, int rot, ImageLoaderCallback callback)
    {
        ResetMapImageBoard();
        ResetMapBgImage();

        this.m_mapId = mapId;
        m_mapHeight = mheight;
        m_mapWidth = mwidth;
        m_mapRow = Mathf.CeilToInt(m_mapHeight / width);
        m_mapCol = Mathf.CeilToInt(m_mapWidth / width);

        // Clearing the flag and texture first makes tiles placed for the new map wait for that
        // map's own small texture, not the previous one.
        m_updateWhenSmallMapLoad = false;
        m_mapSmallTexture = null;
        if (m_mapSmallLoader != null)
        {
            ResourceManager.GetInstance().DestroyBundleLoader(m_mapSmallLoader);
            m_mapSmallLoader = null;
        }

        string resName = string.Format("{0}_small", mapId);
        string bundleName = string.Format("assets/map/{0}/{1}.unity3d", mapId, resName);
        m_mapSmallLoader = ResourceManager.GetInstance().LoadAsset(bundleName, resName, typeof(Texture2D), 
            delegate (UnityEngine.Object loadObject) {
                Texture2D texture = loadObject as Texture2D;
                if (texture != null)
                {
                    m_mapSmallTexture = texture;
                    if(m_updateWhenSmallMapLoad)
                    {
                        GlobalObject.Instance.CameraCtrl.UpdateMapShowPosition();
                    }
                }
            });

        LoadBgImage(id, speed, rot);

        callback(1);
    }

    /// <summary>
    /// Nothing happens when id equals the stored one. After SetMapImage's reset the stored id is 0,
    /// so id 0 returns at once with the background already hidden.
    /// </summary>
    private void LoadBgImage(int id, int speed, int rot)
    {
        if (m_mapBgId == id)
            return;

        if (m_mapBgLoader != null)
        {
            ResourceManager.GetInstance().DestroyBundleLoader(m_mapBgLoader);
            m_mapBgLoader = null;
        }

        this.m_mapBgId = id;

        // 无需加载背景图
        if (id == 0)
        {
            m_mapBgImage.UnActive();
            return;
        }

        string resName = id.ToString();
        string bundleName = string.Format("assets/map/background/textures/{0}.unity3d", resName);
        m_mapBgLoader = ResourceManager.GetInstance().LoadAsset(bundleName, resName, typeof(Texture2D), 
            delegate (UnityEngine.Object loadObject) {
                Texture2D texture2D = loadObject as Texture2D;
                if (texture2D != null)
                {
                    // m_bgDict must hold id, which Start fills from background.bytes; a missing id
                    // throws KeyNotFoundException inside this callback.
                    m_mapBgImage.SetImage(texture2D, m_bgDict[id], speed, rot);
                }
                else
                {
                    m_mapBgImage.UnActive();
                }
            });
    }

    /// <summary>
    /// Only tiles currently on the board and the background are tinted; pooled tiles and tiles
    /// loaded afterwards are not touched by this call.
    /// </summary>
    public void SetMapColor(Color color)
    {
        for (int row = 0; row < 20; row++)
        {
            for (int col = 0; col < 20; col++)
            {
                MapImageInfo info = m_mapImageBoard[row, col];
                if (info == null)
                    continue;

                info.image.SetColor(color);
            }
        }

        m_mapBgImage.SetColor(color);
    }

    /// <summary>
    /// Hiding the view and destroying its loader before pooling means every popped entry starts
    /// hidden and without a loader.
    /// </summary>
    private void PushMapImage(MapImageInfo info)
    {
        info.image.UnActive();
        if(info.loader != null)
        {
            ResourceManager.GetInstance().DestroyBundleLoader(info.loader);
            info.loader = null;
        }
        m_mapImagePool.Add(info);
    }

    /// <summary>
    /// The pool is last-in, first-out. When it is empty, the template is cloned under its own
    /// parent and starts hidden, like a pooled entry.
    /// </summary>
    private MapImageInfo PopMapImage()
    {
        int index = m_mapImagePool.Count - 1;
        if (index > -1)
        {
            MapImageInfo info = m_mapImagePool[index];
            m_mapImagePool.RemoveAt(index);
            return info;
        }

        MapImageInfo newinfo = new MapImageInfo();
        newinfo.image = Object.Instantiate(m_imageTemplate, m_imageTemplate.transform.parent).GetComponent<MapImage>();
        newinfo.image.UnActive();
        return newinfo;
    }

    /// <summary>
    /// Scans the full 20 by 20 board, not just the current map's rows and columns, so tiles left by
    /// a larger previous map are released too.
    /// </summary>
    private void ResetMapImageBoard()
    {
        for (int row = 0; row < 20; row++)
        {
            for (int col = 0; col < 20; col++)
            {
                MapImageInfo info = m_mapImageBoard[row, col];
                if (info == null)
                    continue;

                PushMapImage(info);
                m_mapImageBoard[row, col] = null;
            }
        }
    }

    /// <summary>
    /// Resetting m_mapBgId to 0 makes the next LoadBgImage load its id even if it matches the
    /// previous background.
    /// </summary>
    private void ResetMapBgImage()
    {
        m_mapBgImage.UnActive();
        m_mapBgId = 0;
        if (m_mapBgLoader != null)
        {
            ResourceManager.GetInstance().DestroyBundleLoader(m_mapBgLoader);
            m_mapBgLoader = null;
        }
    }

    public delegate void MapImageInfoCallback(MapImageInfo info);
    /// <summary>
    /// SetMapImage reports 1 as its only progress value.
    /// </summary>
    public delegate void ImageLoaderCallback(float progress);
}
