/*
 * Tests ConfigurationRepository against an XML file in a folder of its own. The tests save a named
 * record set, reopen the file, load record sets back and check the error for an unknown name.
 * xUnit builds a new instance for each test, so the constructor gives each test a fresh folder and
 * Dispose deletes it with its content. The repository file is not created beforehand, so every
 * test starts from a repository with nothing saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CEDownloader.Impl.Configuration;
using Xunit;

namespace CEDownloader.Tests
{
    public class ConfigurationRepositoryTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" form gives each instance a new folder name, so the tests never see each
        /// other's file.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string file;

        public ConfigurationRepositoryTests()
        {
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, "repository.xml");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SavedConfigurationLoadsBackIntoTheSameObject()
        {
            ConfigurationRepository repository = new ConfigurationRepository("file:" + file);
            Assert.Equal(new[] { "default" }, repository.AvailableRecordSets);
            ApplicationConfiguration configuration = repository.Configuration;
            Assert.False(configuration.EnableHighSpeedTransfer);
            Assert.Equal("2000", configuration.TransferFirstPort);

            configuration.EnableHighSpeedTransfer = true;
            configuration.TransferFirstPort = "3000";
            configuration.TransferLastPort = "3010";
            configuration.ImageFiles.Add(@"C:\images\nk.bin");
            configuration.SelectedSerialPort = "COM3";
            configuration.SelectedImageFile = @"C:\images\nk.bin";
            repository.SaveConfiguration("lab");

            // Single shows that only the saved "lab" record set is written to the file, not
            // "default".
            XElement recordSet = XDocument.Load(file).Root.Elements("ApplicationSettings").Single();
            Assert.Equal("lab", (string)recordSet.Attribute("Name"));
            Assert.Equal("COM3", (string)recordSet.Element("DefaultSerialPort"));
            // The selected image file is left out of the stored record set, while the serial port
            // is stored.
            Assert.Null(recordSet.Element("SelectedImageFile"));

            ConfigurationRepository reopened = new ConfigurationRepository("file:" + file);
            Assert.Equal(new[] { "default", "lab" }, reopened.AvailableRecordSets);
            ApplicationConfiguration loaded = reopened.Configuration;
            reopened.LoadConfiguration("lab");
            // Loading copies the record set into the existing configuration object and does not
            // replace it, so a reference taken earlier stays current.
            Assert.Same(loaded, reopened.Configuration);
            Assert.True(loaded.EnableHighSpeedTransfer);
            Assert.False(loaded.LaunchImageAfterDownload);
            Assert.Equal("3000", loaded.TransferFirstPort);
            Assert.Equal("3010", loaded.TransferLastPort);
            Assert.Equal(new[] { @"C:\images\nk.bin" }, loaded.ImageFiles);
            Assert.Equal("COM3", loaded.SelectedSerialPort);

            // Loading "default" resets every field changed above: ImageFiles is emptied and the
            // serial port becomes an empty string.
            reopened.LoadConfiguration("default");
            Assert.Same(loaded, reopened.Configuration);
            Assert.False(loaded.EnableHighSpeedTransfer);
            Assert.Equal("2000", loaded.TransferFirstPort);
            Assert.Equal("2063", loaded.TransferLastPort);
            Assert.Empty(loaded.ImageFiles);
            Assert.Equal("", loaded.SelectedSerialPort);
        }

        [Fact]
        public void UnknownNameThrowsAndSavingAgainReplacesTheRecordSet()
        {
            ConfigurationRepository repository = new ConfigurationRepository("file:" + file);
            Assert.Throws<ArgumentException>(() => repository.LoadConfiguration("lab"));

            // Saving twice under one name replaces the record set. The file keeps one element, and
            // loading that set returns the later port.
            repository.SaveConfiguration("lab");
            repository.Configuration.TransferFirstPort = "4000";
            repository.SaveConfiguration("lab");

            Assert.Single(XDocument.Load(file).Root.Elements("ApplicationSettings"));
            repository.LoadConfiguration("default");
            repository.LoadConfiguration("lab");
            Assert.Equal("4000", repository.Configuration.TransferFirstPort);
        }
    }
}
