/*
 * Tests the Settings round trip through its config file. Values put on Settings.Instance are
 * written by WriteConfig and read back by ReadConfig. Repeated writes rotate the current, old and
 * numbered backup files. Unparsable or out-of-range content makes ReadConfig return null.
 */
using System.IO;
using Xunit;

namespace TrimViewer.Tests
{
    /// <summary>
    /// The settings file lies beside the running test program, so these tests share it and run
    /// one after another in this class.
    /// </summary>
    public class SettingsTests
    {
        public SettingsTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test. Deleting
            // the current, old and bak1 to bak6 files and replacing Instance gives each test a
            // clean start.
            File.Delete(Settings.GetConfigFilePath());
            File.Delete(Settings.GetOldConfigFilePath());
            for (int i = 1; i <= 6; i++)
            {
                File.Delete(Settings.GetBakConfigFilePath(i));
            }
            Settings.Instance = new Settings();
        }

        [Fact]
        public void OptionSave_WritesValuesThatReadConfigGivesBack()
        {
            Settings.Instance.IsAutoSave = false;
            Settings.Instance.MainPosX = 123.5;
            Settings.Instance.Num3_frame = 777;
            Settings.Instance.Num3_lock = true;
            Settings.Instance.BgColorSelectTrimF = "#FF010203";
            Settings.Instance.ThumbBufferNum = 64;

            Assert.True(Settings.WriteConfig());
            Settings read = Settings.ReadConfig();

            Assert.NotNull(read);
            Assert.False(read.IsAutoSave);
            Assert.Equal(123.5, read.MainPosX);
            Assert.Equal(777, read.Num3_frame);
            Assert.True(read.Num3_lock);
            Assert.Equal("#FF010203", read.BgColorSelectTrimF);
            Assert.Equal(64u, read.ThumbBufferNum);
        }

        [Fact]
        public void WriteConfig_ShiftsBackupsAndDropsTheOldestAfterOld5()
        {
            for (int margin = 1; margin <= 8; margin++)
            {
                Settings.Instance.EndSafeMargin = margin;
                Assert.True(Settings.WriteConfig());
            }

            // Eight writes leave the current file at 8, old at 7, and bak1 down to bak5 at 6 down
            // to 2. The first write's 1 has been dropped and no bak6 is created.
            AssertMargin(8, Settings.GetConfigFilePath());
            AssertMargin(7, Settings.GetOldConfigFilePath());
            for (int i = 1; i <= 5; i++)
            {
                AssertMargin(7 - i, Settings.GetBakConfigFilePath(i));
            }
            Assert.False(File.Exists(Settings.GetBakConfigFilePath(6)));
        }

        [Fact]
        public void ReadConfig_GivesNullForNonXmlAndForNegativeThumbBufferNum()
        {
            File.WriteAllText(Settings.GetConfigFilePath(), "this is not xml");
            Assert.Null(Settings.ReadConfig());

            Assert.True(Settings.WriteConfig());
            string file = Settings.GetConfigFilePath();
            // A fresh Settings writes ThumbBufferNum as 128. The Contains check proves the swap to
            // -1 happened, so the null comes from the negative value.
            string xml = File.ReadAllText(file).Replace("<ThumbBufferNum>128</ThumbBufferNum>", "<ThumbBufferNum>-1</ThumbBufferNum>");
            Assert.Contains("<ThumbBufferNum>-1</ThumbBufferNum>", xml);
            File.WriteAllText(file, xml);
            Assert.Null(Settings.ReadConfig());
        }

        /// <summary>
        /// Matches the raw XML text, so backup files can be checked without ReadConfig.
        /// </summary>
        private static void AssertMargin(int margin, string file)
        {
            Assert.Contains("<EndSafeMargin>" + margin + "</EndSafeMargin>", File.ReadAllText(file));
        }
    }
}
