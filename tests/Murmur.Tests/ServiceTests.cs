/*
 * Calls Account, Api and Updates in-process against a FakeService, which points Settings.Server at
 * itself when constructed. Each test checks both what was sent and how each answer becomes a
 * result, a null or a FriendlyException. Test parallelization is turned off for the assembly
 * because these are static calls that share the server setting and the signed-in account.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Murmur.Tests
{
    public class ServiceTests
    {
        [Fact]
        public async Task SignInTakesTheMailedCodeAndRefusesAWrongOne()
        {
            using (var service = new FakeService())
            {
                // Signs out first so an account left by another test cannot make IsSignedIn true
                // before verification.
                Account.SignOut();
                // Answers by path: the code request and the tidy call succeed; any other request
                // succeeds with a token only if its body contains the right code, and is refused
                // with 401 otherwise.
                service.Answer = (path, body) =>
                    path.EndsWith("/sign-in/code") ? (200, "{}")
                    : path.EndsWith("/murmur-ai") ? (200, "{\"text\":\"ok\"}")
                    : body.Contains("\"123456\"") ? (200, "{\"token\":\"t-1\",\"email\":\"sam@example.com\",\"name\":\"Sam\"}")
                    : (401, "{\"error\":\"bad-code\",\"message\":\"That code isn't right.\"}");

                await Account.SendCode("sam@example.com");
                Assert.Equal("sam@example.com", service.Json("/api/sign-in/code", "email"));

                // A wrong code must throw with the service's own message and leave the account
                // signed out.
                var wrong = await Assert.ThrowsAsync<FriendlyException>(() => Account.Verify("sam@example.com", "000000"));
                Assert.Equal("That code isn't right.", wrong.Message);
                Assert.False(Account.IsSignedIn);

                Assert.Equal("Sam", await Account.Verify("sam@example.com", "123456"));
                Assert.True(Account.IsSignedIn);
                Assert.Equal("sam@example.com", Account.Email);

                // Every later call carries the token; signing out drops it.
                await Api.Generate("x", "y", 5);
                Assert.Equal("Bearer t-1", service.Asked.Last().Authorization);
                Account.SignOut();
                Assert.False(Account.IsSignedIn);
                Assert.Null(Account.Email);
            }
        }

        [Fact]
        public void RefusalsCarryTheStatusAndTheServicesMessage()
        {
            // Each of these four statuses yields a FriendlyException carrying the status and the
            // body's error code and message.
            foreach (var status in new[] { 401, 402, 403, 429 })
            {
                var e = Account.Refusal(status, "{\"error\":\"nope\",\"message\":\"Told you so.\"}");
                Assert.Equal(status, e.Status);
                Assert.Equal("nope", e.Code);
                Assert.Equal("Told you so.", e.Message);
            }
            // On a 401 whose body is not JSON, the message falls back to one that mentions signing
            // in.
            Assert.Contains("sign in", Account.Refusal(401, "not json").Message);
            // For 500 and 200, Refusal returns null instead of an exception.
            Assert.Null(Account.Refusal(500, "{\"message\":\"x\"}"));
            Assert.Null(Account.Refusal(200, "{}"));
        }

        [Fact]
        public async Task GenerateEndsEveryFailureInAMessageAUserCanActOn()
        {
            using (var service = new FakeService())
            {
                service.Answer = (path, body) => (200, "{\"text\":\"Done.\"}");
                // Generate posts instructions and input as JSON to /api/murmur-ai and returns the
                // reply's text.
                Assert.Equal("Done.", await Api.Generate("Tidy it.", "words", 5));
                Assert.Equal("Tidy it.", service.Json("/api/murmur-ai", "instructions"));
                Assert.Equal("words", service.Json("/api/murmur-ai", "input"));

                service.Answer = (path, body) => (401, "{\"error\":\"signed-out\",\"message\":\"Sign in again.\"}");
                Assert.Equal(401, (await Assert.ThrowsAsync<FriendlyException>(() => Api.Generate("a", "b", 5))).Status);

                service.Answer = (path, body) => (500, "oops");
                // A 500 is not one of the refusal statuses, yet it still ends in a
                // FriendlyException, with a message naming the status.
                Assert.Contains("error 500", (await Assert.ThrowsAsync<FriendlyException>(() => Api.Generate("a", "b", 5))).Message);

                service.Answer = (path, body) => (200, "{\"text\":\"late\"}");
                // The server waits 3 seconds against a 0.5 second limit. The call must fail with
                // "too long" in under 2.5 seconds, so it gives up on its own rather than waiting
                // for the reply.
                service.DelayMs = 3000;
                var started = DateTime.UtcNow;
                Assert.Contains("too long", (await Assert.ThrowsAsync<FriendlyException>(() => Api.Generate("a", "b", 0.5))).Message);
                Assert.True((DateTime.UtcNow - started).TotalSeconds < 2.5);
            }
            // Disposing at once leaves Settings.Server pointing at a closed port, so the next
            // Generate cannot connect and must say so.
            using (var gone = new FakeService()) { }
            Assert.Contains("reach", (await Assert.ThrowsAsync<FriendlyException>(() => Api.Generate("a", "b", 5))).Message);
        }

        [Fact]
        public async Task TranscribeSendsOneDictationAsAFormAndReadsTheText()
        {
            using (var service = new FakeService())
            {
                service.Answer = (path, body) => (200, "{\"text\":\"hello world\",\"words\":[]}");
                // Bytes 0 to 255 repeated, so every byte value is in the upload and a text
                // re-encoding of the file part would make the comparison fail.
                var pcm = Enumerable.Range(0, 3200).Select(i => (byte)i).ToArray();
                Assert.Equal("hello world", await Api.Transcribe(pcm, true));

                var sent = service.Asked.Last(a => a.Path == "/api/murmur-stt").Body;
                // ISO-8859-1 maps each byte to one character, so character indices in form equal
                // byte offsets in sent; the index taken from form is then used on sent.
                var form = Encoding.GetEncoding("ISO-8859-1").GetString(sent);
                Assert.Contains("name=\"no_verbatim\"\r\n\r\ntrue\r\n", form);
                Assert.Contains("name=\"diarize\"\r\n\r\nfalse\r\n", form);
                // The file content starts after the blank line that follows the name="file" part
                // header.
                var file = form.IndexOf("\r\n\r\n", form.IndexOf("name=\"file\"")) + 4;
                Assert.Equal(pcm, sent.Skip(file).Take(pcm.Length).ToArray());
                // The PCM must be followed directly by CRLF and the next boundary, with nothing
                // added.
                Assert.StartsWith("\r\n--Boundary-", form.Substring(file + pcm.Length));

                await Api.Transcribe(pcm, false);
                // Only the first 2000 bytes are decoded, which is enough to reach the no_verbatim
                // field.
                Assert.Contains("name=\"no_verbatim\"\r\n\r\nfalse\r\n", Encoding.UTF8.GetString(service.Asked.Last().Body.Take(2000).ToArray()));
            }
        }

        [Fact]
        public async Task AnUpdateIsOnlyANewerVersion()
        {
            using (var service = new FakeService())
            {
                service.Answer = (path, body) => (200, "{\"version\":\"9.9.9\",\"url\":\"https://example.com/get\"}");
                // A newer version is returned with its download URL; versions 1.0.0 and 0.9.12 and
                // a 500 answer all give null.
                var found = await Updates.Check();
                Assert.Equal("9.9.9", found.Version);
                Assert.Equal("https://example.com/get", found.Url);

                service.Answer = (path, body) => (200, "{\"version\":\"1.0.0\",\"url\":\"x\"}");
                Assert.Null(await Updates.Check());
                service.Answer = (path, body) => (200, "{\"version\":\"0.9.12\",\"url\":\"x\"}");
                Assert.Null(await Updates.Check());
                service.Answer = (path, body) => (500, "broken");
                Assert.Null(await Updates.Check());
            }
        }
    }
}
