using System;
using System.IO;
using System.IO.Compression;
using System.Text;

// Packs a folder into data.pak: each file deflated, then encrypted with Pak.Ctr under its own nonce;
// the index {path: [off, len, nonceBase64, 1]} likewise; then the tail idxoff|idxlen|nonce.
// Nonces come from a hash of the path, so the same sources give the same package.
// usage (from the repo root): dotnet run --project stubs/data/pack [-- <sources> <data.pak>]
static class Pack {
    static int Main(string[] args) {
        string src = args.Length > 0 ? args[0] : "stubs/data/pak", dst = args.Length > 1 ? args[1] : "stubs/data/StreamingAssets/data.pak";
        var files = Directory.GetFiles(src, "*", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        var idx = new StringBuilder("{");
        using (var o = File.Create(dst)) {
            foreach (var f in files) {
                string rel = Path.GetRelativePath(src, f).Replace('\\', '/');
                var nonce = Nonce(rel); var data = Deflate(File.ReadAllBytes(f)); Pak.Ctr(data, nonce);
                if (idx.Length > 1) idx.Append(',');
                idx.Append($"\"{rel}\":[{o.Position},{data.Length},\"{Convert.ToBase64String(nonce)}\",1]");
                o.Write(data);
            }
            var inonce = Nonce(""); var ix = Deflate(Encoding.UTF8.GetBytes(idx.Append('}').ToString())); Pak.Ctr(ix, inonce);
            long at = o.Position; o.Write(ix);
            o.Write(BitConverter.GetBytes(at)); o.Write(BitConverter.GetBytes(ix.Length)); o.Write(inonce);
        }
        Console.WriteLine($"{dst}: {files.Length} files");
        return 0;
    }
    static byte[] Nonce(string path) { var h = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("pak:" + path)); Array.Resize(ref h, 16); return h; }
    static byte[] Deflate(byte[] b) {
        var ms = new MemoryStream();
        using (var z = new DeflateStream(ms, CompressionLevel.SmallestSize)) z.Write(b, 0, b.Length);
        return ms.ToArray();
    }
}
