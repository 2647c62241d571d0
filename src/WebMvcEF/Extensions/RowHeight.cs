using System.Linq.Expressions;

namespace WebMvcEF.Extensions
{
    /// <summary>
    /// BootstrapTable 的一行高度
    /// </summary>
    public enum RowHeight
    {
        /// <summary>
        /// 預設值
        /// </summary>
        None
        , Auto
        , Fixed
    }
}
