/*
 * Buffers 16-bit PCM chunks pushed by one caller and hands them to a blocking Stream reader
 * through one fixed 64,000-byte ring guarded by a single lock. TryAppend writes at the tail and
 * Read drains from start; every change of state pulses waiting readers. Complete lets Read drain
 * what is left and then return 0, and Dispose empties and zeroes the ring and wakes any reader.
 * Only zero-distance seeks succeed, and Length reports the total cap, not the bytes received.
 */
using System;
using System.IO;
using System.Threading;

// Fixed-capacity PCM producer/consumer stream for live speech recognition. Appended chunks are copied
// into a ring buffer allocated once per recognition; the recognizer consumes from the same ring.
// PulseAll is used because one producer and one recognizer reader share the stream.
internal sealed class PcmInputStream : Stream
{
    /// <summary>
    /// At the 16 kHz 16-bit mono format the recognizer is given, which is 32,000 bytes per second,
    /// 3200 bytes is 100 ms, 64,000 buffered bytes is 2 s and the 576,000-byte total is 18 s.
    /// </summary>
    internal const int MaxChunkBytes = 3200;
    internal const int MaxBufferedBytes = 64 * 1000;
    internal const int MaxTotalBytes = 576000;
    private readonly object gate = new object();
    private readonly byte[] ring = new byte[MaxBufferedBytes];
    private int start, buffered, produced;
    private long consumed;
    private bool completed, disposed;

    internal bool TryAppend(byte[] block)
    {
        // Odd lengths are refused so that every stored chunk stays aligned to whole 16-bit
        // samples.
        if (block == null || block.Length == 0 || block.Length > MaxChunkBytes || block.Length % 2 != 0) return false;
        lock (gate)
        {
            // A chunk is refused whole, never split, when the ring lacks room or the total cap
            // would be passed.
            if (completed || disposed || block.Length > ring.Length - buffered ||
                block.Length > MaxTotalBytes - produced) return false;
            // Example: start 63,000 and buffered 500 give tail 63,500, so a 3200-byte block copies
            // 500 bytes to the ring's end and the remaining 2700 to index 0.
            int tail = (start + buffered) % ring.Length;
            int first = Math.Min(block.Length, ring.Length - tail);
            Buffer.BlockCopy(block, 0, ring, tail, first);
            Buffer.BlockCopy(block, first, ring, 0, block.Length - first);
            buffered += block.Length;
            produced += block.Length;
            Monitor.PulseAll(gate);
            return true;
        }
    }

    internal void Complete()
    {
        lock (gate) { completed = true; Monitor.PulseAll(gate); }
    }

    internal int BufferedBytes { get { lock (gate) return buffered; } }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (buffer == null) throw new ArgumentNullException("buffer");
        if (offset < 0 || count < 0 || offset > buffer.Length - count)
            throw new ArgumentOutOfRangeException("offset");
        if (count == 0) return 0;
        lock (gate)
        {
            int totalCopied = 0;
            // Read keeps waiting across chunk boundaries until count bytes are filled, and it
            // returns a shorter count only after Complete, once the ring is empty.
            for (; ; )
            {
                while (buffered == 0 && !completed && !disposed) Monitor.Wait(gate);
                // On dispose, the bytes already copied into the caller's buffer are wiped and 0 is
                // returned, so the reader sees end of stream.
                if (disposed) { Array.Clear(buffer, offset, totalCopied); return 0; }
                if (buffered == 0) return totalCopied;

                int copied = Math.Min(count - totalCopied, buffered);
                int first = Math.Min(copied, ring.Length - start);
                Buffer.BlockCopy(ring, start, buffer, offset + totalCopied, first);
                Buffer.BlockCopy(ring, 0, buffer, offset + totalCopied + first, copied - first);
                start = (start + copied) % ring.Length;
                buffered -= copied;
                consumed += copied;
                totalCopied += copied;
                if (totalCopied == count) return totalCopied;
            }
        }
    }
    public override long Length { get { return MaxTotalBytes; } }
    public override long Position
    {
        get { lock (gate) return consumed; }
        set { Seek(value, SeekOrigin.Begin); }
    }
    /// <summary>
    /// Only no-op seeks to the current position succeed, so callers that query or restore Position
    /// still work.
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin)
    {
        lock (gate)
        {
            if ((origin == SeekOrigin.Current && offset == 0) ||
                (origin == SeekOrigin.Begin && offset == consumed)) return consumed;
        }
        throw new NotSupportedException("Die laufende Audioaufnahme kann nicht zurückgespult werden.");
    }
    public override bool CanRead { get { lock (gate) return !disposed; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return false; } }
    public override void Flush() { }
    public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    public override void SetLength(long value) { throw new NotSupportedException(); }
    protected override void Dispose(bool disposing)
    {
        lock (gate) { disposed = completed = true; buffered = 0; Array.Clear(ring, 0, ring.Length); Monitor.PulseAll(gate); }
        base.Dispose(disposing);
    }
}
