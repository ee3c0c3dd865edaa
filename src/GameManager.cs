using System;
using UnityEngine;
using SLua;

/// <summary>
/// The start, on the object tagged "GameManager": readies the resource manager and its loader,
/// creates the Lua state with the module loader, and runs the "main" module. Each frame the
/// looper calls the Lua global Tick when the scripts define one.
/// </summary>
public class GameManager : MonoBehaviour
{
    void Awake()
    {
        ResourceManager resourceManager = ResourceManager.GetInstance();
        resourceManager.Init();
        resourceManager.InitLoader(gameObject);
        resourceManager.InitFont();
        resourceManager.InitShader();

        LuaLooper looper = gameObject.AddComponent<LuaLooper>();
        looper.TickUpdate = Tick;

        IntPtr state = LuaDLL.luaL_newstate();
        LuaDLL.luaL_openlibs(state);
        string luaTotalPath, luaUpdatePath1, luaUpdatePath2, luaUpdateExPath;
        resourceManager.GetLuaPath(out luaTotalPath, out luaUpdatePath1, out luaUpdatePath2, out luaUpdateExPath);
        LuaLoader.Register(state, luaTotalPath, luaUpdatePath1, luaUpdatePath2, luaUpdateExPath);
        LuaStack.state = state;

        LuaDLL.lua_getglobal(state, "require");
        LuaDLL.lua_pushstring(state, "main");
        Call(state, 1);
    }

    void OnDestroy()
    {
        LuaLoader.unloadAssetBundle();
        LuaDLL.lua_close(LuaStack.state);
        LuaStack.state = IntPtr.Zero;
    }

    void Tick()
    {
        IntPtr state = LuaStack.state;
        LuaDLL.lua_getglobal(state, "Tick");
        if (!LuaDLL.lua_isfunction(state, -1))
        {
            LuaDLL.lua_pop(state, 1);
            return;
        }
        Call(state, 0);
    }

    // Calls the function below the arguments on the stack top and logs its error, if any.
    static void Call(IntPtr state, int argCount)
    {
        if (LuaDLL.lua_pcall(state, argCount, 0, 0) != 0)
        {
            Debug.LogError(LuaDLL.lua_tostring(state, -1));
            LuaDLL.lua_pop(state, 1);
        }
    }
}
