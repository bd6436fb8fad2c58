using System.Security.Cryptography;
using Claunia.PropertyList;
using Microsoft.Data.Sqlite;
using Valdetec.Core.Manifest;
using Valdetec.Tests.Core;

namespace Valdetec.Tests.Infrastructure;

/// <summary>
/// A small iPhone backup in the standard layout: Info.plist, Manifest.plist, Status.plist, a
/// Manifest.db listing a folder and a call history database, and the database's file. An
/// encrypted one uses the keybag of <see cref="KeybagTests"/> (password "sample-pass").
/// </summary>
internal static class TestBackup
{
    internal const string Password = "sample-pass";
    internal const string CallsPath = "Library/CallHistoryDB/CallHistory.storedata";
    private const string FileKeyHex = "777a7b4f15241abf57bd437ad4b129840534f3f3875c25b08bea06c2874cfaa4";

    internal static string Create(string parent, bool encrypted = false, string snapshotState = "finished")
    {
        var root = Directory.CreateDirectory(Path.Combine(parent, encrypted ? "encrypted" : "plain")).FullName;
        File.WriteAllText(Path.Combine(root, "Info.plist"), new NSDictionary
        {
            { "Device Name", "Test iPhone" }, { "Product Type", "iPhone14,2" }, { "Product Version", "17.5.1" },
            { "Unique Identifier", "00008110-000A1B2C3D4E5F60" },
            { "Applications", new NSDictionary { { "com.example.notes", new NSDictionary
                { { "iTunesMetadata", new NSData(BinaryPropertyListWriter.WriteToArray(new NSDictionary { { "itemName", "Example Notes" }, { "bundleVersion", "42" } })) } } } } },
        }.ToXmlPropertyList());
        var manifest = new NSDictionary { { "IsEncrypted", encrypted }, { "Version", "10.0" }, { "Date", DateTime.UtcNow } };
        if (encrypted)
        {
            manifest.Add("BackupKeyBag", new NSData(Convert.FromBase64String(KeybagTests.KeybagBase64)));
            manifest.Add("ManifestKey", new NSData(Convert.FromBase64String(KeybagTests.ItemKeyBlobBase64)));
        }

        File.WriteAllBytes(Path.Combine(root, "Manifest.plist"), BinaryPropertyListWriter.WriteToArray(manifest));
        File.WriteAllText(Path.Combine(root, "Status.plist"), new NSDictionary
        {
            { "SnapshotState", snapshotState }, { "UUID", "5A6B7C8D-0E1F-4A2B-9C3D-4E5F6A7B8C9D" }, { "Version", "3.3" },
        }.ToXmlPropertyList());

        var calls = CallHistory(Path.Combine(parent, "calls-" + Guid.NewGuid().ToString("N") + ".db"));
        var id = FileId.FromPath("HomeDomain", CallsPath);
        var blob = encrypted ? Encrypt(calls) : calls;
        Directory.CreateDirectory(Path.Combine(root, id.Shard));
        File.WriteAllBytes(Path.Combine(root, id.Shard, id.Hex), blob);

        var plainManifest = Path.Combine(parent, "manifest-" + Guid.NewGuid().ToString("N") + ".db");
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = plainManifest, Pooling = false }.ToString()))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE Files (fileID TEXT PRIMARY KEY, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB);
                CREATE TABLE Properties (key TEXT PRIMARY KEY, value BLOB);
                INSERT INTO Files VALUES ($dir, 'HomeDomain', 'Library', 2, $dirRecord), ($sub, 'HomeDomain', 'Library/CallHistoryDB', 2, $dirRecord),
                    ($file, 'HomeDomain', $path, 1, $fileRecord);
                """;
            command.Parameters.AddWithValue("$dir", FileId.FromPath("HomeDomain", "Library").Hex);
            command.Parameters.AddWithValue("$sub", FileId.FromPath("HomeDomain", "Library/CallHistoryDB").Hex);
            command.Parameters.AddWithValue("$file", id.Hex);
            command.Parameters.AddWithValue("$path", CallsPath);
            command.Parameters.AddWithValue("$dirRecord", Record(0, 0x41ED, null));
            command.Parameters.AddWithValue("$fileRecord", Record(calls.Length, 0x81A4, encrypted ? Convert.FromBase64String(KeybagTests.ItemKeyBlobBase64) : null));
            command.ExecuteNonQuery();
        }

        var manifestBytes = File.ReadAllBytes(plainManifest);
        File.WriteAllBytes(Path.Combine(root, "Manifest.db"), encrypted ? Encrypt(manifestBytes) : manifestBytes);
        return root;
    }

    /// <summary>AES-256-CBC with a zero IV under the key the test keybag unwraps.</summary>
    internal static byte[] Encrypt(byte[] plain)
    {
        using var aes = Aes.Create();
        aes.Key = Convert.FromHexString(FileKeyHex);
        return aes.EncryptCbc(plain, new byte[16], PaddingMode.PKCS7);
    }

    private static byte[] CallHistory(string path)
    {
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE ZCALLRECORD (Z_PK INTEGER PRIMARY KEY, ZDATE TIMESTAMP, ZADDRESS VARCHAR, ZORIGINATED INTEGER, ZANSWERED INTEGER,
                    ZDURATION FLOAT, ZSERVICE_PROVIDER VARCHAR, ZCALLTYPE INTEGER);
                INSERT INTO ZCALLRECORD VALUES (1, 700000000, '+14155550123', 1, 1, 95.0, 'com.apple.Telephony', 1),
                    (2, 700100000, '+14155550124', 0, 0, 0.0, 'com.apple.Telephony', 1);
                """;
            command.ExecuteNonQuery();
        }

        return File.ReadAllBytes(path);
    }

    /// <summary>An MBFile record as a keyed archive, the form Manifest.db keeps it in.</summary>
    internal static byte[] Record(long size, int mode, byte[]? wrappedKey)
    {
        var file = new NSDictionary
        {
            { "Size", size }, { "Mode", mode }, { "ProtectionClass", wrappedKey is null ? 0 : 4 }, { "LastModified", 1700000000 },
            { "UserID", 501 }, { "GroupID", 501 }, { "$class", new UID((byte)2) },
        };
        var objects = new NSArray(new NSString("$null"), file,
            new NSDictionary { { "$classname", "MBFile" }, { "$classes", new NSArray(new NSString("MBFile"), new NSString("NSObject")) } });
        if (wrappedKey is not null)
        {
            file.Add("EncryptionKey", new UID((byte)3));
            objects.Add(new NSDictionary { { "NS.data", new NSData(wrappedKey) } });
        }

        return BinaryPropertyListWriter.WriteToArray(new NSDictionary
        {
            { "$version", 100000 }, { "$archiver", "NSKeyedArchiver" }, { "$top", new NSDictionary { { "root", new UID((byte)1) } } },
            { "$objects", objects },
        });
    }
}
