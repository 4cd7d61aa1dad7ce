/*
 * Starts azurite-blob in the constructor as a child process, with an account and a random key
 * passed through the environment. It then waits until the blob port accepts a TCP connection. The
 * test uploads a file with the Azure SDK and writes a start XML that names it and a blob that was
 * never uploaded. It reads both through StartParameter and DicomImageLoader. Dispose kills the
 * process tree and deletes the temporary folder.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using Azure.Storage;
using Azure.Storage.Blobs;
using PrineNia.Imaging;
using PrineNia.KDicom;
using Xunit;

namespace PrineNia.Tests;

/// <summary>
/// Images stored in Azure Blob Storage, read the way the viewer reads them (start XML with an
/// AzureStorage node, then DicomImageLoader.ReadFile), against Azurite started by the test on
/// 127.0.0.1 with an account and key of its own (azurite must be on PATH: npm package azurite).
/// </summary>
public sealed class PrineNiaAzureTests : IDisposable
{
    readonly string dir = Dcmtk.TempDir();
    readonly Process azurite;
    readonly int port = Dcmtk.FreePort();
    readonly string account = "prinenia";
    /// <summary>
    /// 64 random bytes, base64-encoded, because AZURITE_ACCOUNTS takes name:key with a base64 key.
    /// </summary>
    readonly string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));

    public PrineNiaAzureTests()
    {
        var info = new ProcessStartInfo("azurite-blob") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
        foreach (var arg in new[] { "--blobHost", "127.0.0.1", "--blobPort", port.ToString(), "--inMemoryPersistence", "--silent", "--disableTelemetry" })
            info.ArgumentList.Add(arg);
        info.Environment["AZURITE_ACCOUNTS"] = $"{account}:{key}";
        azurite = Process.Start(info)!;
        // The handlers discard every line; the asynchronous reads keep the redirected pipes
        // drained so azurite cannot stall on a full pipe.
        azurite.OutputDataReceived += (_, _) => { };
        azurite.ErrorDataReceived += (_, _) => { };
        azurite.BeginOutputReadLine();
        azurite.BeginErrorReadLine();
        // Polls every 200 ms. Once 60 seconds pass or azurite exits, the filter stops catching,
        // and the outer catch kills it and deletes the folder before rethrowing; a constructor
        // that throws never gets Dispose called.
        var until = DateTime.UtcNow.AddSeconds(60);
        try
        {
            while (true)
            {
                try { using var c = new TcpClient(); c.Connect("127.0.0.1", port); return; }
                catch (SocketException) when (DateTime.UtcNow < until && !azurite.HasExited) { Thread.Sleep(200); }
            }
        }
        catch { Dispose(); throw; }
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree; an InvalidOperationException from an exited
        // process is ignored, so the folder is still deleted.
        try { azurite.Kill(true); azurite.WaitForExit(10_000); } catch (InvalidOperationException) { }
        azurite.Dispose();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ReadsImageFromBlobStorageAndReportsMissingBlob()
    {
        // Azurite is addressed path-style: the account name is the first path segment after host
        // and port.
        string endpoint = $"http://127.0.0.1:{port}/{account}";
        var container = new BlobServiceClient(new Uri(endpoint), new StorageSharedKeyCredential(account, key),
            new BlobClientOptions(BlobClientOptions.ServiceVersion.V2026_02_06)).GetBlobContainerClient("images");
        container.Create();
        string file = Dcmtk.Make(dir, "ct", Dcmtk.Dump, "+te");
        // Only the first image named in the XML is uploaded; the second is left missing on
        // purpose.
        container.GetBlobClient("1.2.826.0.1.3680043.2.1125.1.1.dcm").Upload(file);

        string xml = Path.Combine(dir, "start.xml");
        File.WriteAllText(xml, $"""
            <ViewerParameter>
              <Study UID="1.2.826.0.1.3680043.2.1125.1.2" Type="Main">
                <AzureStorage><AccountName>{account}</AccountName><AccountKey>{key}</AccountKey><ContainerName>images</ContainerName><Endpoint>{endpoint}</Endpoint></AzureStorage>
                <Series UID="1.2.826.0.1.3680043.2.1125.1.3">
                  <Image>1.2.826.0.1.3680043.2.1125.1.1.dcm</Image>
                  <Image>1.2.826.0.1.3680043.2.1125.1.7.dcm</Image>
                </Series>
              </Study>
            </ViewerParameter>
            """);
        var parameter = new StartParameter();
        Assert.True(parameter.Read(xml), parameter.LastError);
        var images = parameter.MainStudy!.Series[0].Images;
        Assert.True(images[0].IsAzure);

        using (KDicomFile read = DicomImageLoader.ReadFile(images[0]))
        {
            var metadata = DicomMetadata.Read(read.Dataset);
            // Two rows, as written in the shared dump.
            Assert.Equal(("1.2.826.0.1.3680043.2.1125.1.1", "CT", 2), (metadata.SopInstanceUid, metadata.Modality, metadata.Rows));
        }
        // Storage failures reach the viewer as an IOException naming the HTTP status.
        var error = Assert.Throws<IOException>(() => DicomImageLoader.ReadFile(images[1]));
        Assert.Contains("404", error.Message);
    }
}
