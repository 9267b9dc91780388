using System;
using System.IO;
using Xunit;

namespace Velledex.FoundationFieldbus.Tests
{
    /// <summary>
    /// Classes in the "Hse" collection share one HseFixture and xUnit runs them one after another,
    /// so the static Fieldbus settings changed here cannot race with other tests.
    /// </summary>
    [Collection("Hse")]
    public class SettingsTests
    {
        /// <summary>
        /// The fixture is requested only so that xUnit sets up the shared connection before any
        /// test here runs.
        /// </summary>
        public SettingsTests(HseFixture hse)
        {
        }

        [Fact]
        public void ACountryIsTwoOrFiveCharactersAndTheErrorComesFromTheResource()
        {
            Fieldbus.Country = "en-US";
            Assert.Equal("en-US", Fieldbus.Country);
            ArgumentException e = Assert.Throws<ArgumentException>(() => Fieldbus.Country = "X");
            Assert.StartsWith("Invalid country code.", e.Message);
        }

        [Fact]
        public void LoggedMessagesAreWrittenToApilogBesideTheLibrary()
        {
            string log = Path.Combine(Path.GetDirectoryName(typeof(Fieldbus).Assembly.Location), "apilog.txt");
            // The log starts empty, so the assertions below see only lines written by this test.
            File.Delete(log);
            Block rb = Fieldbus.Instance.FindBlock("RB-0001");
            try
            {
                Fieldbus.LogMsg = true;
                rb.ReadFromIndex(rb.DirectoryIndex);
                // With LogMsg alone, a node read must not be logged. Only LogAll adds those lines.
                Assert.False(File.Exists(log) && File.ReadAllText(log).Contains("Node Read Index"));
                Logger.LogMsg(LogLevel.Error, "Settings test error");
                Assert.Contains(" Error:Settings test error", File.ReadAllText(log));

                Fieldbus.LogAll = true;
                rb.ReadFromIndex(rb.DirectoryIndex);
                Assert.Contains("Node Read Index: " + rb.DirectoryIndex, File.ReadAllText(log));
            }
            finally
            {
                // Both switches are static, so they are reset even when an assertion fails.
                // Otherwise later tests would keep writing to the log.
                Fieldbus.LogMsg = false;
                Fieldbus.LogAll = false;
            }
        }
    }
}
