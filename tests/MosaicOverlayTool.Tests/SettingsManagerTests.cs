/*
 * Checks that SettingsManager round-trips a layout through its JSON file and falls back to an
 * empty layout when the file is absent or cut short. xUnit builds a new instance per test, so the
 * constructor and Dispose give each test an empty config folder and then restore the environment.
 */
using System;
using System.IO;
using Xunit;

namespace MosaicOverlayTool.Tests
{
    /// <summary>
    /// On Linux the application-data folder follows XDG_CONFIG_HOME, which each test points at a
    /// folder of its own.
    /// </summary>
    public class SettingsManagerTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so this captures the variable before it
        /// is overwritten; restoring null removes it.
        /// </summary>
        private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string _configHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public SettingsManagerTests()
        {
            Directory.CreateDirectory(_configHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
            // Deleting recursively also removes the MosaicOverlayTool folder that Save creates.
            Directory.Delete(_configHome, true);
        }

        [Fact]
        public void SavedLayoutLoadsBackWithEveryField()
        {
            var saved = new AppSettings();
            saved.Windows.Add(new WindowSettings { X = 810, Y = 465, Width = 300, Height = 150, Opacity = 0.8, PatternType = "Checkerboard", ClickThrough = false, BlockSize = 8, AutoRefresh = false });
            // Negative, fractional and non-default values here make a lost or defaulted field show
            // up as a mismatch.
            saved.Windows.Add(new WindowSettings { X = -1200.5, Y = 40.25, Width = 640, Height = 96, Opacity = 0.5, PatternType = "Capture", ClickThrough = true, BlockSize = 32, AutoRefresh = true });

            SettingsManager.Save(saved);
            var loaded = SettingsManager.Load();

            Assert.True(File.Exists(Path.Combine(_configHome, "MosaicOverlayTool", "settings.json")));
            Assert.Equal(2, loaded.Windows.Count);
            for (int i = 0; i < 2; i++)
            {
                // Strict equivalence compares every public property in both directions.
                Assert.Equivalent(saved.Windows[i], loaded.Windows[i], strict: true);
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("{\"Windows\": [{\"X\": 10,")]
        public void MissingOrDamagedFileLoadsAsEmptyLayout(string? fileText)
        {
            if (fileText != null)
            {
                // File.WriteAllText does not create missing folders.
                Directory.CreateDirectory(Path.Combine(_configHome, "MosaicOverlayTool"));
                File.WriteAllText(Path.Combine(_configHome, "MosaicOverlayTool", "settings.json"), fileText);
            }

            Assert.Empty(SettingsManager.Load().Windows);
        }
    }
}
