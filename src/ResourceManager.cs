using System.Collections.Generic;
using UnityEngine;
using System;
using System.Text.RegularExpressions;
using UnityEngine.UI;
using System.IO;
using Common;
using DragonU3DSDK;
using DragonU3DSDK.Network.API.ILProtocol;
using SLua;

[CustomLuaClass]
public class ResourceManager
{
    public class ResourceInfo
    {
        public string resPath;
        public string realResPath;
        public string resMD5;
        public ulong resSize;
    }
    static protected ResourceManager m_instance = null;

    public string localPath
    {
        get { return m_localPath; }
    }

    public string extendedPath
    {
        get { return m_extendedPath; }
    }
    public string dllPath
    {
        get { return m_dllPath; }
    }
    public int roleLevel
    {
        get { return m_roleLevel; }
        set { m_roleLevel = value; }
    }
    public Font defaultFont
    {
        get { return m_defaultFont; }
        protected set { m_defaultFont = value; }
    }

    protected string m_localPath;
    protected string m_extendedPath;
    protected string m_dllPath;
    //本地资源的名称及其各项属性，包括相对路径，MD5值，以及大小（以字节为单位）
    private Dictionary<string, ResourceInfo> m_localResMap = new Dictionary<string, ResourceInfo>();
    private Dictionary<string, bool> m_localRealResMap = new Dictionary<string, bool>();
    protected static Material m_sequenceMaterial;
    // 我们的资源更新器

    protected ResourceUpdater m_resUpdater;
    protected int m_roleLevel = 1;

    protected AssetBundleModule m_assetBundleModule;
    protected Font m_defaultFont;

    static public ResourceManager GetInstance()
    {
        if (m_instance == null)
        {
            m_instance = new ResourceManager();
        }
        return m_instance;
    }

    public void Init()
    {
        m_localPath = Application.streamingAssetsPath + "/";
        m_extendedPath = Application.persistentDataPath + "/";
#if UNITY_ANDROID
        m_dllPath = "/data/data/" + SDK.GetPackageName() + "/files/";
#endif
        string allRes = Resources.Load<TextAsset>("pack1_res_list").text;
        // A last line without a newline is read too.
        if (allRes.Length > 0 && !allRes.EndsWith("\n"))
            allRes += "\n";
        string eachResLine = string.Empty;
        int lastIndex = 0, index = 0;
        index = allRes.IndexOf('\n', lastIndex);
        while (index != -1)
        {
            eachResLine = allRes.Substring(lastIndex, index - lastIndex);
            string[] splitedStr = Regex.Split(eachResLine, " : ");
            ResourceInfo info = new ResourceInfo();
            info.resPath = splitedStr[0];
            info.realResPath = splitedStr[0];
            info.resMD5 = splitedStr[1];
            info.resSize = ulong.Parse(splitedStr[2]);
            m_localResMap.Add(info.resPath, info);
            lastIndex = index + 1;
            index = allRes.IndexOf('\n', lastIndex);
        }
    }

    public void InitLoader(GameObject gameManager)
    {
        AssetBundleModule module = gameManager.GetComponent<AssetBundleModule>();
        if (!module) module = gameManager.AddComponent<AssetBundleModule>();
        m_assetBundleModule = module;
    }

    public void InitFont()
    {
        string bundlePath = "assets/dynamicfont/" + "msyhbd" + ".unity3d";
        LoadAsset(bundlePath, "msyhbd", typeof(Font), (font)=>{ 
            defaultFont = font as Font; 
        });
    }

    public void InitShader()
    {
        LoadAssetBundle("assets/uishader/uishader.unity3d", (bundle) =>
        {
            AssetBundle uiShaderBundle = bundle as AssetBundle;
            uiShaderBundle.LoadAllAssets<Shader>();
            m_sequenceMaterial = new Material(uiShaderBundle.LoadAsset<Shader>("SequenceFrame"));
        });
        LoadAssetBundle("assets/artshader/shader.unity3d", (bundle) =>
        {
            AssetBundle artShaderBundle = bundle as AssetBundle;
            artShaderBundle.LoadAllAssets<Shader>();
        });
    }

