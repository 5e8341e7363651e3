/*
 * Exercises SetupIni's static helpers against files in a temporary directory that Dispose deletes
 * recursively. The tests check several things: UsesLegacyVirtualization returns false for a
 * missing file, a non-PE file, the test exe and a copy with a sidecar manifest. A written key
 * reads back regardless of case. WriteChecked throws when the value is not stored or not
 * confirmed. PrepareWinampStartup writes its keys only for the test exe's build, keeps an existing
 * uid, and replaces an all-zero one.
 */
using System;
using System.ComponentModel;
using System.IO;
using Xunit;

public class SetupIniTests : IDisposable
{
    // This test assembly is an SDK-built exe of file version 5.9.2.10042; SetupIni's own assembly
    // is a class library of file version 1.0.0.0.
    static readonly string exe = typeof(SetupIniTests).Assembly.Location, library = typeof(SetupIni).Assembly.Location;
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own directory.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void UsesLegacyVirtualizationOnlyWithoutDeclaredLevel()
    {
        string text = Path.Combine(dir, "text.exe"), copy = Path.Combine(dir, "copy.dll");
        File.WriteAllText(text, "MZ but no PE file");
        Assert.False(SetupIni.UsesLegacyVirtualization(Path.Combine(dir, "missing.exe")));
        Assert.False(SetupIni.UsesLegacyVirtualization(text));
        Assert.False(SetupIni.UsesLegacyVirtualization(exe));
        Assert.True(SetupIni.UsesLegacyVirtualization(library));
        // The same library bytes must report false once a sidecar manifest declares asInvoker.
        File.Copy(library, copy);
        File.WriteAllText(copy + ".manifest", "<requestedExecutionLevel level=\"asInvoker\"/>");
        Assert.False(SetupIni.UsesLegacyVirtualization(copy));
    }

    [Fact]
    public void EffectiveIniGivesFullPathWithoutVirtualStoreCopy() =>
        Assert.Equal(Path.GetFullPath("player.ini"), SetupIni.EffectiveIni(library, "player.ini", dir));

    [Fact]
    public void ReadGivesWrittenKeyOrFallback()
    {
        string ini = Path.Combine(dir, "player.ini");
        SetupIni.WriteChecked("Key", "value", ini);
        // The key was written as "Key" and is read as "key", so lookup must ignore case.
        Assert.Equal("value", SetupIni.Read("key", "fallback", ini));
        Assert.Equal("fallback", SetupIni.Read("other", "fallback", ini));
    }

    [Fact]
    public void WriteCheckedThrowsWhenNotStoredOrNotConfirmed()
    {
        string missing = Path.Combine(dir, "missing", "player.ini");
        // A missing folder must fail with a Win32Exception whose message names the ini path.
        Assert.Contains(missing, Assert.Throws<Win32Exception>(() => SetupIni.WriteChecked("key", "1", missing)).Message);
        // Padding the value with spaces must make the confirming check fail.
        Assert.Throws<InvalidOperationException>(() => SetupIni.WriteChecked("key", " 1 ", Path.Combine(dir, "player.ini")));
    }

    [Fact]
    public void PrepareWinampStartupWritesKeysForItsBuildOnly()
    {
        string ini = Path.Combine(dir, "player.ini");
        Assert.False(SetupIni.PrepareWinampStartup(Path.Combine(dir, "missing.exe"), ini));
        Assert.False(SetupIni.PrepareWinampStartup(library, ini));
        // Neither rejected call may create the ini file.
        Assert.False(File.Exists(ini));
        Assert.True(SetupIni.PrepareWinampStartup(exe, ini));
        foreach (string key in new[] { "uid_ft", "no_registry", "check_ft_startup", "updated_ft_startup", "user_consent_join_channels", "newverchk_rc" })
            Assert.NotEqual("", SetupIni.Read(key, "", ini));
        Assert.Contains("[WinampReg]\r\nNeedReg=0", File.ReadAllText(ini));
        string uid = SetupIni.Read("uid", "", ini);
        // 34 characters is 16 bytes as 32 hex digits plus the two-digit checksum.
        Assert.Equal(34, uid.Length);
        // A second run must leave the generated uid unchanged.
        Assert.True(SetupIni.PrepareWinampStartup(exe, ini));
        Assert.Equal(uid, SetupIni.Read("uid", "", ini));
    }

    [Fact]
    public void PrepareWinampStartupKeepsWindowsUidAndReplacesZeroUid()
    {
        // Windows stores the 16 bytes in hex, then their sum modulo 256 (0x88 for 1 to 16).
        string ini = Path.Combine(dir, "player.ini"), stored = "0102030405060708090A0B0C0D0E0F1088", zero = new string('0', 34);
        File.WriteAllText(ini, "[Winamp]\r\nuid=" + stored + "\r\n");
        Assert.True(SetupIni.PrepareWinampStartup(exe, ini));
        Assert.Equal(stored, SetupIni.Read("uid", "", ini));
        File.WriteAllText(ini, "[Winamp]\r\nuid=" + zero + "\r\n");
        // Unlike the stored uid above, the all-zero value must be overwritten.
        Assert.True(SetupIni.PrepareWinampStartup(exe, ini));
        Assert.NotEqual(zero, SetupIni.Read("uid", "", ini));
    }
}
