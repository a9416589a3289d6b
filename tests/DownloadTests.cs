/*
 * Checks PatchHttp.DownloadFile against a local TestServer. A 300,000-byte body must arrive byte
 * for byte, with progress reaching its full length. A 404 must raise WebException, and a later
 * download with no progress callback must still succeed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DrariVex.Model;
using Xunit;

namespace DrariVex.Tests;

public class DownloadTests
{
    [Fact]
    public void DownloadFileWritesServedBytesAndSurvivesHttpError()
    {
        // Multiplying by 7 and truncating to a byte gives a repeating but non-constant pattern, so
        // misplaced chunks would show up.
        byte[] body = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
        string path = Path.GetTempFileName();
        using (var server = new TestServer(new Dictionary<string, byte[]> { ["/files/a1"] = body }))
        {
            long progress = 0;
            PatchHttp.DownloadFile(server.Address + "files/a1", path, received => Interlocked.Exchange(ref progress, received));
            Assert.Equal(body, File.ReadAllBytes(path));
            // Waits up to 2000 ms for the final progress value, in case it arrives after
            // DownloadFile returns.
            SpinWait.SpinUntil(() => Interlocked.Read(ref progress) == body.Length, 2000);
            Assert.Equal(body.Length, Interlocked.Read(ref progress));

            Assert.Throws<WebException>(() => PatchHttp.DownloadFile(server.Address + "files/missing", path, null));

            File.Delete(path);
            PatchHttp.DownloadFile(server.Address + "files/a1", path, null);
            Assert.Equal(body, File.ReadAllBytes(path));
        }
        File.Delete(path);
    }
}
