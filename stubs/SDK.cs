// Stand-in for the platform SDK: only the app version, which the host sets (8 unless it sets another).
public static class SDK
{
    /// <summary>Host side: the installed app's version.</summary>
    public static int AppVersion = 8;

    public static int GetAppVersion()
    {
        return AppVersion;
    }
}
