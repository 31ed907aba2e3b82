/*
 * Tests the PCM ring stream and the personality text builders through their public calls.
 * Producers fill the stream with TryAppend and a reader drains it with a blocking Read. The tests
 * trace exact byte counts through wrap-around, the per-chunk and lifetime limits, Complete and
 * Dispose. The personality checks cover per-voice instructions and the choice of opening text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

public class RuleTests
{
    /// <summary>
    /// Each byte is i*7+seed truncated to a byte, so blocks with different seeds differ and a chunk
    /// placed wrongly after wrapping fails the content check.
    /// </summary>
    static byte[] Block(int length, int seed) { return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray(); }

    [Fact]
    public void PcmStreamWrapsAroundItsRing()
    {
        using (var stream = new PcmInputStream())
        {
            // 19 blocks of 3200 put 60800 bytes in the ring; the read below takes 60000 and leaves
            // the last 800 bytes of block 18.
            for (int i = 0; i < 19; i++) Assert.True(stream.TryAppend(Block(3200, i)));
            var buffer = new byte[60000];
            Assert.Equal(60000, stream.Read(buffer, 0, buffer.Length));
            // Start is now 60000 with 800 bytes left; the next 3200 bytes wrap to the front.
            Assert.True(stream.TryAppend(Block(1000, 100)));
            Assert.True(stream.TryAppend(Block(3200, 200)));
            stream.Complete();
            var rest = new byte[6000];
            // The 800 bytes left plus 1000 plus 3200 make 5000; after Complete the read returns
            // that short count instead of waiting for 6000.
            Assert.Equal(5000, stream.Read(rest, 0, rest.Length));
            Assert.Equal(Block(3200, 18).Skip(2400).Concat(Block(1000, 100)).Concat(Block(3200, 200)), rest.Take(5000));
            // Position counts every byte read: 60000 + 5000.
            Assert.Equal(65000, stream.Position);
        }
    }

    [Fact]
    public void PcmStreamRefusesWhatItCannotTake()
    {
        using (var stream = new PcmInputStream())
        {
            // An empty chunk, an odd-length chunk (3) and one over 3200 bytes (3202) are all
            // refused, even though the ring is still empty.
            Assert.False(stream.TryAppend(new byte[0]));
            Assert.False(stream.TryAppend(new byte[3]));
            Assert.False(stream.TryAppend(new byte[3202]));
            // 20 chunks of 3200 fill 64000 bytes, after which even 2 more bytes are refused.
            for (int i = 0; i < 20; i++) Assert.True(stream.TryAppend(new byte[3200]));
            Assert.False(stream.TryAppend(new byte[2]));
            var buffer = new byte[3200];
            int total = 64000;
            // Each pass frees 3200 bytes and adds 3200, so space never runs out; the loop stops
            // when the total appended reaches MaxTotalBytes.
            while (total < PcmInputStream.MaxTotalBytes)
            {
                stream.Read(buffer, 0, buffer.Length);
                Assert.True(stream.TryAppend(new byte[3200]));
                total += 3200;
            }
            stream.Read(buffer, 0, buffer.Length);
            // Space was freed just above, so this refusal comes from the lifetime cap alone.
            Assert.False(stream.TryAppend(new byte[2]));
            Assert.Throws<NotSupportedException>(() => stream.Seek(0, System.IO.SeekOrigin.Begin));
        }
        using (var stream = new PcmInputStream())
        {
            stream.Complete();
            Assert.False(stream.TryAppend(new byte[2]));
        }
    }

    [Fact]
    public void DisposingThePcmStreamWakesItsReader()
    {
        var stream = new PcmInputStream();
        Assert.True(stream.TryAppend(new byte[100]));
        var buffer = new byte[200];
        var read = Task.Run(() => stream.Read(buffer, 0, buffer.Length));
        // With 100 of 200 bytes buffered and no Complete, Read keeps waiting rather than returning
        // a partial count.
        Assert.False(read.Wait(200));
        stream.Dispose();
        Assert.True(read.Wait(5000));
        // Dispose releases the reader with 0, not with the 100 buffered bytes.
        Assert.Equal(0, read.Result);
    }

    [Fact]
    public void PersonalityPerVoiceAndOpening()
    {
        string nuri = Os1Personality.InstructionsFor("nuri"), flitz = Os1Personality.InstructionsFor("flitz");
        Assert.EndsWith("Du sprichst mit einer weiblichen Stimme. Dein selbst gewählter Gesprächsname steht im Profilfeld Systemname. Sprich " + Os1Personality.DeliveryFor("nuri") + ".", nuri);
        Assert.Contains("mit einer männlichen Stimme", flitz);
        Assert.Contains(Os1Personality.DeliveryFor("flitz"), flitz);
        Assert.Throws<ArgumentException>(() => Os1Personality.InstructionsFor("juni"));
        // Voice keys match case-sensitively, so "Nuri" throws like an unknown key.
        Assert.Throws<ArgumentException>(() => Os1Personality.InstructionsFor("Nuri"));
        Assert.StartsWith("Die Einrichtung ist gerade abgeschlossen", Os1Personality.Opening(true, true));
        // When the second flag is true, the first flag no longer changes the text.
        Assert.Equal(Os1Personality.Opening(true, true), Os1Personality.Opening(false, true));
        Assert.StartsWith("Eine vorab erzeugte Begrüßung", Os1Personality.Opening(true));
        Assert.StartsWith("Die Einrichtung ist bereits abgeschlossen", Os1Personality.Opening(false));
        // Both one-argument openings end with the same instructions, from "Beginne auf Deutsch"
        // onward.
        Assert.EndsWith(Os1Personality.Opening(false).Substring(Os1Personality.Opening(false).IndexOf("Beginne auf Deutsch", StringComparison.Ordinal)), Os1Personality.Opening(true));
    }
}
