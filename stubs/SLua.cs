// Stand-in for the SLua runtime's native side: LuaDLL calls Debian's Lua 5.1 (liblua5.1.so.0)
// through DllImport. The C macros are written out. lua_decrypt stands for the native plug-in's
// pack decryption, which is not part of this build: it decrypts nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace SLua
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
    public class CustomLuaClassAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int LuaFunctionCallback(IntPtr luaState);

    public static class LuaDLL
    {
        const string LUADLL = "liblua5.1.so.0";
        public const int LUA_GLOBALSINDEX = -10002;
        const int LUA_TFUNCTION = 6;

        // Pushed delegates stay alive as long as Lua may call them.
        static readonly List<LuaFunctionCallback> s_pushed = new List<LuaFunctionCallback>();

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr luaL_newstate();

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void luaL_openlibs(IntPtr luaState);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_close(IntPtr luaState);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_settop(IntPtr luaState, int index);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_type(IntPtr luaState, int index);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_getfield(IntPtr luaState, int index, string name);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_setfield(IntPtr luaState, int index, string name);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_rawgeti(IntPtr luaState, int index, int n);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_rawseti(IntPtr luaState, int index, int n);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_objlen(IntPtr luaState, int index);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_pushstring(IntPtr luaState, string s);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_pushcclosure(IntPtr luaState, IntPtr fn, int n);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_pcall(IntPtr luaState, int nArgs, int nResults, int errfunc);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr lua_tolstring(IntPtr luaState, int index, out UIntPtr len);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr luaL_checklstring(IntPtr luaState, int index, out UIntPtr len);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "luaL_loadbuffer")]
        static extern int luaL_loadbuffer_native(IntPtr luaState, byte[] buff, UIntPtr size, string name);

        public static void lua_getglobal(IntPtr luaState, string name)
        {
            lua_getfield(luaState, LUA_GLOBALSINDEX, name);
        }

        public static void lua_pop(IntPtr luaState, int amount)
        {
            lua_settop(luaState, -amount - 1);
        }

        public static bool lua_isfunction(IntPtr luaState, int index)
        {
            return lua_type(luaState, index) == LUA_TFUNCTION;
        }

        public static void lua_pushcfunction(IntPtr luaState, LuaFunctionCallback function)
        {
            lock (s_pushed)
            {
                s_pushed.Add(function);
            }
            lua_pushcclosure(luaState, Marshal.GetFunctionPointerForDelegate(function), 0);
        }

        public static string lua_tostring(IntPtr luaState, int index)
        {
            UIntPtr len;
            return ToString(lua_tolstring(luaState, index, out len), len);
        }

        public static string luaLS_checkstring(IntPtr luaState, int index)
        {
            UIntPtr len;
            return ToString(luaL_checklstring(luaState, index, out len), len);
        }

        public static int luaL_loadbuffer(IntPtr luaState, byte[] buff, int size, string name)
        {
            return luaL_loadbuffer_native(luaState, buff, (UIntPtr)size, name);
        }

        public static int luaLS_loadbuffer(IntPtr luaState, byte[] buff, int size, string name)
        {
            return luaL_loadbuffer(luaState, buff, size, name);
        }

        /// <summary>Reports a needed size of 0: the pack is used as it is.</summary>
        public static void lua_decrypt(byte[] src, int srcLength, byte[] dst, ref int needLength)
        {
            needLength = 0;
        }

        static string ToString(IntPtr str, UIntPtr len)
        {
            if (str == IntPtr.Zero)
                return null;
            byte[] bytes = new byte[(int)len];
            Marshal.Copy(str, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
