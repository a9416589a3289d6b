/*
 * Covers the patch list from JSON download through validation, plus SplitList's division of work.
 * The served JSON round-trips through PatchHttp.DownloadString and Json.NET into PatchItem. Each
 * theory row breaks one ValidatePatchlist rule. The split test checks for eight equal parts that
 * together hold every item exactly once.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using DrariVex.Control;
using DrariVex.Model;
using Newtonsoft.Json;
using Xunit;

namespace DrariVex.Tests;

public class PatchlistTests
{
    /// <summary>
    /// Mixed-case hex of the right length, so validation must accept either case.
    /// </summary>
    private const string Md5 = "0123456789abcdef0123456789ABCDEF";

    [Fact]
    public void ServedPatchlistArrivesAndIsAccepted()
    {
        // The third entry is marked for deletion with an empty md5 and uid, which validation must
        // still accept because such entries skip those checks.
        string json = "[{\"name\":\"client.exe\",\"size\":10,\"md5\":\"" + Md5 + "\",\"uid\":\"a1\",\"delete\":0}," +
            "{\"name\":\"data/pack.bin\",\"size\":0,\"md5\":\"" + Md5 + "\",\"uid\":\"b2\",\"delete\":0}," +
            "{\"name\":\"old.dll\",\"size\":0,\"md5\":\"\",\"uid\":\"\",\"delete\":1}]";
        using (var server = new TestServer(new Dictionary<string, byte[]> { ["/patchlist.json"] = Encoding.UTF8.GetBytes(json) }))
        {
            var list = JsonConvert.DeserializeObject<List<PatchItem>>(PatchHttp.DownloadString(server.Address + "patchlist.json"));

            Assert.Equal(3, list.Count);
            // Compared as object arrays, so each value's type must match as well: Filesize is a
            // long and Delete is a byte.
            Assert.Equal(new object[] { "client.exe", 10L, Md5, "a1", (byte)0 },
                new object[] { list[0].Filename, list[0].Filesize, list[0].Md5Hash, list[0].Uid, list[0].Delete });
            Assert.Equal("data/pack.bin", list[1].Filename);
            Assert.Equal(1, list[2].Delete);
            Functions.ValidatePatchlist(list);
        }
    }

    /// <summary>
    /// The rows reject, in turn, a path escaping the folder, an empty name, a non-hex 'g', a
    /// 16-digit hash and a negative size; the last row accepts a deletion entry with no hash.
    /// </summary>
    [Theory]
    [InlineData("../x", 1, Md5, 0, false)]
    [InlineData("", 1, Md5, 0, false)]
    [InlineData("x.bin", 1, "0123456789abcdef0123456789abcdeg", 0, false)]
    [InlineData("x.bin", 1, "0123456789abcdef", 0, false)]
    [InlineData("x.bin", -1, Md5, 0, false)]
    [InlineData("x.bin", 0, null, 1, true)]
    public void ValidatePatchlistRefusesBadEntries(string name, long size, string md5, byte delete, bool accepted)
    {
        var list = new List<PatchItem> { new PatchItem { Filename = name, Filesize = size, Md5Hash = md5, Delete = delete } };
        if (accepted) Functions.ValidatePatchlist(list);
        else Assert.Throws<InvalidDataException>(() => Functions.ValidatePatchlist(list));
    }

    [Fact]
    public void SplitListDividesThePatchlistEvenly()
    {
        var list = Enumerable.Range(0, 16).Select(i => new PatchItem { Filename = i + ".bin" }).ToList();
        var split = new SplitList(list);
        var parts = new[] { split.List1, split.List2, split.List3, split.List4, split.List5, split.List6, split.List7, split.List8 };
        Assert.All(parts, part => Assert.Equal(2, part.Count));
        // Sorting both sides shows that no item was lost or duplicated in the split.
        Assert.Equal(list.OrderBy(item => item.Filename), parts.SelectMany(part => part).OrderBy(item => item.Filename));
    }
}
