using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace FileAssociations
{
    /// <summary>
    /// FileAssociation の設定を変更するためのクラス
    /// </summary>
    public static class FileAssociationChanger
    {
        #region 定義済み列挙型
        /// <summary>
        /// Values mirror the Win32 shell change-notification event IDs; only SHCNE_ASSOCCHANGED is
        /// sent by this class.
        /// </summary>
        [Flags]
        internal enum HChangeNotifyEventID
        {
            SHCNE_ALLEVENTS = 0x7FFFFFFF,
            SHCNE_ASSOCCHANGED = 0x08000000,	// file type association has changed. SHCNF_FLUSH must be used with this notification.
            SHCNE_ATTRIBUTES = 0x00000800,		// attributes of an item or folder have changed. Only the item is specified in the pidl parameter.
            SHCNE_CREATE = 0x00000002,			// non folder item has been created
            SHCNE_DELETE = 0x00000004,			// non folder item has been deleted
            SHCNE_DRIVEADD = 0x00000100,		// drive added
            SHCNE_DRIVEADDGUI = 0x00010000,		// drive added and the Explorer window is set to refresh to show the new drive.
            SHCNE_DRIVEREMOVED = 0x00000080,	// drive removed
            SHCNE_EXTENDED_EVENT = 0x04000000,	// dwItem2 contains an index to the SHChangeNotifyRegister structure
            SHCNE_FREESPACE = 0x00040000,		// size of a drive has changed
            SHCNE_MEDIAINSERTED = 0x00000020,	// media has been inserted into a drive.
            SHCNE_MEDIAREMOVED = 0x00000040,	// media has been removed from a drive.
            SHCNE_MKDIR = 0x00000008,			// folder created
            SHCNE_NETSHARE = 0x00000200,		// folder is now sharede.
            SHCNE_NETUNSHARE = 0x00000400,		// folder is no longer shared.
            SHCNE_RENAMEFOLDER = 0x00020000,	// folder name has changed
            SHCNE_RENAMEITEM = 0x00000001,		// non folder item has changed
            SHCNE_RMDIR = 0x00000010,			// folder deleted
            SHCNE_SERVERDISCONNECT = 0x00004000,// the computer has disconnected from a server
            SHCNE_UPDATEDIR = 0x00001000,		// contents of a folder have changed and are not identified.
            SHCNE_UPDATEIMAGE = 0x00008000,		// image in the system image list has changed
        }

        /// <summary>
        /// Low bits select how dwItem1/dwItem2 are read; SHCNF_FLUSH makes SHChangeNotify wait
        /// until the notification is handled.
        /// </summary>
        [Flags]
        internal enum HChangeNotifyFlags
        {
            SHCNF_DWORD = 0x0003,
            SHCNF_IDLIST = 0x0000,
            SHCNF_PATHA = 0x0001,
            SHCNF_PATHW = 0x0005,
            SHCNF_PRINTERA = 0x0002,
            SHCNF_PRINTERW = 0x0006,
            SHCNF_FLUSH = 0x1000,
            SHCNF_FLUSHNOWAIT = 0x2000,
        }
        #endregion

        internal static class NativeMethods
        {
            [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
            internal static extern void SHChangeNotify(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2);
        }

        /// <summary>
        /// Writes every item, then sends one association-changed notice only if at least one write
        /// reported a change, so Explorer refreshes once per batch.
        /// </summary>
        public static void EnsureAssociations(params FileAssociationItem[] associations)
        {
            var isAnyChanges = false;

            foreach (var assoc in associations)
                isAnyChanges |= SetAssociation(assoc, false);

            if (isAnyChanges)
                NativeMethods.SHChangeNotify(HChangeNotifyEventID.SHCNE_ASSOCCHANGED, HChangeNotifyFlags.SHCNF_FLUSH,
                    IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Replaces any existing current-user association for the extension with one pointing at
        /// the player. Returns true once every step has run, false if any step threw. When
        /// isChanges is true, Explorer is notified here instead of by the caller.
        /// </summary>
        public static bool SetAssociation(FileAssociationItem association, bool isChanges)
        {
            var madeChanges = false;
            try
            {
                #region Clear current configuration
                // ReSharper disable StringLiteralTypo
                madeChanges |= DeleteSubKeyTreeValues(@"Software\Classes\",
                new[]
                {
                    association.ProgId,
                    association.Extension,
                });
                // Per-user Explorer overrides live here; UserChoice wins over the Classes default,
                // so it is cleared and rewritten below.
                var fileExtKey = $@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{association.Extension}";
                madeChanges |= DeleteSubKeyTreeValues(fileExtKey,
                new[]
                {
                    "UserChoice",
                    "OpenWithProgids",
                    "OpenWithList",
                });
                // ReSharper restore StringLiteralTypo
                #endregion

                #region Create file type association
                var shellExtRegKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{association.Extension}", true);
                if (shellExtRegKey != null)
                {
                    // The extension key's default value names the ProgId that holds the icon,
                    // description and shell verb.
                    shellExtRegKey.SetValue(null, association.ProgId);
                    var iconRegKey = shellExtRegKey.CreateSubKey("DefaultIcon");
                    iconRegKey?.SetValue(null, $"\"{association.IconFilePath}\"");
                    iconRegKey?.Close();

                    // ReSharper disable once StringLiteralTypo
                    shellExtRegKey.SetValue("PerceivedType", association.PerceivedType);

                    shellExtRegKey.Close();
                }

                var progIdRegKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{association.ProgId}", true);
                if (progIdRegKey != null)
                {
                    progIdRegKey.SetValue(null, association.FileTypeDescription);

                    var iconRegKey = progIdRegKey.CreateSubKey("DefaultIcon");
                    iconRegKey?.SetValue(null, $"\"{association.IconFilePath}\"");
                    iconRegKey?.Close();

                    var commandRegKey = progIdRegKey.CreateSubKey($@"shell\{association.ActionKey}\command");
                    // Quoting both the executable and %1 keeps paths with spaces intact; %1 is
                    // replaced by the file being opened.
                    commandRegKey?.SetValue(null, $"\"{association.ApplicationFilePath}\" \"%1\"");
                    commandRegKey?.Close();

                    progIdRegKey.Close();
                }
                #endregion

                #region Create context menu
                // ReSharper disable once StringLiteralTypo
                var fileExtRegKey = Registry.CurrentUser.CreateSubKey(fileExtKey, true);
                if (fileExtRegKey != null)
                {
                    // ReSharper disable StringLiteralTypo
                    var openWithListRegKey = fileExtRegKey.CreateSubKey("OpenWithList");
                    if (openWithListRegKey != null)
                    {
                        // "a" is the single slot listed in MRUList, so the player is the only
                        // entry the Open With list records.
                        openWithListRegKey.SetValue("a", Path.GetFileName(association.ApplicationFilePath));
                        // An empty value of kind None registers the ProgId by its name alone; the
                        // data is not used.
                        openWithListRegKey.SetValue(association.ProgId, new byte[0], RegistryValueKind.None);
                        openWithListRegKey.SetValue("MRUList", "a");
                        openWithListRegKey.Close();
                    }

                    var openWithProgidsRegKey = fileExtRegKey.CreateSubKey("OpenWithProgids");
                    if (openWithProgidsRegKey != null)
                    {
                        openWithProgidsRegKey.SetValue(association.ProgId, new byte[0], RegistryValueKind.None);
                        openWithProgidsRegKey.Close();
                    }

                    var userChoiceRegKey = fileExtRegKey.CreateSubKey("UserChoice");
                    if (userChoiceRegKey != null)
                    {
                        userChoiceRegKey.SetValue("ProgId", association.ProgId);
                        userChoiceRegKey.Close();
                    }
                    // ReSharper restore StringLiteralTypo

                    fileExtRegKey.Close();
                }
                #endregion

                // Any run that reaches this line counts as a change, even when the keys already
                // held the same values.
                madeChanges = true;
            }
            catch { madeChanges = false; }

            if (isChanges)
                NativeMethods.SHChangeNotify(HChangeNotifyEventID.SHCNE_ASSOCCHANGED, HChangeNotifyFlags.SHCNF_FLUSH,
                    IntPtr.Zero, IntPtr.Zero);

            return madeChanges;
        }

        /// <summary>
        /// Removes every item and always sends one notice at the end. It passes true for
        /// madeChanges and false for isChanges, so each DisAssociation call also sends its own
        /// notice.
        /// </summary>
        public static void EnsureDisAssociation(params FileAssociationItem[] associations)
        {
            foreach (var assoc in associations)
                DisAssociation(assoc.Extension, assoc.ProgId, assoc.ActionKey, true, false);
            NativeMethods.SHChangeNotify(HChangeNotifyEventID.SHCNE_ASSOCCHANGED, HChangeNotifyFlags.SHCNF_FLUSH,
                IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Removes the extension and its ProgId only when the extension currently maps to that
        /// ProgId, so another program's association is left alone. Failures are ignored. A notice
        /// is sent only when madeChanges is true and isChanges is false.
        /// </summary>
        public static void DisAssociation(string extension, string progId, string actionKey, bool madeChanges, bool isChanges)
        {
            var fileTypeKey = GetFileTypeKey(extension);
            if (fileTypeKey != null && fileTypeKey == progId)
            {
                try
                {
                    madeChanges |= DeleteSubKeyTreeValues(@"Software\Classes\",
                    new[]
                    {
                        fileTypeKey,
                        extension,
                    });
                    var fileExtKey = $@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{extension}";
                    madeChanges |= DeleteSubKeyTreeValues(fileExtKey,
                    new[]
                    {
                        "UserChoice",
                        "OpenWithProgids",
                        "OpenWithList"
                    });
                }
                catch { }
            }

            if (madeChanges && !isChanges)
                NativeMethods.SHChangeNotify(HChangeNotifyEventID.SHCNE_ASSOCCHANGED, HChangeNotifyFlags.SHCNF_FLUSH,
                    IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Returns the default value of the per-user Classes key for the extension, or null when
        /// the key is missing, holds no string, or cannot be read.
        /// </summary>
        public static string GetFileTypeKey(string extension)
        {
            string fileType;
            try
            {
                var shellExtRegKey = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{extension}");
                if (shellExtRegKey != null)
                {
                    fileType = (string)shellExtRegKey.GetValue(null);
                    shellExtRegKey.Close();
                }
                else fileType = null;
            }
            catch { fileType = null; }
            return fileType;
        }

        /// <summary>
        /// Deletes the named subkeys under the given current-user key and skips names that are
        /// absent. Returns true even if the parent key does not exist; false only if opening or
        /// deleting throws.
        /// </summary>
        private static bool DeleteSubKeyTreeValues(string subKey, string[] keyNames)
        {
            try
            {
                using (var regKey = Registry.CurrentUser.OpenSubKey(subKey, true))
                {
                    if (regKey != null)
                    {
                        foreach (var keyName in keyNames)
                        {
                            // DeleteSubKeyTree is told not to throw when the key is missing.
                            regKey.DeleteSubKeyTree(keyName, false);
                        }
                    }
                }
                return true;
            }
            catch { return false; }
        }
    }
}
