// Stand-in for the outside library OT.COM.LogisticsUtil: exception text, the settings file, and the
// lookup of entity types by the end of their full name.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Newtonsoft.Json.Linq;

namespace OT.COM.LogisticsUtil
{
	public static class Util
	{
		public static string GetLastExceptionMsg(Exception i_ex)
		{
			Exception ex = i_ex;
			while (ex?.InnerException != null)
			{
				ex = ex.InnerException;
			}
			return ex?.Message;
		}

		/// <summary>
		/// A value of the "Settings" section of appsettings.json beside the program, or null.
		/// </summary>
		public static string GetSettingString(string i_sName)
		{
			var jo = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
			return jo["Settings"]?[i_sName]?.ToString();
		}
	}

	public static class ClassHelper
	{
		private static readonly ConcurrentDictionary<string, Type> _dicTypes = new ConcurrentDictionary<string, Type>();

		public static object GetInstByType(Type i_t)
		{
			return Activator.CreateInstance(i_t);
		}

		/// <summary>
		/// "EnterprizeV4.tb_x" finds SoldierData.EnterprizeV4.tb_x. An assembly loaded a second time
		/// (Assembly.LoadFile) gives the type of the default load context, so one name is one type.
		/// </summary>
		public static Type GetTypeByFullNameEndWithTerm(this string i_sTerm)
		{
			if (i_sTerm == null)
			{
				return null;
			}

			if (_dicTypes.TryGetValue(i_sTerm, out Type tFound))
			{
				return tFound;
			}

			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies().Where(f => !f.IsDynamic))
			{
				Type[] arrTypes;
				try
				{
					arrTypes = a.GetTypes();
				}
				catch (ReflectionTypeLoadException ex)
				{
					arrTypes = ex.Types.Where(f => f != null).ToArray();
				}

				Type t = arrTypes.FirstOrDefault(f => f.FullName == i_sTerm || f.FullName.EndsWith("." + i_sTerm, StringComparison.Ordinal));
				if (t != null)
				{
					if (AssemblyLoadContext.GetLoadContext(a) != AssemblyLoadContext.Default)
					{
						t = AssemblyLoadContext.Default.LoadFromAssemblyName(a.GetName()).GetType(t.FullName);
					}
					return _dicTypes.GetOrAdd(i_sTerm, t);
				}
			}

			return null;
		}

		public static string GetInstByFullNameEndWithTerm(this string i_sTerm, out object o_oInst)
		{
			Type t = i_sTerm.GetTypeByFullNameEndWithTerm();
			o_oInst = t == null ? null : Activator.CreateInstance(t);
			return t == null ? "msg.entity_not_found" : null;
		}
	}
}
