using System.ComponentModel;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime;
using Jalvelin.Pak;
using System.Security.Cryptography;

namespace Jalvelin.Editor
{
    /// <summary>
    /// 处理指定图片文件夹下的所有图片的合并规则
    /// </summary>
    internal enum BatchImportMode
    {
        /// <summary>
        /// 追加到末尾
        /// </summary>
        AppendToEnd,
        /// <summary>
        /// 按编号插入
        /// </summary>
        InsertByNumber,
        /// <summary>
        /// 按编号替换指定图片
        /// </summary>
        OverwriteByNumber
    }
    /// <summary>
    /// 用于指定批量导入/导出操作涉及的图像实际上包含图片和坐标的哪一个部分
    /// </summary>
    internal enum BatchContent
    {
        /// <summary>
        /// 图像 + 坐标
        /// </summary>
        ImagesAndCoordinates,
        /// <summary>
        /// 图像
        /// </summary>
        Images,
        /// <summary>
        /// 坐标
        /// </summary>
        Coordinates,
        /// <summary>
        /// 空资源
        /// </summary>
        EmptyImages
    }
    /// <summary>
    /// 坐标文件的来源
    /// </summary>
    internal enum CoordinateSource
    {
        SidecarFile,
        SameCoordinates
    }
    /// <summary>编辑器使用的可用构建日期。</summary>
    internal static class BuildInfo
    {
        /// <summary>
        /// BugLog.GetBuildDate finds this class and field by their full names through reflection
        /// and reads the value with GetRawConstantValue, so it must stay a const string, and
        /// renaming either makes crash logs show the build date as unknown.
        /// </summary>
        internal const string BuildDate = "2026-08-28";
    }

    /// <summary>导入图片时对于旧的图片的处理方式。</summary>
    internal enum ImportMode
    {
        Overwrite,
        Insert,
        Append
    }
    internal enum ResourceOptimizeMode
    {
        RemoveBlackBorder, Scale, FixBlackBorder
    }
    /// <summary>
    /// 删除图片时的操作
    /// </summary>
    internal enum DeleteMode
    {
        Remove,
        ReplaceWithEmpty
    }
}
