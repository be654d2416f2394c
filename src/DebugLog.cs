/*
 * A single shared instance appends timestamped debug lines to a text file beside the configuration
 * file. Setting Enabled to true opens the writer in append mode and setting it false closes it, so
 * WriteLog writes nothing until Enabled has been turned on.
 */
using System;
using System.IO;

/**
 * @功能说明：调试日志类：用于打印调试日志至文件：JallaLorDebugLog.txt
 * @可能存在的今后调用接口描述：DebugLog类型的WriteLog
 * @接口调用注意：无
 * @未完成功能及原因：无
 * @Bug记录：无
 * @Bug修改记录：无
 */

namespace City.Common.Bms
{
    /// <summary>
    /// 调试日志类：将调试信息输出到txt文件以供调试
    /// </summary>
    public class DebugLog
    {
        /// <summary>
        ///* 创建debug_log类的初始化对象
        /// </summary>
        public static DebugLog Log = new DebugLog();
        /// <summary>
        /// debug文本流
        /// </summary>
        StreamWriter debugLog = null;
        /// <summary>
        /// 是否启用debug
        /// </summary>
        private bool debugEnabled=false;

		/// <summary>
		/// 避免外部创建,就算创建也不会执行任何操作
		/// </summary>
        private DebugLog()
        {
        }
        /// <summary>
        /// 用于控制debug输出类属性：debug状态标记
        /// </summary>
        public bool Enabled
        {
            get
            {
                return debugEnabled;
            }
            set
            {
                if (value)
                {
                    // Enabling twice keeps the open writer instead of opening a second handle on
                    // the same file.
                    if (debugLog != null) return;
                    string file = Config.ConfigFilePath;
                    try
                    {
                        // The folder is cut from Config.ConfigFilePath at the last backslash; a
                        // path with no backslash makes Substring throw, and the catch leaves
                        // logging off.
                        debugLog = new StreamWriter(file.Substring(0, file.LastIndexOf("\\")) + "\\JallaLorDebugLog.txt", true);
                        debugEnabled = true;
                    }
                    catch
                    {
						//吞掉异常，确保在未启用break所有非缺陷异常时候正常运行
                        debugLog = null;
                        debugEnabled = false;
                    }
                }
                else
                {
                    if (debugLog == null) return;
                    debugLog.Close();
                    debugLog.Dispose();
                    debugLog = null;
                    debugEnabled = false;
                }
            }

        }
        /// <summary>
        ///* 写文件函数：用于将日志记录写入debug所使用的log文件
        /// </summary>
        /// <param name="logMsg">日志记录</param>
        /// <returns>成功：true 失败：false</returns>
        /// <remarks></remarks>
        public bool WriteLog(string logMsg)
        {
            // Disabled logging and empty messages both return true, so the result never tells
            // whether a line was written.
            if (!debugEnabled)
                return true;
            if (string.IsNullOrEmpty(logMsg))
                return true;
            debugLog.WriteLine(System.DateTime.Now.ToString() + ": " + logMsg);
            // Flushing every line keeps the file current even if logging is never disabled.
            debugLog.Flush();
            return true;
        }

    }
}
