// 替身：Qi 发布版的字符串表 App.Text.StringTable 对读者隐藏其字符串，不在本项目中。
// 此处不解码、不放明文，只让 App.cs 能编译；GetString44() 总是抛出 NotSupportedException。
namespace App.Text
{
    using System;

    internal static class StringTable
    {
        /// <summary>
        /// 启动页：发布版中隐藏的字符串，替身中没有
        /// </summary>
        /// <returns></returns>
        public static string GetString44()
        {
            throw new NotSupportedException("启动页是发布版中隐藏的字符串（App.Text.StringTable），替身中没有。");
        }
    }
}
