using System;

namespace SLua
{
    /// <summary>
    /// Holds the running Lua state. It stays zero until the start creates the state.
    /// </summary>
    public class LuaStack
    {
        public static IntPtr state = IntPtr.Zero;
    }
}
