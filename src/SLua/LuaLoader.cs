/*
 * Installs a custom module searcher into Lua's package.loaders table so that require finds scripts
 * packed inside Unity asset bundles. Register picks one of two strategies by app version. Below 8
 * it decrypts and decompresses every pack into an in-memory cache of name to bytes, which
 * Lua_loader serves. Otherwise it keeps the bundles open and Lua_newLoader reads each script on
 * demand. In both modes, update packs take precedence over the base pack. unloadAssetBundle
 * releases the bundles held for the second mode.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using SLua;

namespace SLua
{
public class LuaLoader
{
    /// <summary>
    /// Bundles kept open for on-demand loading. Each stays null when its path is empty, and
    /// UnityEngine.Object's bool test treats a null or unloaded bundle as false.
    /// </summary>
    static AssetBundle s_update1 = null;
    static AssetBundle s_update2 = null;
    static AssetBundle s_updateEx = null;
    /// <summary>
    /// Maps module names to script bytes in the cache mode. It is created on the first Register and
    /// cleared, not replaced, on later calls.
    /// </summary>
    static Dictionary<string, byte[]> s_luaCache = null;

    public static void Register(IntPtr state, string luaTotalPath, string luaUpdatePath1, string luaUpdatePath2, string luaUpdateExPath)
    {
        // After these two calls the stack holds package, with package.loaders on top.
        LuaDLL.lua_getglobal(state, "package");
        LuaDLL.lua_getfield(state, -1, "loaders");
         
        //load all lua files
        if (SDK.GetAppVersion() < 8)
        {
            if (null != s_luaCache)
            {
                s_luaCache.Clear();
            }
            else
            {
                s_luaCache = new Dictionary<string, byte[]>();
            }

            // Order matters here. The base pack fills the cache first. Then update pack 1, the
            // bundled Agent resource and the extra update pack each overwrite entries with the
            // same name, so the last one loaded wins.
            LoadLuaFiles(luaTotalPath, false);
            if (luaUpdatePath1 != string.Empty)
            {
                LoadLuaFiles(luaUpdatePath1, true);
            }

            s_luaCache["agent"] = Resources.Load<TextAsset>("Agent").bytes;
            if (luaUpdateExPath != string.Empty)
            {
                LoadLuaFiles(luaUpdateExPath, true);
            }

            LuaDLL.lua_pushcfunction(state, Lua_loader);
        }
        else
        {
            s_total = AssetBundle.LoadFromFile(luaTotalPath);
            if (luaUpdatePath1 != string.Empty)
            {
                s_update1 = AssetBundle.LoadFromFile(luaUpdatePath1);
            }

            if (luaUpdatePath2 != string.Empty)
            {
                s_update2 = AssetBundle.LoadFromFile(luaUpdatePath2);
            }

            if (luaUpdateExPath != string.Empty)
            {
                s_updateEx = AssetBundle.LoadFromFile(luaUpdateExPath);
            }

            LuaDLL.lua_pushcfunction(state, Lua_newLoader);
        }

        //shift the existing loaders up and insert ours at index 2
        int nLength = LuaDLL.lua_objlen(state, -2);
        for (int i = nLength + 1; i > 2; --i)
        {
            LuaDLL.lua_rawgeti(state, -2, i - 1);
            LuaDLL.lua_rawseti(state, -3, i);
        }
        LuaDLL.lua_rawseti(state, -2, 2);

        // Writes the table back as package.loaders and pops it. The final pop removes package,
        // leaving the stack as it was on entry.
        LuaDLL.lua_setfield(state, -2, "loaders");
        LuaDLL.lua_pop(state, 1);
    }
    /// <summary>
    /// Unload(true) also destroys assets already loaded from each bundle. Nulling the field makes
    /// Lua_newLoader's checks skip that bundle afterwards.
    /// </summary>
    public static void unloadAssetBundle() {
        if (s_total)
        {
            s_total.Unload(true);
            s_total = null;
        }
        if (s_update1)
        {
            s_update1.Unload(true);
            s_update1 = null;
        }
        if (s_update2)
        {
            s_update2.Unload(true);
            s_update2 = null;
        }
        if (s_updateEx)
        {
            s_updateEx.Unload(true);
            s_updateEx = null;
        }
    }

    public static void SetPathEx(System.IntPtr state,string luaTotalPathEx)
    {
        
    }
    
    static void LoadLuaFiles(string luaPackPath, bool isUpdate)
    {
        AssetBundle pack = AssetBundle.LoadFromFile(luaPackPath);
        byte[] buffer = pack.LoadAsset<TextAsset>("luaPack.bytes").bytes;
        int needlen = 0;
        // The first lua_decrypt call passes a null output to learn the required size. A size of
        // zero means the data is used as it is.
        LuaDLL.lua_decrypt(buffer, buffer.Length, null, ref needlen);
        byte[] newbuffer;
        if (needlen == 0)
            newbuffer = buffer;
        else
        {
            newbuffer = new byte[needlen];
            LuaDLL.lua_decrypt(buffer, buffer.Length, newbuffer, ref needlen);
        }
        buffer = null;
        pack.Unload(true);

        SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();
        MemoryStream inputStream = new MemoryStream(newbuffer, 0, newbuffer.Length);
        MemoryStream outputStream = new MemoryStream();
        
        // The LZMA stream starts with 5 bytes of decoder properties and an 8-byte Int64
        // uncompressed length. The compressed data follows and is decoded in one call into
        // outputStream.
        byte[] properties = new byte[5];
        inputStream.Read(properties, 0, 5);
        byte[] fileLengthBytes = new byte[8];
        inputStream.Read(fileLengthBytes, 0, 8);
        long fileLength = BitConverter.ToInt64(fileLengthBytes, 0);
        decoder.SetDecoderProperties(properties);
        decoder.Code(inputStream, outputStream, inputStream.Length, fileLength, null);
        outputStream.Flush();
        
        inputStream.Close();
        inputStream.Dispose();
        inputStream = null;
        byte[] outputBytes = outputStream.ToArray();
        outputStream.Close();
        outputStream.Dispose();
        outputStream = null;
        
        newbuffer = null;
        
        // The decoded payload is a run of records: a 4-byte name length, the ASCII name, a 4-byte
        // content length and the content. For name "a" with 3 bytes of content, the record takes
        // 4+1+4+3 = 12 bytes and i moves from 0 to 12.
        int i = 0;
        int Length = outputBytes.Length;
        int NameLen = 0;
        int ContentLen = 0;
        while (i < Length)
        {
            NameLen = BitConverter.ToInt32(outputBytes, i);
            i += sizeof(UInt32);

            byte[] NameArr = new byte[NameLen];
            Buffer.BlockCopy(outputBytes, i, NameArr, 0, NameLen);
            string Name = Encoding.ASCII.GetString(NameArr);
            i += NameLen;

            ContentLen = BitConverter.ToInt32(outputBytes, i);
            i += sizeof(UInt32);

            byte[] ContentArr = new byte[ContentLen];
            Buffer.BlockCopy(outputBytes, i, ContentArr, 0, ContentLen);

            i += ContentLen;
            // Update packs overwrite existing names. In the base pack, Dictionary.Add throws on a
            // repeated name.
            if (isUpdate)
            {
                if (s_luaCache.ContainsKey(Name))
                {
                    s_luaCache[Name] = ContentArr;
                }
                else
                {
                    s_luaCache.Add(Name, ContentArr);
                }
            }
            else
            {
                s_luaCache.Add(Name, ContentArr);
            }
        }
        outputBytes = null;
        System.GC.Collect();
    }


    [MonoPInvokeCallback(typeof(LuaFunctionCallback))]
	static int Lua_newLoader(IntPtr luaState)
	{
		// Lookup order is the extra update bundle, then the Agent resource, then update bundle 2,
		// update bundle 1 and finally the base bundle. The first match is the copy that gets
		// compiled.
		string fileName = LuaDLL.luaLS_checkstring(luaState, 1);
        TextAsset luaCode = null;

        if (s_updateEx && s_updateEx.Contains(fileName))
        {
            luaCode = s_updateEx.LoadAsset<TextAsset>(fileName);
            byte[] luaByte = luaCode.bytes;
            LuaDLL.luaLS_loadbuffer(luaState, luaByte, luaByte.Length, fileName);
            Resources.UnloadAsset(luaCode);
            return 1;
        }
        if (fileName == "Agent")
        {
            luaCode = Resources.Load<TextAsset>("Agent");
            byte[] luaByte = luaCode.bytes;
            LuaDLL.luaL_loadbuffer(luaState, luaByte, luaByte.Length, fileName);
            Resources.UnloadAsset(luaCode);
            return 1;
        }
		
        
        if (s_update2 && s_update2.Contains(fileName))
        {
            luaCode = s_update2.LoadAsset<TextAsset>(fileName);
        }
        else if (s_update1 && s_update1.Contains(fileName))
        {
            luaCode = s_update1.LoadAsset<TextAsset>(fileName);
        }
        else if (s_total)
        {
            luaCode = s_total.LoadAsset<TextAsset>(fileName);
        }
        if(luaCode)
        {
            byte[] luaByte = luaCode.bytes;
            int result = LuaDLL.luaLS_loadbuffer(luaState, luaByte, luaByte.Length, fileName);
            // On a failed compile, stack index 1 still holds the requested name and the top holds
            // Lua's error message. Both go into the log.
            if (result != 0)
            {
                Debug.LogFormat("[loader_slua] error loading module {0} from file {1} :\n\t{2}", 
                        LuaDLL.lua_tostring(luaState, 1), 
                        fileName, 
                        LuaDLL.lua_tostring(luaState, -1));
            }
            Resources.UnloadAsset(luaCode);
        }
		return 1;
	}

	
    [MonoPInvokeCallback(typeof(LuaFunctionCallback))]
	static int Lua_loader(IntPtr luaState)
	{
        string name = LuaDLL.luaLS_checkstring(luaState, 1);
        // Requested names are lower-cased before lookup, so only lower-case cache keys such as
        // "agent" can match.
        name = name.ToLower();
        if (s_luaCache.ContainsKey(name))
        {
            byte[] buffer = s_luaCache[name];
            if (LuaDLL.luaL_loadbuffer(luaState, buffer, buffer.Length, name) != 0)
            {
                Debug.LogFormat("[loader_slua] error loading module {0} from file {1} :\n\t{2}",
                    LuaDLL.lua_tostring(luaState, 1), name, LuaDLL.lua_tostring(luaState, -1));
            }
        }
        return 1;
	}

    private static AssetBundle s_total = null;
}
}
