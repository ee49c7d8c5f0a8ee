/*
 * Builds a small data.pak in a temp folder and points UNITY_DATA at it, then reads it back through
 * Pak. Each entry body, deflated when its flag is set, is sealed with Pak.Ctr under its own nonce.
 * A deflated, sealed JSON index follows, and then a trailer with the index offset (8 bytes), its
 * length (4) and its nonce (16). Other tests compare Pak.Ctr with a counter-mode keystream
 * computed here and check SealCache/OpenCache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class PakTests
{
    /// <summary>
    /// At 9000 bytes this entry spans 563 cipher blocks and is stored without deflate.
    /// </summary>
    static readonly byte[] Big = Enumerable.Range(0, 9000).Select(i => (byte)(i * 7)).ToArray();

    // Packs a data.pak the way Pak reads it (entries and index sealed with Pak.Ctr) into a temp data folder.
    static PakTests()
    {
        var dir = Path.Combine(Path.GetTempPath(), "paktest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "StreamingAssets"));
        var files = new (string path, byte[] data, bool z)[] {
            ("maps/A/meta.json", Encoding.UTF8.GetBytes("{\"name\":\"A\"}"), true),
            ("maps/B/scene.glb", Big, false), ("maps/top.txt", new byte[] { 1 }, false), ("body/rig.json", Encoding.UTF8.GetBytes("{}"), true) };
        var o = new MemoryStream(); var index = new List<string>();
        foreach (var (path, data, z) in files)
        {
            // Clone because Ctr works in place and Big is compared unchanged later.
            var body = z ? Deflate(data) : (byte[])data.Clone();
            // Seeding each nonce with the entry's position in the index gives every entry a
            // different nonce.
            var nonce = Nonce((byte)index.Count);
            Pak.Ctr(body, nonce);
            // Each index value is [offset, length, base64 nonce, deflate flag]; the first entry
            // has offset 0.
            index.Add($"\"{path}\":[{o.Position},{body.Length},\"{Convert.ToBase64String(nonce)}\",{(z ? 1 : 0)}]");
            o.Write(body);
        }
        var idx = Deflate(Encoding.UTF8.GetBytes("{" + string.Join(",", index) + "}"));
        var tn = Nonce(9); Pak.Ctr(idx, tn);
        // The index offset is the stream position after the last body.
        long off = o.Position; o.Write(idx);
        o.Write(BitConverter.GetBytes(off)); o.Write(BitConverter.GetBytes(idx.Length)); o.Write(tn);
        File.WriteAllBytes(Path.Combine(dir, "StreamingAssets", "data.pak"), o.ToArray());
        Environment.SetEnvironmentVariable("UNITY_DATA", dir);
    }

    // a counter close to rolling over, so several bytes carry
    static byte[] Nonce(byte seed) { var n = new byte[16]; n[0] = seed; for (int i = 13; i < 16; i++) n[i] = 0xFF; n[15] = 0xF0; return n; }

    static byte[] Deflate(byte[] b)
    {
        var m = new MemoryStream();
        // Disposing the DeflateStream before ToArray writes out its final compressed bytes.
        using (var d = new DeflateStream(m, CompressionLevel.Fastest)) d.Write(b);
        return m.ToArray();
    }

    [Fact]
    public void CtrIsAesCounterModeWithTheZeroKey()
    {
        var nonce = Nonce(3); var data = (byte[])Big.Clone();
        Pak.Ctr(data, nonce);
        using var aes = Aes.Create(); aes.Key = new byte[32];
        var ctr = new System.Numerics.BigInteger(nonce, true, true);
        for (int b = 0; b * 16 < Big.Length; b++)
        {
            // Adds the block number to the nonce taken as an unsigned big-endian integer. The
            // result can be shorter than 16 bytes, so it is right-aligned into a zeroed block.
            var c = (ctr + b).ToByteArray(true, true); var block = new byte[16];
            Buffer.BlockCopy(c, 0, block, 16 - c.Length, c.Length);
            var ks = aes.EncryptEcb(block, PaddingMode.None);
            // 9000 = 562 × 16 + 8, so the last block compares only 8 bytes.
            for (int j = 0; j < 16 && b * 16 + j < Big.Length; j++) Assert.Equal(Big[b * 16 + j] ^ ks[j], data[b * 16 + j]);
        }
    }

    [Fact]
    public void ReadsBackWhatWasPacked()
    {
        Assert.True(Pak.Has("maps/A/meta.json"));
        // A folder path is not an entry, only full file paths are.
        Assert.False(Pak.Has("maps/A"));
        Assert.Equal("{\"name\":\"A\"}", Pak.Text("maps/A/meta.json"));
        Assert.Equal(Big, Pak.Bytes("maps/B/scene.glb"));
        // Only the names of folders directly under "maps/" are listed, so maps/top.txt adds
        // nothing.
        Assert.Equal(new[] { "A", "B" }, Pak.Dirs("maps/"));
        // body holds only a file, so it has no folders to list.
        Assert.Empty(Pak.Dirs("body"));
        Assert.Throws<FileNotFoundException>(() => Pak.Bytes("nope"));
    }

    [Fact]
    public void SealedCacheRoundTrips()
    {
        var plain = Encoding.UTF8.GetBytes("item texture bytes");
        var s = Pak.SealCache(plain);
        Assert.Equal("VRC2", Encoding.ASCII.GetString(s, 0, 4));
        Assert.DoesNotContain("texture", Encoding.ASCII.GetString(s));
        Assert.Equal(plain, Pak.OpenCache(s));
        s[30] ^= 1;
        // Changing a single byte after sealing makes OpenCache return null.
        Assert.Null(Pak.OpenCache(s));
        s[3] = (byte)'1';
        Assert.Null(Pak.OpenCache(s));
        // Input without the sealed header comes back as the same array.
        Assert.Same(plain, Pak.OpenCache(plain));
    }
}