    public static Material GetSequenceFrameMaterial()
    {
        return UnityEngine.Object.Instantiate<Material>(m_sequenceMaterial);
    }

    /// <summary>
    /// 获取旧的lua路径
    /// </summary>
    /// <param name="luaTotalPath"></param>
    /// <param name="luaUpdatePath1"></param>
    /// <param name="luaUpdateExPath"></param>
    private void GetOldLuaPath(out string luaTotalPath, out string luaUpdatePath1, out string luaUpdateExPath)
    {
        luaTotalPath = Application.persistentDataPath + "/luatotal.unity3d";
        if (!XFileTools.Exists(luaTotalPath))
        {
            luaTotalPath = Application.streamingAssetsPath + "/luatotal.unity3d";
            //更新包优先从沙箱运行
            luaUpdatePath1 = Application.persistentDataPath + "/luaupdate.unity3d";
            if (!XFileTools.Exists(luaUpdatePath1))
            {
                //其次从只读运行，该包存在情况：1.分包更新; 2.强更
                if (m_localResMap.ContainsKey("luaupdate.unity3d"))
                {
                    luaUpdatePath1 = Application.streamingAssetsPath + "/luaupdate.unity3d";
                }
                else
                {
                    luaUpdatePath1 = string.Empty;
                }
            }
        }
        else
        {
            luaUpdatePath1 = Application.persistentDataPath + "/luaupdate.unity3d";
            if (!XFileTools.Exists(luaUpdatePath1))
            {
                luaUpdatePath1 = string.Empty;
            }
        }

        luaUpdateExPath = Application.persistentDataPath + "/luaupdateex.unity3d";
        if (!XFileTools.Exists(luaUpdateExPath))
        {
            luaUpdateExPath = string.Empty;
        }
    }

    /// <summary>
    /// 获取新的lua路径
    /// </summary>
    /// <param name="luaTotalPath"></param>
    /// <param name="luaUpdatePath1"></param>
    /// <param name="luaUpdatePath2"></param>
    /// <param name="luaUpdateExPath"></param>
    private void GetNewLuaPath(out string luaTotalPath, out string luaUpdatePath1, out string luaUpdatePath2, out string luaUpdateExPath)
    {
        luaTotalPath = Application.persistentDataPath + "/luatotal.unity3d";
        if (!XFileTools.Exists(luaTotalPath))
        {
            luaTotalPath = Application.streamingAssetsPath + "/luatotal.unity3d";
            //更新包在沙箱运行
            luaUpdatePath1 = Application.persistentDataPath + "/luaupdate.unity3d";
            if (!XFileTools.Exists(luaUpdatePath1))
            {
                if (m_localResMap.ContainsKey("luaupdate.unity3d"))
                {
                    luaUpdatePath1 = Application.streamingAssetsPath + "/luaupdate.unity3d";
                    luaUpdatePath2 = Application.persistentDataPath + "/luaupdate2.unity3d";
                    if (!XFileTools.Exists(luaUpdatePath2))
                    {
                        //存在强更替换数据表的情况，所以要判断数据表补丁是否存在源包
                        if (m_localResMap.ContainsKey("luaupdate2.unity3d"))
                        {
                            luaUpdatePath2 = Application.streamingAssetsPath + "/luaupdate2.unity3d";
                        }
                        else
                        {
                            luaUpdatePath2 = string.Empty;
                        }
                    }
                }
                else
                {
                    luaUpdatePath1 = string.Empty;
                    luaUpdatePath2 = string.Empty;
                }
            }
            else
            {
                luaUpdatePath2 = Application.persistentDataPath + "/luaupdate2.unity3d";
                if (!XFileTools.Exists(luaUpdatePath2))
                {
                    luaUpdatePath2 = string.Empty;
                }
            }
        }
        else
        {
            luaUpdatePath1 = Application.persistentDataPath + "/luaupdate.unity3d";
            if (!XFileTools.Exists(luaUpdatePath1))
            {
                luaUpdatePath1 = string.Empty;
                luaUpdatePath2 = string.Empty;
            }
            else
            {
                luaUpdatePath2 = Application.persistentDataPath + "/luaupdate2.unity3d";
                if (!XFileTools.Exists(luaUpdatePath2))
                {
                    luaUpdatePath2 = string.Empty;
                }
            }
        }
        luaUpdateExPath = Application.persistentDataPath + "/luaupdateex.unity3d";
        if (!XFileTools.Exists(luaUpdateExPath))
        {
            luaUpdateExPath = string.Empty;
        }
    }

