/*
 * Covers the update path from a signed manifest to an installed file, and the fleet client that
 * reports status. Envelope signs a serialized release with an RSA key and can change the payload
 * after signing, so ParseSignedManifest gets both genuine and tampered input. The install tests
 * use real files in a Scratch folder. The fleet tests script the server's answers with FakeHttp
 * and inspect the requests it records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using OS1;
using Xunit;

public class UpdateTests
{
    /// <summary>
    /// A release URL is checked against this manifest location: it must use https and be on the
    /// same host.
    /// </summary>
    static readonly Uri Manifest = new Uri("https://updates.os1.example/updates/stable.json");

    /// <summary>
    /// The signature always covers the unchanged payload, so any change function leaves a payload
    /// that the signature no longer matches.
    /// </summary>
    static string Envelope(RSACryptoServiceProvider key, object release, Func<byte[], byte[]> change = null)
    {
        byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(release));
        byte[] signature = key.SignData(payload, "SHA256");
        return new JavaScriptSerializer().Serialize(new { payload = Convert.ToBase64String(change == null ? payload : change(payload)), signature = Convert.ToBase64String(signature) });
    }

    static object Release(string url = "https://updates.os1.example/releases/1.4.0/OS1.exe")
    {
        return new { version = "1.4.0", sha256 = new string('a', 64), url, size = 1234 };
    }

    [Fact]
    public void SignedManifestIsCheckedBeforeUse()
    {
        using (var key = new RSACryptoServiceProvider(2048))
        using (var weak = new RSACryptoServiceProvider(1024))
        {
            string publicKey = key.ToXmlString(false);
            var release = Os1Updater.ParseSignedManifest(Envelope(key, Release()), publicKey, Manifest);
            Assert.Equal("1.4.0", release.Version);
            Assert.Equal(1234, release.Size);
            // The release URL is kept with its path intact.
            Assert.Equal("/releases/1.4.0/OS1.exe", release.Url.AbsolutePath);
            Assert.Throws<CryptographicException>(() => Os1Updater.ParseSignedManifest(
                Envelope(key, Release(), payload => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("1234", "4321"))), publicKey, Manifest));
            Assert.Throws<InvalidDataException>(() => Os1Updater.ParseSignedManifest(
                Envelope(key, Release("https://elsewhere.example/releases/1.4.0/OS1.exe")), publicKey, Manifest));
            // A release signed with its own 1024-bit key and checked against that key is still
            // refused, so the key size is checked as well as the signature.
            Assert.Throws<CryptographicException>(() => Os1Updater.ParseSignedManifest(Envelope(weak, Release()), weak.ToXmlString(false), Manifest));
            // A manifest fetched over plain http is refused even with a valid signature.
            Assert.Throws<InvalidDataException>(() => Os1Updater.ParseSignedManifest(Envelope(key, Release()), publicKey, new Uri("http://updates.os1.example/updates/stable.json")));
        }
    }

    [Fact]
    public void VerifiedPackageReplacesTheUnchangedTarget()
    {
        using (var scratch = new Scratch())
        {
            string target = scratch["OS1.exe"], package = scratch["package.exe"], other = scratch["Other.exe"];
            File.WriteAllText(target, "alte Version");
            File.WriteAllText(other, "fremd");
            File.WriteAllText(package, "neue Version");
            var release = new Os1Updater.Release { Version = "1.4.0", Sha256 = Os1Updater.HashFile(package), Size = new FileInfo(package).Length };
            string oldHash = Os1Updater.HashFile(target);
            // Other.exe's hash differs from oldHash, so the install refuses and leaves that file
            // untouched.
            Assert.Throws<IOException>(() => Os1Updater.InstallVerifiedPackage(package, other, oldHash, release));
            Os1Updater.InstallVerifiedPackage(package, target, oldHash, release);
            Assert.Equal("neue Version", File.ReadAllText(target));
            // The replaced content is kept next to the target with the suffix .previous.
            Assert.Equal("alte Version", File.ReadAllText(target + ".previous"));
            Assert.Equal("fremd", File.ReadAllText(other));
        }
    }

    [Fact]
    public void ForcedCommandNeedsTheReleaseSignature()
    {
        using (var key = new RSACryptoServiceProvider(2048))
        using (var updater = new Os1Updater())
        {
            // With no accepted release there is nothing to install.
            Assert.False(updater.MarkInstalling());
            // The command's envelope is signed with a fresh key, not the updater's, so the command
            // fails and still leaves nothing to install.
            updater.AcceptForcedCommand(Guid.NewGuid().ToString(), "1.4.0", "Bitte aktualisieren", Envelope(key, Release()));
            var notice = updater.GetNotice();
            Assert.Equal("error", notice.State);
            Assert.Equal("failed", notice.CommandStatus);
            Assert.Equal("Das angeforderte Update ist nicht gültig oder nicht neuer. OS1 bleibt geöffnet.", notice.Message);
            Assert.False(updater.MarkInstalling());
        }
    }

    [Fact]
    public void FleetPulseRegistersOnceAndAgainAfterRefusal()
    {
        using (var scratch = new Scratch())
        {
            int heartbeats = 0;
            string token = "t" + new string('k', 40);
            // Register answers with a token; the second heartbeat is refused with 401.
            var http = new FakeHttp((request, body) => request.RequestUri.AbsolutePath == "/api/client/register"
                ? FakeHttp.Json("{\"token\":\"" + token + "\"}")
                : ++heartbeats == 2 ? FakeHttp.Json("{}", HttpStatusCode.Unauthorized) : FakeHttp.Json("{}"));
            var fleet = new Os1FleetClient(null, scratch["fleet.dat"], new HttpClient(http), false);
            // Three pulses make five requests: register and heartbeat, then a refused heartbeat,
            // then a new registration and heartbeat, because the 401 dropped the token.
            for (int i = 0; i < 3; i++) fleet.PulseOnceAsync(CancellationToken.None).Wait();
            var paths = new List<string>();
            foreach (var request in http.Requests) paths.Add(request.Key.RequestUri.AbsoluteUri);
            Assert.Equal(new[] { "https://updates.os1.example/api/client/register", "https://updates.os1.example/api/client/heartbeat",
                "https://updates.os1.example/api/client/heartbeat", "https://updates.os1.example/api/client/register",
                "https://updates.os1.example/api/client/heartbeat" }, paths);
            // Registration carries no Authorization header; heartbeats send the token as a Bearer
            // value.
            Assert.Null(http.Requests[0].Key.Headers.Authorization);
            Assert.Equal("Bearer " + token, http.Requests[1].Key.Headers.Authorization.ToString());
            Assert.Contains("\"status\":\"ready\"", http.Body(1));
            Assert.Equal(token, Os1FleetClient.LoadIdentity(scratch["fleet.dat"], false).Token);
            // The saved token loads back, but it does not appear as plain UTF-8 in the file.
            Assert.DoesNotContain(token, Encoding.UTF8.GetString(File.ReadAllBytes(scratch["fleet.dat"])));
            fleet.Dispose();
            // Dispose sends a last heartbeat, the sixth request, with status offline.
            Assert.Contains("\"status\":\"offline\"", http.Body(5));
        }
    }

    [Fact]
    public void FleetStatusFollowsTheUpdateNotice()
    {
        Func<Os1Updater.Os1UpdateNotice, Dictionary<string, object>> status = notice => {
            var body = new Dictionary<string, object>();
            Os1FleetClient.AddStatus(body, notice);
            return body;
        };
        // A null notice and an empty notice both report ready.
        Assert.Equal("ready", status(null)["status"]);
        Assert.Equal("ready", status(new Os1Updater.Os1UpdateNotice())["status"]);
        // A download tied to a command id reports updating and marks the command received.
        var downloading = status(new Os1Updater.Os1UpdateNotice { State = "downloading", CommandId = "c" });
        Assert.Equal("updating", downloading["status"]);
        Assert.Equal("received", downloading["commandStatus"]);
        var failed = status(new Os1Updater.Os1UpdateNotice { State = "error", CommandId = "c", CommandStatus = "failed" });
        Assert.Equal("error", failed["status"]);
        Assert.Equal("failed", failed["commandStatus"]);
        Assert.True(failed.ContainsKey("error"));
        // The error key is added only when the notice belongs to a command.
        Assert.False(status(new Os1Updater.Os1UpdateNotice { State = "error" }).ContainsKey("error"));
    }
}
