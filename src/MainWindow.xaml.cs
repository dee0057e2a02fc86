/*
 * Builds one file association for each icon in an Icon folder beside the running assembly, and
 * lets two buttons apply or remove all of them. The constructor names each extension after its
 * icon file. It points every association at the first player executable found in the same
 * directory. The click handlers pass the whole list to FileAssociationChanger, which writes or
 * deletes the current user's registry entries and notifies the shell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using IOPath = System.IO.Path;

namespace FileAssociations
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Stays empty when the Icon folder is missing, holds no icons, or no executable matches,
        /// so both buttons then do nothing.
        /// </summary>
        private readonly List<FileAssociationItem> _icoFileList;

        public MainWindow()
        {
            InitializeComponent();

            var baseDirPath = IOPath.GetDirectoryName(Assembly.GetExecutingAssembly()
                                                              .Location);

            var iconDir = new DirectoryInfo($@"{baseDirPath}\Icon");
            var fileInfos = iconDir.Exists ? iconDir.GetFiles("*.ico", SearchOption.TopDirectoryOnly) : new FileInfo[0];

            if (fileInfos.Length > 0)
            {
                _icoFileList = new List<FileAssociationItem>(fileInfos.Length);

                var files = Directory.GetFiles(baseDirPath, "*player.exe", SearchOption.TopDirectoryOnly);
                if (files.Length > 0)
                {
                    // Only the first match is used, even when several executables fit the pattern.
                    var exeFilePath = files[0];
                    foreach (var fio in fileInfos)
                    {
                        // For example, "M3U8.ico" becomes "m3u8", giving extension ".m3u8" and
                        // ProgId "SFVIP.m3u8". Because it starts with "m3u", it counts as a
                        // playlist with action "open".
                        var fileNameWithoutExt = fio.Name.Substring(0, fio.Name.Length - fio.Extension.Length)
                                                    .ToLower();
                        var isPlaylist = fileNameWithoutExt.StartsWith("m3u");

                        var item = new FileAssociationItem
                        {
                            Extension = $".{fileNameWithoutExt}",
                            ProgId = $"SFVIP.{fileNameWithoutExt}",
                            FileTypeDescription = $"{fileNameWithoutExt.ToUpper()}{(isPlaylist ? " - Playlist File" : " - Play with SFVIP-Player")}",
                            PerceivedType = isPlaylist ? "playlist" : "media",
                            IconFilePath = fio.FullName,
                            ActionKey = isPlaylist ? "open" : "play",
                            ApplicationFilePath = exeFilePath
                        };
                        _icoFileList.Add(item);
                    }
                }
            }
            else
                _icoFileList = new List<FileAssociationItem>();
        }

        private void Associate_OnClick(object sender, RoutedEventArgs e)
        {
            if (_icoFileList.Count > 0)
                FileAssociationChanger.EnsureAssociations(_icoFileList.ToArray());
        }

        private void UnAssociate_OnClick(object sender, RoutedEventArgs e)
        {
            if (_icoFileList.Count > 0)
                FileAssociationChanger.EnsureDisAssociation(_icoFileList.ToArray());
        }
    }
}
