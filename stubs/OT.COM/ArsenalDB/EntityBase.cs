// Stand-in for the outside library OT.COM.ArsenalDB: entities keep their values per column, so
// that "assigned" (a value was set) and "dirty" (marked to select) are known.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace OT.COM.ArsenalDB
{
	public abstract class EntityBase
	{
		public enum EFillDataPolicy
		{
			EF_Partial,
			EF_AllOrFail
		}

		private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> _dicColumns = new ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>>();

		private Dictionary<string, object> _dicValues = new Dictionary<string, object>();

		private HashSet<string> _hsDirty = new HashSet<string>();

		/// <summary>
		/// The column properties of an entity type (those with ColumnMisc), by column name.
		/// </summary>
		internal static Dictionary<string, PropertyInfo> GetColumns(Type i_t)
		{
			return _dicColumns.GetOrAdd(i_t, t => t.GetProperties()
				.Where(p => EntityUtil.GetPropertyAttribute<ColumnMiscAttribute>(p) != null)
				.ToDictionary(p => EntityUtil.GetPropertyAttribute<ColumnMiscAttribute>(p).Data.COLUMN_NAME, StringComparer.OrdinalIgnoreCase));
		}

		internal static Type GetColumnType(Type i_t, string i_sColumn)
		{
			return i_t != null && GetColumns(i_t).TryGetValue(i_sColumn, out PropertyInfo pi) ? pi.PropertyType : null;
		}

		/// <summary>
		/// Converts a value (a JSON value too) to a column's type; null for null and DBNull.
		/// </summary>
		internal static object ConvertTo(object i_oValue, Type i_t)
		{
			object v = i_oValue is JValue jv ? jv.Value : i_oValue;
			if (v == null || v is DBNull)
			{
				return null;
			}

			Type t = i_t == null ? null : (Nullable.GetUnderlyingType(i_t) ?? i_t);
			if (t == null || t.IsInstanceOfType(v))
			{
				return v;
			}
			return Convert.ChangeType(v, t, CultureInfo.CurrentCulture);
		}

		public static List<string> GetAllColumnName(Type i_t)
		{
			return GetColumns(i_t).Keys.ToList();
		}

		internal IEnumerable<string> AssignedColumns => _dicValues.Keys;

		internal IEnumerable<string> DirtyColumns => GetColumns(GetType()).Keys.Where(_hsDirty.Contains);

		internal bool IsAssigned(string i_sColumn)
		{
			return _dicValues.ContainsKey(i_sColumn);
		}

		public object GetValue(string i_sColumn)
		{
			return _dicValues.TryGetValue(i_sColumn, out object v) ? v : null;
		}

		public void SetValue(string i_sColumn, object i_oValue)
		{
			_dicValues[i_sColumn] = ConvertTo(i_oValue, GetColumnType(GetType(), i_sColumn));
		}

		public void SetValueByPropertyName(string i_sName, object i_oValue)
		{
			PropertyInfo pi = GetType().GetProperty(i_sName);
			pi.SetValue(this, ConvertTo(i_oValue, pi.PropertyType));
		}

		public void SetDirty(params string[] i_saColumns)
		{
			_hsDirty.UnionWith(i_saColumns);
		}

		public void SetFullDirty()
		{
			SetFullDirty(null);
		}

		public void SetFullDirty(string[] i_saExclude)
		{
			_hsDirty.UnionWith(GetColumns(GetType()).Keys.Where(c => i_saExclude == null || !i_saExclude.Contains(c)));
		}

		public List<string> FillData(Dictionary<string, object> i_dicData)
		{
			return FillData(i_dicData, EFillDataPolicy.EF_Partial);
		}

		/// <summary>
		/// A key that is no column, or a value that does not convert to its column's type, is an
		/// error; with EF_AllOrFail any error fills nothing.
		/// </summary>
		public List<string> FillData(Dictionary<string, object> i_dicData, EFillDataPolicy i_efPolicy)
		{
			var lErrors = new List<string>();
			var dicConverted = new Dictionary<string, object>();
			foreach (KeyValuePair<string, object> kv in i_dicData)
			{
				Type t = GetColumnType(GetType(), kv.Key);
				try
				{
					if (t == null)
					{
						throw new ArgumentException("no column " + kv.Key);
					}
					dicConverted[kv.Key] = ConvertTo(kv.Value, t);
				}
				catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is InvalidCastException || ex is OverflowException)
				{
					lErrors.Add(kv.Key + ": " + ex.Message);
				}
			}

			if (lErrors.Count == 0 || i_efPolicy != EFillDataPolicy.EF_AllOrFail)
			{
				foreach (KeyValuePair<string, object> kv in dicConverted)
				{
					_dicValues[kv.Key] = kv.Value;
				}
			}
			return lErrors;
		}

		public EntityBase Clone()
		{
			var eb = (EntityBase)MemberwiseClone();
			eb._dicValues = new Dictionary<string, object>(_dicValues);
			eb._hsDirty = new HashSet<string>(_hsDirty);
			return eb;
		}
	}
}
