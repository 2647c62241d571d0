/*
 * Builds typed entities from data rows, copying each column whose name matches a public property
 * of the entity type.
 */
using OT.COM.ArsenalDB;
using OT.COM.LogisticsUtil;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace CounsellorBL.Helper
{
    public static class EntityHelper
    {
        /// <summary>
        /// Null or empty input gives an empty list. The column set is read from the first row's
        /// table, and DBNull cells are skipped, so the entity keeps whatever value new T() gave
        /// that property.
        /// </summary>
        public static List<T> FromDataTable<T>(List<DataRow> i_dt) where T : EntityBase, new()
        {
            List<T> reData = new List<T>();
            if (null != i_dt && i_dt.Any())
            {
                PropertyInfo[] dcMembers = typeof(T).GetProperties();
                DataColumnCollection dtColls = i_dt[0].Table.Columns;
                foreach (var dr in i_dt)
                {
                    T entity = new T();
                    foreach (var dcMem in dcMembers)
                    {
                        if (dtColls.Contains(dcMem.Name) && !(dr[dcMem.Name] is DBNull))
                        {
                            entity.SetValueByPropertyName(dcMem.Name, dr[dcMem.Name]);
                        }
                    }
                    reData.Add(entity);
                }
            }
            return reData;
        }
    }
}
