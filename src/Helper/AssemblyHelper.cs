/*
 * Loads extra assemblies that sit beside a given assembly on disk and returns them keyed by file
 * name.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;

namespace CounsellorBL.Helper
{
    /// <summary>
    /// DotNetCore 沒有Assembly.LoadFrom(路徑,分隔字元);這種功能，所以自行寫這個方法兼容
    /// </summary>
    public static class AssemblyHelper
    {
        /// <summary>
        /// Returns an empty dictionary when either argument is null. Otherwise it loads each file
        /// matching the pattern, except one whose name equals the name of an assembly that a
        /// references.
        /// </summary>
        public static ConcurrentDictionary<string, Assembly> Load(Assembly a, string i_sPattern)
        {
            ConcurrentDictionary<string, Assembly> reNewValue = new ConcurrentDictionary<string, Assembly>();
            if (a != null && i_sPattern != null)
            {
                // CodeBase is a file URI, so its path is URL-decoded (for example %20 back to a
                // space) before the containing directory is found.
                FileInfo fi = new FileInfo(HttpUtility.UrlDecode(new Uri(a.CodeBase).AbsolutePath));
                FileInfo[] files = fi.Directory.GetFiles(i_sPattern);
                for (int i = 0; i < files.Length; i++)
                {
                    FileInfo fiCur = files[i];
                    if (!a.GetReferencedAssemblies().Any(x => x.Name == fiCur.Name))
                    {
                        reNewValue.TryAdd(fiCur.Name, Assembly.LoadFile(fiCur.FullName));
                    }
                }
            }
            return reNewValue;
        }
    }
}
