using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace Brinevex.Pos.Core
{
    /// <summary>
    /// Names the XML file that holds a configuration: <c>FileName</c> in the folder <c>Name</c> under the
    /// local application data directory.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationAttribute : Attribute
    {
        public ConfigurationAttribute(string fileName, string name, bool perUser)
        {
            FileName = fileName;
            Name = name;
        }

        public string FileName { get; }

        public string Name { get; }
    }

    /// <summary>
    /// A configuration loaded once from the XML file that its <see cref="ConfigurationAttribute"/> names.
    /// A missing file or element keeps the defaults of <typeparamref name="T"/>.
    /// </summary>
    public abstract class Configuration<T> where T : Configuration<T>, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(Load);

        public static T Instance => instance.Value;

        private static string FilePath
        {
            get
            {
                var attribute = typeof(T).GetCustomAttribute<ConfigurationAttribute>();
                return Path.Combine(ApplicationData.GetLocalApplicationDataDirectory(), attribute.Name, attribute.FileName);
            }
        }

        private static T Load()
        {
            if (!File.Exists(FilePath))
            {
                return new T();
            }

            using (var stream = File.OpenRead(FilePath))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));

            using (var stream = File.Create(FilePath))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, this);
            }
        }
    }
}
