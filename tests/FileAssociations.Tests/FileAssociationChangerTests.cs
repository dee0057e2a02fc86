/*
 * Tests FileAssociationChanger against the real per-user registry, using two sample items: one
 * media file and one playlist. Each test calls EnsureAssociations, EnsureDisAssociation or both,
 * then reads keys back through Value and Exists. xUnit makes a new instance for each test and
 * calls Dispose after it. Dispose deletes every key the items could touch, so no test sees
 * another's leftovers.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace FileAssociations
{
    // One class, so that the tests never share the per-user registry at the same time.
    public class FileAssociationChangerTests : IDisposable
    {
        /// <summary>
        /// Ends in a backslash so an extension such as ".fatestmedia" can be appended directly.
        /// </summary>
        private const string FileExts = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\";
        /// <summary>
        /// The space in the file name is deliberate: the command test expects the path wrapped in
        /// quotes.
        /// </summary>
        private static readonly string Player = Path.Combine(Path.GetTempPath(), "fatest player.exe");

        private readonly FileAssociationItem _media = Item("fatestmedia", false);
        /// <summary>
        /// For example, this gives Extension ".fatestm3u", ProgId "FaTest.fatestm3u", description
        /// "FATESTM3U - Test File" and action "open". The media item gets "play" instead.
        /// </summary>
        private readonly FileAssociationItem _playlist = Item("fatestm3u", true);

        // Made as MainWindow makes an item from an icon's name.
        private static FileAssociationItem Item(string name, bool isPlaylist)
        {
            return new FileAssociationItem
            {
                Extension = $".{name}",
                ProgId = $"FaTest.{name}",
                FileTypeDescription = $"{name.ToUpper()} - Test File",
                PerceivedType = isPlaylist ? "playlist" : "media",
                IconFilePath = Path.Combine(Path.GetTempPath(), $"{name}.ico"),
                ActionKey = isPlaylist ? "open" : "play",
                ApplicationFilePath = Player
            };
        }

        /// <summary>
        /// A null name reads the key's default value. A missing key gives null rather than
        /// throwing.
        /// </summary>
        private static object Value(string key, string name = null)
        {
            using (var regKey = Registry.CurrentUser.OpenSubKey(key))
                return regKey?.GetValue(name);
        }

        private static bool Exists(string key)
        {
            using (var regKey = Registry.CurrentUser.OpenSubKey(key))
                return regKey != null;
        }

        public void Dispose()
        {
            foreach (var item in new[] { _media, _playlist })
            {
                // Passing false lets the cleanup pass over keys a test never created without
                // throwing.
                Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{item.Extension}", false);
                Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{item.ProgId}", false);
                Registry.CurrentUser.DeleteSubKeyTree(FileExts + item.Extension, false);
            }
        }

        [Fact]
        public void Associate_WritesEachItemsKeys()
        {
            FileAssociationChanger.EnsureAssociations(_media, _playlist);

            foreach (var item in new[] { _media, _playlist })
            {
                var progIdKey = $@"Software\Classes\{item.ProgId}";
                // The extension key's default value must name the ProgId, so ".fatestmedia" reads
                // "FaTest.fatestmedia".
                Assert.Equal(item.ProgId, Value($@"Software\Classes\{item.Extension}"));
                Assert.Equal(item.FileTypeDescription, Value(progIdKey));
                Assert.Equal($"\"{item.IconFilePath}\"", Value(progIdKey + @"\DefaultIcon"));
                Assert.Equal($"\"{Player}\" \"%1\"", Value($@"{progIdKey}\shell\{item.ActionKey}\command"));
                // The OpenWithList entry "a" holds only the player's file name, not its full path.
                Assert.Equal("fatest player.exe", Value(FileExts + item.Extension + @"\OpenWithList", "a"));
            }
        }

        [Fact]
        public void Associate_ReplacesWhatWasThere()
        {
            // Creates a subkey the item never writes, to show that associating rebuilds the
            // extension key instead of only setting its value.
            Registry.CurrentUser.CreateSubKey($@"Software\Classes\{_media.Extension}\Stale").Close();

            FileAssociationChanger.EnsureAssociations(_media);

            Assert.False(Exists($@"Software\Classes\{_media.Extension}\Stale"));
            Assert.Equal(_media.ProgId, Value($@"Software\Classes\{_media.Extension}"));
        }

        [Fact]
        public void Unassociate_RemovesWhatAssociateWrote()
        {
            FileAssociationChanger.EnsureAssociations(_media, _playlist);

            FileAssociationChanger.EnsureDisAssociation(_media, _playlist);

            foreach (var item in new[] { _media, _playlist })
            {
                Assert.False(Exists($@"Software\Classes\{item.Extension}"));
                Assert.False(Exists($@"Software\Classes\{item.ProgId}"));
                Assert.False(Exists(FileExts + item.Extension + @"\OpenWithList"));
                // GetFileTypeKey gives null once the extension key is gone.
                Assert.Null(FileAssociationChanger.GetFileTypeKey(item.Extension));
            }
        }

        [Fact]
        public void Unassociate_LeavesWhatItDidNotWrite()
        {
            // This extension key has no default value naming the media ProgId, so it does not
            // count as the item's association.
            Registry.CurrentUser.CreateSubKey($@"Software\Classes\{_media.Extension}\DefaultIcon").Close();
            // Another program's association: the extension names a ProgId that is not the item's.
            using (var regKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{_playlist.Extension}"))
                regKey.SetValue(null, _media.ProgId);
            // The media ProgId key here carries an "open" verb, although the media item's action
            // is "play".
            Registry.CurrentUser.CreateSubKey($@"Software\Classes\{_media.ProgId}\shell\open\command").Close();

            FileAssociationChanger.EnsureDisAssociation(_media, _playlist);

            // Nothing matched what EnsureAssociations would write, so all three pre-made keys must
            // survive.
            Assert.True(Exists($@"Software\Classes\{_media.Extension}\DefaultIcon"));
            Assert.True(Exists($@"Software\Classes\{_media.ProgId}\shell\open\command"));
            Assert.Equal(_media.ProgId, FileAssociationChanger.GetFileTypeKey(_playlist.Extension));
        }
    }
}
