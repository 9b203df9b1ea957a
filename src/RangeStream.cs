/*
 * Exposes a byte range of another stream as a read-only stream whose positions start at zero. The
 * constructor seeks the base stream to the range start. Read caps each request by bytesRemaining,
 * Position maps to base-stream offsets, and Seek goes through Position, so both refresh the
 * remaining count.
 */
using System;
using System.IO;

sealed class RangeStream:Stream {
	private long rangeStart;
	private long consumed;
	private long rangeLength;
	private long bytesRemaining;
	private Stream stream;

	/// <summary>
	/// end is inclusive. Example: start 0 and end 99 give a length of 100 bytes; the base stream is
	/// positioned at start here, and Position counts from it.
	/// </summary>
	public RangeStream(Stream stream, long start, long end) {
		stream.Seek(start, SeekOrigin.Begin);
		SetRangeStart(start);
		long size = end - start + 1; // it is 0 indexed, but it is a size
		SetRangeLength(size);
		SetBytesRemaining(size);
		SetBaseStream(stream);
	}

	public long GetRangeStart() {
		return rangeStart;
	}

	public void SetRangeStart(long value) {
		rangeStart = value;
	}

	public long GetConsumed() {
		return consumed;
	}

	public void SetConsumed(long value) {
		consumed = value;
	}

	public long GetRangeLength() {
		return rangeLength;
	}

	public void SetRangeLength(long value) {
		rangeLength = value;
	}

	public long GetBytesRemaining() {
		return bytesRemaining;
	}

	public void SetBytesRemaining(long value) {
		bytesRemaining = value;
	}

	public Stream GetBaseStream() {
		return stream;
	}

	public void SetBaseStream(Stream value) {
		stream = value;
	}

	// Stream members
	public override bool CanRead {
		get {
			return GetBaseStream().CanRead;
		}
	}

	public override bool CanSeek {
		get {
			return GetBaseStream().CanSeek;
		}
	}

	public override bool CanWrite {
		get {
			return false;
		}
	}

	public override void Flush() {
		GetBaseStream().Flush();
	}

	public override long Length {
		get {
			return GetRangeLength();
		}
	}

	public override long Position {
		get {
			return GetBaseStream().Position - GetRangeStart();
		}
		set {
			GetBaseStream().Position = GetRangeStart() + value;
			// Moving past the end leaves zero remaining, never a negative count. Example: length
			// 100, position 120 gives 0.
			SetBytesRemaining(Math.Max(0, GetRangeLength() - value));
		}
	}

	public override int Read(byte[] buffer, int offset, int count) {
		// Example: with 10 bytes left, a 4096-byte request reads at most 10. At zero, Read returns
		// 0, which marks the end of the range.
		if (count > GetBytesRemaining())
			count = (int)GetBytesRemaining();
		int actualRead = GetBaseStream().Read(buffer, offset, count);
		SetBytesRemaining(GetBytesRemaining() - actualRead);
		return actualRead;
	}

	public override long Seek(long offset, SeekOrigin origin) {
		// SeekOrigin.End counts from the range length, not from the base stream's length.
		Position = (origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? Position : Length) + offset;
		return Position;
	}

	public override void SetLength(long value) {
		throw new NotSupportedException();
	}

	public override void Write(byte[] buffer, int offset, int count) {
		throw new NotSupportedException();
	}
}
