// Does the engine's part only: sets the application paths, builds the scene as the editor would
// have saved it, and runs frames. Run from the repository's root: dotnet run --project example
using System;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;

class Program
{
    /// <summary>
    /// Every child gets a Renderer because MapBgImage and MapImage fetch its material whenever they
    /// set an image or a color.
    /// </summary>
    static GameObject Child(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.transform.parent = parent;
        go.AddComponent<Renderer>();
        return go;
    }

    static void Main(string[] args)
    {
        Application.dataPath = Path.GetFullPath("src");
        Application.streamingAssetsPath = Path.Combine(Application.dataPath, "StreamingAssets");
        // This makes a new temporary folder on each run, so nothing persisted by one run is seen
        // by the next.
        Application.persistentDataPath = Directory.CreateTempSubdirectory("persistent").FullName;

        new GameObject("EventSystem").AddComponent<EventSystem>();

        GameObject camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        CameraController cameraController = camera.AddComponent<CameraController>();

        GameObject map = new GameObject("Map") { tag = "Map" };
        Transform background = new GameObject("Background").transform;
        background.parent = map.transform;
        Child("bg", background).AddComponent<MapBgImage>();
        GameObject image = Child("image", background);
        // MapImage.SetImage writes the tile's uvs into this MeshFilter's mesh.
        image.AddComponent<MeshFilter>();
        image.AddComponent<MapImage>();

        GameObject gameManager = new GameObject("GameManager") { tag = "GameManager" };
        gameManager.AddComponent<GameManager>();
        gameManager.AddComponent<SceneInputManager>();
        gameManager.AddComponent<GlobalObject>().CameraCtrl = cameraController;
        cameraController.mapImageLoader = gameManager.AddComponent<MapImageLoader>();
        // The camera follows its own transform, so UpdateMapShowPosition asks the loader for the
        // tiles around the camera's position.
        cameraController.target = camera.transform;

        // The optional first argument sets the frame count. The default of 180 steps of 1/60
        // second is three seconds of game time.
        int frames = args.Length > 0 ? int.Parse(args[0]) : 180;
        for (int i = 0; i < frames; i++)
        {
            Host.RunFrame(1f / 60f);
        }
        Console.WriteLine("ran {0} frames", frames);
    }
}
