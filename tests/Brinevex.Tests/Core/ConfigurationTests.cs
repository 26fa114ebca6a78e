using Brinevex.Pos.Core;
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace Brinevex.Tests.Core
{
    [Configuration("Settings.xml", "Brinevex.Tests", true)]
    public class TestSettings : Configuration<TestSettings>
    {
        public string Server { get; set; }

        public int Timeout { get; set; } = 30;
    }

    public class ConfigurationTests
    {
        [Fact]
        public void InstanceReadsTheFileAndSaveWritesItBack()
        {
            var file = Path.Combine(ApplicationData.GetLocalApplicationDataDirectory(), "Brinevex.Tests", "Settings.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "<?xml version=\"1.0\"?><TestSettings><Server>db.example</Server></TestSettings>");

            Assert.Equal("db.example", TestSettings.Instance.Server);
            Assert.Equal(30, TestSettings.Instance.Timeout);

            TestSettings.Instance.Timeout = 5;
            TestSettings.Instance.Save();

            using (var stream = File.OpenRead(file))
            {
                var saved = (TestSettings)new XmlSerializer(typeof(TestSettings)).Deserialize(stream);
                Assert.Equal("db.example", saved.Server);
                Assert.Equal(5, saved.Timeout);
            }
        }
    }
}
