/*
 * Unit tests for two helpers a detection pass uses: strict version comparison, and the XML round
 * trip of a config list through Serializator and Deserializator.
 */
using System.Collections.Generic;
using System.IO;
using FrameworkCommon;
using Xunit;

namespace SwitchWindowsService.Tests
{
    /// <summary>
    /// The version and config rules a detection pass rests on.
    /// </summary>
    public class CommonMethodTests
    {
        /// <summary>
        /// Equal versions give false, so the comparison is strictly greater; an empty string fails
        /// Version.TryParse and gives false rather than throwing.
        /// </summary>
        [Theory]
        [InlineData("2.1.0.0", "2.0.0.0", true)]
        [InlineData("2.0.0.0", "2.0.0.0", false)]
        [InlineData("1.9", "2.0", false)]
        [InlineData("", "2.0", false)]
        public void IsLargeThanComparesAsVersions(string version, string baseVersion, bool expected)
        {
            Assert.Equal(expected, CommonMethod.IsLargeThan(version, baseVersion));
        }

        [Fact]
        public void DeserializatorReadsBackWhatSerializatorWrote()
        {
            // GetTempFileName creates the file, so deleting it leaves a path known to be missing;
            // Deserializator must then return false and leave the list null.
            var path = Path.GetTempFileName();
            File.Delete(path);
            Assert.False(CommonMethod.Deserializator(path, out List<ProcDetectConfig> missing));
            Assert.Null(missing);

            CommonMethod.Serializator(new List<ProcDetectConfig>
            {
                new ProcDetectConfig { ProcessName = "Client", Version = "2.0", DetectStyle = DetectStyle.LargerThan, MarsProtol = MarsProtol.TCP }
            }, path);
            Assert.True(CommonMethod.Deserializator(path, out List<ProcDetectConfig> configs));
            // The file is deleted before the asserts, so a failing assert does not leave it
            // behind.
            File.Delete(path);
            var config = Assert.Single(configs);
            Assert.Equal("Client", config.ProcessName);
            Assert.Equal(DetectStyle.LargerThan, config.DetectStyle);
            Assert.Equal(MarsProtol.TCP, config.MarsProtol);
        }
    }
}
