/*
 * Picks the database file to open: the caller's path when it names an existing file, otherwise a
 * copy of the given bytes written to a fixed file name in the user's temp directory.
 */
using System;
using System.IO;

namespace QwenAPI.Core
{
    public static class DatabaseUtils
    {
        /// <summary>
        /// 确保数据库可用。如果传入的路径不存在，则将嵌入资源写入临时目录并返回临时路径。
        /// </summary>
        public static string EnsureDatabase(string inputPath, byte[] internalDbBytes)
        {
            if (!string.IsNullOrWhiteSpace(inputPath) && File.Exists(inputPath))
            {
                return inputPath; // 用户指定路径有效
            }

            try
            {
                // Because the name is fixed, all calls share one temp copy, and an existing
                // non-empty copy is reused rather than overwritten with newer bytes.
                string tempPath = Path.Combine(Path.GetTempPath(), "RhinoGeometryInternal.db");

                // 只有当文件不存在或为空时才写入
                if (!File.Exists(tempPath) || new FileInfo(tempPath).Length == 0)
                {
                    if (internalDbBytes == null || internalDbBytes.Length == 0)
                    {
                        throw new FileNotFoundException("Internal DB resource is missing.");
                    }
                    File.WriteAllBytes(tempPath, internalDbBytes);
                }

                return tempPath;
            }
            catch (Exception ex)
            {
                // Any failure, including the missing-resource case, is rethrown as a plain
                // Exception that keeps only the original message.
                throw new Exception($"Failed to initialize database: {ex.Message}");
            }
        }
    }
}
