/*
 * Warnings are logged at INFO level with a "Warning: " prefix, errors at ERROR level; both also
 * print to standard error.
 */
using System;
using PelteTor.Logger;

namespace PelteTor.Common
{
    /// <summary>
    /// 提示信息。本库没有窗口，信息写到标准错误输出和日志
    /// </summary>
    public static class mMessageBox
    {
        public static void ShowWarning(string msg)
        {
            Console.Error.WriteLine("警告: " + msg);
            Log.Info("Warning: " + msg);
        }
        public static void ShowError(string msg)
        {
            Console.Error.WriteLine("错误: " + msg);
            Log.Error(msg);
        }
    }
}
