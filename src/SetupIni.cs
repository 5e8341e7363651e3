/*
 * Decides where Winamp's settings file really lives and prepares it so the program starts without
 * first-run prompts. UsesLegacyVirtualization inspects the executable's manifests to guess whether
 * Windows file virtualization applies, and EffectiveIni uses that to choose between the given path
 * and its VirtualStore copy. Read and WriteChecked wrap the Win32 profile calls for the fixed
 * "Winamp" section. WriteChecked confirms each write by reading it back. PrepareWinampStartup ties
 * these together for one exact Winamp build.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;

public static class SetupIni
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
    [DllImport("kernel32.dll")] private static extern bool FreeLibrary(IntPtr module);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindResource(IntPtr module, IntPtr name, IntPtr type);
    [DllImport("kernel32.dll")] private static extern uint SizeofResource(IntPtr module, IntPtr resource);
    [DllImport("kernel32.dll")] private static extern IntPtr LoadResource(IntPtr module, IntPtr resource);
    [DllImport("kernel32.dll")] private static extern IntPtr LockResource(IntPtr resource);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern uint GetPrivateProfileString(string section, string key, string fallback, StringBuilder value, uint size, string path);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool WritePrivateProfileString(string section, string key, string value, string path);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool GetPrivateProfileStruct(string section, string key, byte[] value, uint size, string path);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool WritePrivateProfileStruct(string section, string key, byte[] value, uint size, string path);

    /// <summary>
    /// Returns true unless a manifest declares requestedExecutionLevel, since Windows only
    /// virtualizes writes for processes without such a declaration.
    /// </summary>
    public static bool UsesLegacyVirtualization(string executable)
    {
        if (!System.IO.File.Exists(executable)) return false;
        // 0x22 combines LOAD_LIBRARY_AS_DATAFILE and LOAD_LIBRARY_AS_IMAGE_RESOURCE, so the image
        // is mapped for resource reading without running any of its code.
        IntPtr module = LoadLibraryEx(executable, IntPtr.Zero, 0x22u);
        if (module == IntPtr.Zero) return false;
        try
        {
            bool manifestPresent = false;
            // Checks RT_MANIFEST (type 24) resource IDs 1 to 3. Each manifest found is searched
            // for the execution-level element.
            for (int resource = 1; resource <= 3; resource++)
            {
                IntPtr info = FindResource(module, new IntPtr(resource), new IntPtr(24));
                if (info == IntPtr.Zero) continue;
                manifestPresent = true;
                uint size = SizeofResource(module, info);
                // An empty or over-1 MiB manifest ends the check with false, the same result as a
                // declared level.
                if (size == 0 || size > 1048576) return false;
                byte[] bytes = new byte[size];
                Marshal.Copy(LockResource(LoadResource(module, info)), bytes, 0, bytes.Length);
                // The text is tried as both UTF-8 and UTF-16 because the resource bytes carry no
                // declared encoding.
                bool manifestDeclaresLevel =
                    Encoding.UTF8.GetString(bytes).IndexOf("requestedExecutionLevel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    Encoding.Unicode.GetString(bytes).IndexOf("requestedExecutionLevel", StringComparison.OrdinalIgnoreCase) >= 0;
                if (manifestDeclaresLevel) return false;
            }
            // Returns false only when there is no embedded manifest and a sibling "<exe>.manifest"
            // file names the level. Embedded manifests without the element give true.
            return !(!manifestPresent &&
                     System.IO.File.Exists(executable + ".manifest") &&
                     System.IO.File.ReadAllText(executable + ".manifest")
                         .IndexOf("requestedExecutionLevel", StringComparison.OrdinalIgnoreCase) >= 0);
        }
        finally { FreeLibrary(module); }
    }

    public static string EffectiveIni(string executable, string ini, string localAppData)
    {
        ini = System.IO.Path.GetFullPath(ini);
        // Requires a drive-letter path longer than "C:\". Substring(3) strips that root, so
        // C:\Program Files\Winamp\winamp.ini maps to <localAppData>\VirtualStore\Program
        // Files\Winamp\winamp.ini.
        if (ini.Length > 3 && ini[1] == ':' && UsesLegacyVirtualization(executable))
        {
            string virtualized = System.IO.Path.Combine(
                localAppData, "VirtualStore", ini.Substring(3));
            // The redirected copy is used only if it already exists; otherwise the real path is
            // returned.
            if (System.IO.File.Exists(virtualized)) return virtualized;
        }
        return ini;
    }

    public static string Read(string key, string fallback, string path)
    {
        // Values longer than the 32768-character buffer come back truncated.
        var sb = new StringBuilder(32768);
        GetPrivateProfileString("Winamp", key, fallback, sb, 32768, path);
        return sb.ToString();
    }

    public static void WriteChecked(string key, string value, string path)
    {
        if (!WritePrivateProfileString("Winamp", key, value, path))
        {
            int error = Marshal.GetLastWin32Error();
            throw new Win32Exception(error,
                "Winamp-configuratie schrijven mislukt (Windows " + error + "): " +
                new Win32Exception(error).Message + ". Bestand: " + path);
        }
        // Reading the value back catches writes the API reports as successful but that did not
        // land where expected.
        if (Read(key, "", path) != value)
            throw new InvalidOperationException("Winamp-configuratie is na het schrijven niet bevestigd: " + path);
    }

    public static bool PrepareWinampStartup(string executable, string path)
    {
        if (!System.IO.File.Exists(executable)) return false;
        var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(executable);
        // Any file version other than 5.9.2.10042 returns false before the settings file is
        // touched.
        if (version.FileMajorPart != 5 || version.FileMinorPart != 9 ||
            version.FileBuildPart != 2 || version.FilePrivatePart != 10042)
            return false;
        // Reuse an existing local uid instead of creating a new one per run.
        byte[] uid = new byte[16];
        // A uid that cannot be read, or that reads as all zeros, is treated as missing and
        // replaced.
        if (!(GetPrivateProfileStruct("Winamp", "uid", uid, 16, path) && new Guid(uid) != Guid.Empty))
        {
            uid = Guid.NewGuid().ToByteArray();
            if (!WritePrivateProfileStruct("Winamp", "uid", uid, 16, path))
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    "Winamp-gebruikerscode lokaal bewaren mislukt.");
            byte[] stored = new byte[16];
            // The stored bytes are compared with the new GUID so a write that silently failed is
            // caught.
            if (!(GetPrivateProfileStruct("Winamp", "uid", stored, 16, path) && new Guid(stored) == new Guid(uid)))
                throw new InvalidOperationException("De lokale Winamp-gebruikerscode is niet bevestigd.");
        }
        // Keys are written one at a time, and each write throws on failure, so a failure partway
        // leaves the earlier keys already changed.
        WriteChecked("uid_ft", "1", path);
        WriteChecked("no_registry", "1", path);
        WriteChecked("check_ft_startup", "0", path);
        WriteChecked("updated_ft_startup", "1", path);
        WriteChecked("user_consent_join_channels", "0", path);
        WriteChecked("newverchk_rc", "0", path);
        // WriteChecked always targets the "Winamp" section, so this key in "WinampReg" is written
        // and checked by hand.
        if (!WritePrivateProfileString("WinampReg", "NeedReg", "0", path))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Winamp-opstartinstelling bewaren mislukt.");
        var need = new StringBuilder(32);
        GetPrivateProfileString("WinampReg", "NeedReg", "", need, 32, path);
        if (need.ToString() != "0")
            throw new InvalidOperationException("De Winamp-opstartinstelling is niet bevestigd.");
        return true;
    }
}
