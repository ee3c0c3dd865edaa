using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Common;
using SLua;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh scene for each test: the engine's objects and clock, the application folders in a
/// temporary directory, and the static managers as the engine would find them at start.
/// </summary>
public abstract class TestScene : IDisposable
{
    protected readonly string root = Directory.CreateTempSubdirectory("scene").FullName;
    string resList = string.Empty;

    protected TestScene()
    {
        Host.Reset();
        LuaStack.state = IntPtr.Zero;
        SDK.AppVersion = 8;
        typeof(ResourceManager).GetField("m_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Application.dataPath = Path.Combine(root, "data");
        Application.streamingAssetsPath = Path.Combine(root, "data", "StreamingAssets");
        Application.persistentDataPath = Path.Combine(root, "persistent");
        Directory.CreateDirectory(Application.persistentDataPath);
        WriteResList();
    }

    public void Dispose()
    {
        Host.Reset();
        Directory.Delete(root, true);
    }

    protected static void Frames(int count, float deltaTime = 0.1f)
    {
        for (int i = 0; i < count; i++)
            Host.RunFrame(deltaTime);
    }

    /// <summary>A zip archive with one entry per name and content.</summary>
    protected static byte[] Bundle(params (string name, byte[] data)[] entries)
    {
        MemoryStream stream = new MemoryStream();
        using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach ((string name, byte[] data) in entries)
                using (Stream entry = zip.CreateEntry(name).Open())
                    entry.Write(data);
        }
        return stream.ToArray();
    }

    protected static byte[] Text(string text)
    {
        return System.Text.Encoding.UTF8.GetBytes(text);
    }

    /// <summary>The first 24 bytes of a PNG of the given size, which is all that its size needs.</summary>
    protected static byte[] Png(int width, int height)
    {
        byte[] png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 0, 0, 0, 0, 0 };
        BitConverter.GetBytes(width).CopyTo(png, 16);
        BitConverter.GetBytes(height).CopyTo(png, 20);
        Array.Reverse(png, 16, 4);
        Array.Reverse(png, 20, 4);
        return png;
    }

    /// <summary>Ships a file in the packaged folder and lists it in pack1_res_list.</summary>
    protected void Package(string path, byte[] data)
    {
        WriteFile(Path.Combine(Application.streamingAssetsPath, path), data);
        resList += path + " : " + XStringTools.ToMD5(data) + " : " + data.Length + "\n";
        WriteResList();
    }

    /// <summary>A copy downloaded by an earlier update.</summary>
    protected static void Downloaded(string path, byte[] data)
    {
        WriteFile(Path.Combine(Application.persistentDataPath, path), data);
    }

    protected static void WriteFile(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
    }

    void WriteResList()
    {
        WriteFile(Path.Combine(Application.dataPath, "Resources", "pack1_res_list.txt"), Text(resList));
    }

    /// <summary>The GameManager object with the resource manager ready and its loader module.</summary>
    protected static GameObject GameManagerObject()
    {
        GameObject gameManager = new GameObject("GameManager") { tag = "GameManager" };
        ResourceManager.GetInstance().Init();
        ResourceManager.GetInstance().InitLoader(gameManager);
        return gameManager;
    }
}
