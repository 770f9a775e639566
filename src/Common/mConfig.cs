/*
 * Finds files relative to the program directory and loads objects with XmlSerializer.
 * ReadCfgFromXml builds the path from the type's short name, so DBoardSysCfg is read from
 * Config/DBoardSysCfg.xml. A missing file yields a default-constructed object. A file that exists
 * but cannot be read either throws or yields null, depending on bThrow.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace PelteTor.Common
{
    /// <summary>
    /// 程序路径与XML配置的读取
    /// </summary>
    public static class mConfig
    {
        /// <summary>
        /// 程序所在目录，不带末尾分隔符
        /// </summary>
        public static string GetRootPath()
        {
            // The trailing separator is trimmed so callers can append paths such as "/Log/"
            // without doubling it.
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        /// <summary>
        /// 读取XML文件；文件不存在或无法读取时，bThrow为true则抛出异常，否则返回null
        /// </summary>
        public static T XmlRead<T>(string file, bool bThrow) where T : class
        {
            try
            {
                using (FileStream fs = File.OpenRead(file))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
                }
            }
            catch (Exception)
            {
                if (bThrow) throw;
                return null;
            }
        }
        /// <summary>
        /// 读取用户配置 程序目录/Config/类名.xml；文件不存在时返回默认配置
        /// </summary>
        public static T ReadCfgFromXml<T>(bool bThrow) where T : class, new()
        {
            string file = GetRootPath() + "/Config/" + typeof(T).Name + ".xml";
            if (!File.Exists(file))
            {
                return new T();
            }
            return XmlRead<T>(file, bThrow);
        }
    }
}
