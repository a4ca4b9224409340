using System.Collections.Generic;

// The game's shared state, set by the launcher and read by the game's Client.dll.
public static class Global
{
	public static Dictionary<string, object> Dic = new Dictionary<string, object>();
	public static string appVersion;
	public static string currentVersion;
	public static string gameDefineServerlistUrl;
	public static bool useDebugServerlistUrl;
}
