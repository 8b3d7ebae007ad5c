/*
 * Runs xmlConfig against the real Config.xml in the test binary's directory, which is deleted
 * before each test so every test starts with no file. Each step uses a new xmlConfig, showing that
 * values live in the file.
 */
using System;
using System.IO;
using DT_3383New;
using Xunit;

namespace DT3383New.Tests
{
    public class XmlConfigTests
    {
        static readonly string ConfigFile = AppDomain.CurrentDomain.BaseDirectory + "Config.xml";

        public XmlConfigTests()
        {
            // File.Delete does nothing when the file is already absent.
            File.Delete(ConfigFile);
        }

        [Fact]
        public void SettingsWrittenByOneConfigAreReadByANewOne()
        {
            new xmlConfig().WriteConfig("SamplingRateSec", "5");
            new xmlConfig().WriteConfig("Language", "en-US");

            Assert.Equal("5", new xmlConfig().ReadConfig("SamplingRateSec"));
            Assert.Equal("en-US", new xmlConfig().ReadConfig("Language"));
        }

        [Fact]
        public void IniResetWritesTheDefaultsAndKeepsSavedValues()
        {
            new xmlConfig().IniReset();
            Assert.Equal("zh-CN", new xmlConfig().ReadConfig("Language"));
            Assert.Equal("1", new xmlConfig().ReadConfig("SamplingRateSec"));

            new xmlConfig().WriteConfig("Language", "en-US");
            new xmlConfig().IniReset();
            Assert.Equal("en-US", new xmlConfig().ReadConfig("Language"));

            // An unreadable file reads as empty, so IniReset rewrites it from a fresh root holding
            // the defaults.
            File.WriteAllText(ConfigFile, "not xml");
            new xmlConfig().IniReset();
            Assert.Equal("zh-CN", new xmlConfig().ReadConfig("Language"));
        }

        [Fact]
        public void AMissingKeyOrFileReadsAsEmpty()
        {
            Assert.Equal("", new xmlConfig().ReadConfig("Language"));
            new xmlConfig().WriteConfig("Language", "en-US");
            // Writing one key doesn't create the others.
            Assert.Equal("", new xmlConfig().ReadConfig("SamplingRateSec"));
        }
    }
}