    public bool GetLuaPath(out string luaTotalPath, out string luaUpdatePath1, out string luaUpdatePath2, out string luaUpdateExPath)
    {
        if (SDK.GetAppVersion() < 8)
        {
            GetOldLuaPath(out luaTotalPath, out luaUpdatePath1, out luaUpdateExPath);
            luaUpdatePath2 = string.Empty;
        }
        else
        {
            GetNewLuaPath(out luaTotalPath, out luaUpdatePath1, out luaUpdatePath2, out luaUpdateExPath);
        }
        return true;
    }

    /// <summary>
    /// 判断文件是否存在
    /// </summary>
    /// <param name="path">相对路径</param>
    /// <returns></returns>
    public bool IsExistFile(string path)
    {
        if (XFileTools.Exists(m_extendedPath + path))
        {
            return true;
        }
        return m_localResMap.ContainsKey(path);
    }

    /// <summary>
    /// 获取文件的全路径
    /// </summary>
    /// <param name="path">相对路径</param>
    /// <returns></returns>
    public string GetFullFilePath(string path)
    {
        string extendedPath = m_extendedPath + path;
        if (XFileTools.Exists(extendedPath))
        {
            return extendedPath;
        }

        if (m_localResMap.ContainsKey(path))
        {
            return m_localPath + path;
        }

        return string.Empty;
    }

