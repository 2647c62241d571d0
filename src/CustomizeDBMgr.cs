using System;
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json.Linq;

namespace CounsellorBL
{
	/// <summary>
	/// The settings and connections of appsettings.json beside the program: section "Settings"
	/// (name to value), "SingleConnection", and "VirtualConnections" (table catalog to connection
	/// string).
	/// </summary>
	public static class CustomizeDBMgr
	{
		private static readonly JObject _joFile = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));

		public static ConcurrentDictionary<string, string> SettingData { get; } = _joFile["Settings"].ToObject<ConcurrentDictionary<string, string>>();

		public static string SingleConnection { get; } = _joFile["SingleConnection"]?.ToString();

		public static ConcurrentDictionary<string, string> VirtualConnections { get; } = _joFile["VirtualConnections"].ToObject<ConcurrentDictionary<string, string>>();
	}
}
