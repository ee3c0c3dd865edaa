using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public delegate void LoadAssetCallback(UnityEngine.Object obj);
public delegate void LoadMuiltAssetCallback(UnityEngine.Object[] objs);
public delegate void LoadTextCallback(string text);

/// <summary>
/// The handle of one load. While it lives it holds its bundle open; DestroyBundleLoader gives it
/// back.
/// </summary>
public class AssetBundleLoader
{
    public string bundlePath;
    public bool released = false;
    // Runs once the bundle is open; null after that or once the loader is destroyed.
    public Action<AssetBundle> onBundleLoaded;
}

/// <summary>
/// Opens asset bundles and loads their assets. A bundle is opened once, shared by every loader
/// that asks for it, and unloaded with its last loader.
/// </summary>
public class AssetBundleModule : MonoBehaviour
{
    private class BundleInfo
    {
        public AssetBundle bundle = null;
        public bool isOpened = false;
        public List<AssetBundleLoader> loaders = new List<AssetBundleLoader>();
    }

    // : 以全路径为键的已打开或正在打开的包
    private Dictionary<string, BundleInfo> m_bundles = new Dictionary<string, BundleInfo>();

    void OnDestroy()
    {
        foreach (BundleInfo info in m_bundles.Values)
        {
            if (info.bundle)
                info.bundle.Unload(true);
        }
        m_bundles.Clear();
    }

    public bool IsAssetBundlePacked(string assetBundlePath)
    {
        return ResourceManager.GetInstance().IsExistFile(assetBundlePath);
    }

    public AssetBundleLoader LoadAssetBundle(string assetBundlePath, LoadAssetCallback callback)
    {
        return Load(assetBundlePath, (loader, bundle) => callback(bundle));
    }

    public AssetBundleLoader LoadAssetBundleAsyn(string assetBundlePath, LoadAssetCallback callback)
    {
        return Load(assetBundlePath, (loader, bundle) =>
        {
            if (!bundle)
                callback(null);
            else
                StartCoroutine(CallBackLater(loader, null, bundle, callback));
        });
    }

    public AssetBundleLoader LoadAsset(string assetBundlePath, string assetName, Type type, LoadAssetCallback callback)
    {
        return Load(assetBundlePath, (loader, bundle) => callback(bundle ? bundle.LoadAsset(assetName, type) : null));
    }

    public AssetBundleLoader LoadAssetAsyn(string assetBundlePath, string assetName, Type type, LoadAssetCallback callback)
    {
        return Load(assetBundlePath, (loader, bundle) =>
        {
            if (!bundle)
                callback(null);
            else
                StartCoroutine(CallBackLater(loader, bundle.LoadAssetAsync(assetName, type), null, callback));
        });
    }

    /// <summary>
    /// Calls back with the named assets in the names' order. The bundle stays open for them.
    /// </summary>
    public void LoadMuiltAsset(string assetBundlePath, string[] assetNames, Type type, LoadMuiltAssetCallback callback)
    {
        Load(assetBundlePath, (loader, bundle) =>
        {
            if (!bundle)
            {
                callback(null);
                return;
            }
            UnityEngine.Object[] objs = new UnityEngine.Object[assetNames.Length];
            for (int i = 0; i < assetNames.Length; i++)
            {
                objs[i] = bundle.LoadAsset(assetNames[i], type);
            }
            callback(objs);
        });
    }

    /// <summary>
    /// A path that resolves to no file calls back with null at once and gives no loader. An open
    /// bundle calls back before this returns; otherwise the bundle opens over a coroutine.
    /// </summary>
    private AssetBundleLoader Load(string assetBundlePath, Action<AssetBundleLoader, AssetBundle> onLoaded)
    {
        string fullPath = ResourceManager.GetInstance().GetFullFilePath(assetBundlePath);
        if (fullPath == string.Empty)
        {
            onLoaded(null, null);
            return null;
        }

        AssetBundleLoader loader = new AssetBundleLoader();
        loader.bundlePath = fullPath;
        loader.onBundleLoaded = (bundle) => onLoaded(loader, bundle);

        BundleInfo info;
        if (!m_bundles.TryGetValue(fullPath, out info))
        {
            info = new BundleInfo();
            m_bundles.Add(fullPath, info);
            info.loaders.Add(loader);
            StartCoroutine(OpenBundle(fullPath, info));
        }
        else
        {
            info.loaders.Add(loader);
            if (info.isOpened)
                Deliver(loader, info.bundle);
        }
        return loader;
    }

    private IEnumerator OpenBundle(string fullPath, BundleInfo info)
    {
        AssetBundleCreateRequest request = AssetBundle.LoadFromFileAsync(fullPath);
        yield return request;

        info.bundle = request.assetBundle;
        info.isOpened = true;
        BundleInfo current;
        if (!m_bundles.TryGetValue(fullPath, out current) || current != info)
        {
            // Every loader was destroyed while the bundle was opening.
            if (info.bundle)
                info.bundle.Unload(true);
            yield break;
        }
        foreach (AssetBundleLoader loader in info.loaders.ToArray())
        {
            Deliver(loader, info.bundle);
        }
    }

    private void Deliver(AssetBundleLoader loader, AssetBundle bundle)
    {
        Action<AssetBundle> onBundleLoaded = loader.onBundleLoaded;
        loader.onBundleLoaded = null;
        if (onBundleLoaded != null)
            onBundleLoaded(bundle);
    }

    // Waits for the asset request, or a frame without one, then calls back unless the loader was destroyed.
    private IEnumerator CallBackLater(AssetBundleLoader loader, AssetBundleRequest request, UnityEngine.Object bundle, LoadAssetCallback callback)
    {
        yield return request;
        if (!loader.released)
            callback(request != null ? request.asset : bundle);
    }

    /// <summary>
    /// Drops the loader's pending callback. The last loader of a bundle unloads it with its assets.
    /// </summary>
    public void DestroyBundleLoader(AssetBundleLoader loader)
    {
        if (loader == null || loader.released)
            return;
        loader.released = true;
        loader.onBundleLoaded = null;

        BundleInfo info;
        if (!m_bundles.TryGetValue(loader.bundlePath, out info))
            return;
        info.loaders.Remove(loader);
        if (info.loaders.Count > 0)
            return;
        m_bundles.Remove(loader.bundlePath);
        if (info.bundle)
            info.bundle.Unload(true);
    }

    public void LoaderSnapshot()
    {
        foreach (KeyValuePair<string, BundleInfo> pair in m_bundles)
        {
            Debug.LogFormat("[AssetBundleModule] {0} : {1} loader(s)", pair.Key, pair.Value.loaders.Count);
        }
    }

    public void LoadText(string url, LoadTextCallback callback)
    {
        string path = LocalPath(url);
        callback(File.Exists(path) ? File.ReadAllText(path) : null);
    }

    public void LoadImageTexture(string url, LoadAssetCallback callback)
    {
        callback(ReadTexture(LocalPath(url)));
    }

    public void LoadImageSprite(string url, LoadAssetCallback callback)
    {
        Texture2D texture = ReadTexture(LocalPath(url));
        callback(texture == null ? null : Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)));
    }

    private static string LocalPath(string url)
    {
        return url.Substring(url.IndexOf("file://") + "file://".Length);
    }

    private static Texture2D ReadTexture(string path)
    {
        if (!File.Exists(path))
            return null;
        Texture2D texture = new Texture2D(2, 2);
        texture.LoadImage(File.ReadAllBytes(path));
        return texture;
    }
}