    /// <summary>
    /// 获取一个文件的MD5值
    /// </summary>
    /// <param name="path">相对路径</param>
    /// <returns></returns>
    public string GetFileMD5(string path)
    {
        string filePath = m_extendedPath + path;
        if (XFileTools.Exists(filePath))
        {
            FileStream fileStream = new FileStream(filePath, FileMode.Open);
            int byteLength = (int)fileStream.Length;
            byte[] fileBytes = new byte[byteLength];
            fileStream.Read(fileBytes, 0, byteLength);
            fileStream.Close();
            return XStringTools.ToMD5(fileBytes);
        }
        else
        {
            ResourceInfo ri = null;
            if (m_localResMap.TryGetValue(path, out ri))
            {
                return ri.resMD5;
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// 获取文件大小，以字节为单位
    /// </summary>
    /// <param name="path">相对路径</param>
    /// <returns></returns>
    public ulong GetFileSize(string path)
    {
        InitResourceUpdater();
        ulong size = m_resUpdater.GetFileSizeInResList(path);
        if (size <= 0)
        {
            ResourceInfo ri = null;
            if (m_localResMap.TryGetValue(path, out ri))
            {
                return ri.resSize;
            }
            string filePath = m_extendedPath + path;
            if (XFileTools.Exists(filePath))
            {
                FileInfo fileInfo = new FileInfo(filePath);
                if (fileInfo != null)
                    return (ulong)fileInfo.Length;
            }
        }
        return size;
    }

    /// <summary>
    /// 删除DLL
    /// </summary>
    /// <param name="path"></param>
    public void DeleteDllFile(string path)
    {
        XFileTools.Delete(m_dllPath + path);
    }

    /// <summary>
    /// 删除文件
    /// </summary>
    /// <param name="path">相对路径</param>
    /// <param name="isExtend">是否是可读写目录</param>
    public void DeleteFile(string path, bool isExtend)
    {
        if (isExtend)
        {
            XFileTools.Delete(m_extendedPath + path);
        }
        else
        {

        }
    }

    /// <summary>
    /// 创建文件夹
    /// </summary>
    /// <param name="path"></param>
    /// <param name="isExtend"></param>
    public void CreateDirectory(string path, bool isExtend)
    {
        if (isExtend)
        {
            XFolderTools.CreateDirectory(m_extendedPath + path);
        }
        else
        {

        }
    }

    /// <summary>
    /// 删除文件夹
    /// </summary>
    /// <param name="path">相对路径</param>
    /// <param name="isExtend">是否是可读写目录</param>
    public void DeleteDirectory(string path, bool isExtend)
    {
        if (isExtend)
        {
            XFolderTools.DeleteDirectory(m_extendedPath + path, true);
        }
        else
        {

        }
    }

    public void DeleteUselessUpdateRes()
    {
        InitResourceUpdater();
        m_resUpdater.DeleteUselessUpdateRes();
    }

    /// <summary>
    /// 初始化一个断点下载器
    /// </summary>
    private void InitResourceUpdater()
    {
        if (m_resUpdater == null)
        {
            GameObject gameManager = GameObject.FindGameObjectWithTag("GameManager");
            ResourceUpdater updater = gameManager.transform.GetComponent<ResourceUpdater>();
            if (!updater) updater = gameManager.AddComponent<ResourceUpdater>();
            m_resUpdater = updater;
        }
    }

    public void DestroyResUpdateHandle()
    {
        GameObject gameManager = GameObject.FindGameObjectWithTag("GameManager");
        ResourceUpdater updater = gameManager.transform.GetComponent<ResourceUpdater>();
        if (updater)
            UnityEngine.Object.Destroy(updater);
        m_resUpdater = null;
    }

    public void SetDownloadUrlList(string[] downloadUrlList, string[] domainList)
    {
        InitResourceUpdater();
        m_resUpdater.SetDownloadUrlList(downloadUrlList, domainList);
    }

    public void StartCheckResources(string resListPath, int threadNum, ResourceUpdater.WebCallBack onCompareSucceedCallBack, ResourceUpdater.WebCallBack onCompareCallBack, string resListMD5)
    {
        if (m_resUpdater && m_resUpdater.isStartCompare) return;
        InitResourceUpdater();
        m_resUpdater.ResourceCheck(resListPath, threadNum, onCompareSucceedCallBack, onCompareCallBack, resListMD5);
    }

    public void StartDownloadResources(int normalResRetryTimes, int seniorResRetryTimes, int toPackageId, ResourceUpdater.WebCallBack onDownloadSucceedCallBack, ResourceUpdater.WebCallBack onDownloadFailCallBack, ResourceUpdater.WebCallBack onDownloadCallBack)
    {
        if (m_resUpdater && m_resUpdater.isStartDownload) return;
        InitResourceUpdater();
        m_resUpdater.ResourceDownload(normalResRetryTimes, seniorResRetryTimes, toPackageId, onDownloadSucceedCallBack, onDownloadFailCallBack, onDownloadCallBack);
    }

    public void StartDownloadResList(string resPath, string md5, string zipResPath, int downloadRetryTimes, ResourceUpdater.WebCallBack onDownloadSuccessCallBack, ResourceUpdater.WebCallBack onDownloadFailCallBack)
    {
        InitResourceUpdater();
        m_resUpdater.ResListDownload(resPath, md5, zipResPath,downloadRetryTimes, onDownloadSuccessCallBack, onDownloadFailCallBack);
    }

    public void MissingResourceDownload(string resPath,  int downloadRetryTimes, ResourceUpdater.WebCallBack onDownloadSuccessCallBack)
    {
        InitResourceUpdater();
        m_resUpdater.MissingResourceDownload(resPath, downloadRetryTimes, onDownloadSuccessCallBack);
    }

    public void FailResourceDownload(ResourceUpdater.WebCallBack onDownloadSuccessCallBack)
    {
        InitResourceUpdater();
        m_resUpdater.FailResourceDownload(onDownloadSuccessCallBack);
    }

    public void StopCompareAndDownload()
    {
        if (!m_resUpdater || (!m_resUpdater.isStartCompare && !m_resUpdater.isStartDownload)) return;
        m_resUpdater.StopCompareAndDownload();
    }

    public bool IsAssetBundlePacked(string assetBundlePath)
    {
        return m_assetBundleModule.IsAssetBundlePacked(assetBundlePath);
    }

    public AssetBundleLoader LoadAssetBundleAsyn(string assetBundlePath, LoadAssetCallback callback)
    {
        return m_assetBundleModule.LoadAssetBundleAsyn(assetBundlePath, callback);
    }

    public AssetBundleLoader LoadAssetBundle(string assetBundlePath, LoadAssetCallback callback)
    {
        return m_assetBundleModule.LoadAssetBundle(assetBundlePath, callback);
    }

    public AssetBundleLoader LoadAssetAsyn(string assetBundlePath, string assetName, Type type, LoadAssetCallback callback)
    {
        return m_assetBundleModule.LoadAssetAsyn(assetBundlePath, assetName, type, callback);
    }

    public AssetBundleLoader LoadAsset(string assetBundlePath, string assetName, Type type, LoadAssetCallback callback)
    {
        return m_assetBundleModule.LoadAsset(assetBundlePath, assetName, type, callback);
    }

    public void LoadMuiltAsset(string assetBundlePath, string[] assetNames, Type type, LoadMuiltAssetCallback callback)
    {
        m_assetBundleModule.LoadMuiltAsset(assetBundlePath, assetNames, type, callback);
    }

    /// <summary>
    /// 异步加载资源并返回其实例
    /// </summary>
    /// <param name="assetBundlePath"></param>
    /// <param name="assetName"></param>
    /// <param name="type"></param>
    /// <param name="callback"></param>
    public AssetBundleLoader LoadInstanceAssetAsyn(string assetBundlePath, string assetName, Type type, LoadAssetCallback callback)
    {
        return m_assetBundleModule.LoadAssetAsyn(assetBundlePath, assetName, type, (obj) =>
        {
            if (obj == null)
            {
                callback.Invoke(null);
            }
            else
            {
                callback.Invoke(UnityEngine.Object.Instantiate(obj));
            }
            callback = null;
        });
    }

    public AssetBundleLoader LoadInstanceAsset(string assetBundlePath, string assetName, Type type, LoadAssetCallback callback)
    {
        return m_assetBundleModule.LoadAsset(assetBundlePath, assetName, type, (obj) =>
        {
            if (obj == null)
            {
                callback.Invoke(null);
            }
            else
            {
                callback.Invoke(UnityEngine.Object.Instantiate(obj));
            }
            callback = null;
        });
    }

    public void DestroyBundleLoader(AssetBundleLoader loader)
    {
        m_assetBundleModule.DestroyBundleLoader(loader);
    }

    public void DestroyAssetBundleModule()
    {
        GameObject gameManager = GameObject.FindGameObjectWithTag("GameManager");
        AssetBundleModule module = gameManager.transform.GetComponent<AssetBundleModule>();
        if (module)
            UnityEngine.Object.DestroyImmediate(module);
        m_assetBundleModule = null;
    }

    public void LoaderSnapshot()
    {
        m_assetBundleModule.LoaderSnapshot();
    }

    public void LoadText(string fullPath, LoadTextCallback callback)
    {
        if (fullPath.IndexOf("file://") == -1)
        {
            fullPath = "file://" + fullPath;
        }
        m_assetBundleModule.LoadText(fullPath, callback);
    }

	public void LoadImageTexture(string fullPath, LoadAssetCallback callback)
	{
		if (fullPath.IndexOf("file://") == -1)
		{
            fullPath = "file://" + fullPath;
		}
        m_assetBundleModule.LoadImageTexture(fullPath, callback);
	}

	public void LoadImageSprite(string fullPath, LoadAssetCallback callback)
	{
		if (fullPath.IndexOf("file://") == -1)
		{
			fullPath = "file://" + fullPath;
		}
        m_assetBundleModule.LoadImageSprite(fullPath, callback);
	}
}
