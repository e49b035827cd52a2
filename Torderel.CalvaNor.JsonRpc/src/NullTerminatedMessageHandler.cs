/*
 * Frames JSON-RPC messages on a pipe as UTF-16 big-endian JSON text, each followed by a two-byte
 * zero terminator. Write serializes into a reused byte sequence, checks for and drops the two-byte
 * BOM, then writes the text and the terminator. ReadCoreAsync buffers incoming bytes until
 * PositionOf finds a terminator that starts on a character boundary. It then deserializes the
 * bytes before that terminator and consumes both message and terminator.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Pipelines;
using System.Text;
using System.Threading;

using Microsoft;

using Nerdbank.Streams;

using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using StreamJsonRpc.Reflection;

using Task = System.Threading.Tasks.Task;
using ValueTask = System.Threading.Tasks.ValueTask;

namespace Torderel.CalvaNor.JsonRpc;

public class NullTerminatedMessageHandler : PipeMessageHandler
{
    /// <summary>
    /// Every character takes two bytes, so both the terminator and the alignment check in
    /// PositionOf work in two-byte units.
    /// </summary>
    private static readonly Encoding DefaultEncoding = Encoding.BigEndianUnicode;
    private readonly Sequence<byte> _contentSequenceBuilder = new(ArrayPool<byte>.Shared);
    /// <summary>
    /// GetBytes adds no preamble, so this holds just the two zero bytes that delimit frames.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _nullBytes = DefaultEncoding.GetBytes("\0");

    public NullTerminatedMessageHandler(IDuplexPipe pipe) : base(pipe, new JsonMessageFormatter(DefaultEncoding))
    {
    }

    public NullTerminatedMessageHandler(PipeWriter writer, PipeReader reader) : base(writer, reader, new JsonMessageFormatter(DefaultEncoding))
    {
    }

    public NullTerminatedMessageHandler(Stream writer, Stream reader) : base(writer, reader, new JsonMessageFormatter(DefaultEncoding))
    {
    }

    /// <summary>
    /// The cast holds because every constructor passes a JsonMessageFormatter.
    /// </summary>
    public IJsonRpcMessageTextFormatter Formatter => (IJsonRpcMessageTextFormatter)base.Formatter;

    /// <inheritdoc/>
    protected override void Write(JsonRpcMessage content, CancellationToken cancellationToken)
    {
        Assumes.NotNull(this.Writer);
        cancellationToken.ThrowIfCancellationRequested();
        this.Formatter.Serialize(this._contentSequenceBuilder, content);

        // Verify we have a proper BOM.
        if (!this.Formatter.Encoding.IsSingleByte)
        {
            var hasPreamble = false;
            var reader = new SequenceReader<byte>(this._contentSequenceBuilder);
            if (reader.Remaining >= 2
                && reader.TryPeek(0, out var first)
                && reader.TryPeek(1, out var second)
                && ((first == 0xFF && second == 0xFE) || (first == 0xFE && second == 0xFF)))
            {
                hasPreamble = true;
            }

            if (!hasPreamble)
            {
                throw new InvalidDataException("Expected serialized message to have BOM at the beginning.");
            }
        }

        // With the multi-byte default encoding, the check above ensures these two bytes are the
        // BOM, so the frame carries text without it.
        this._contentSequenceBuilder.AdvanceTo(this._contentSequenceBuilder.AsReadOnlySequence.GetPosition(2)); // remove the byte order marker
        (this.Formatter as IJsonRpcFormatterTracingCallbacks)?.OnSerializationComplete(content, this._contentSequenceBuilder);
        this.Writer.Write(this._contentSequenceBuilder);
        // Empties the shared builder so the next Write starts from an empty sequence.
        this._contentSequenceBuilder.Reset();

        this.Writer.Write(this._nullBytes.Span);
    }

    /// <summary>
    /// Returns the position of the first occurrence of value that starts on a character boundary,
    /// or null when there is none.
    /// </summary>
    public SequencePosition? PositionOf(ReadOnlySequence<byte> source, ReadOnlyMemory<byte> value)
    {
        var reader = new SequenceReader<byte>(source);
        while (reader.TryReadTo(out ReadOnlySequence<byte> readToSeq, value.Span))
        {
            // U+0100 followed by '"' is 01 00 00 22: zero bytes that span two characters.
            if ((reader.Consumed - value.Length) % value.Length == 0)
            {
                // readToSeq stops where the delimiter starts, so this position marks the end of
                // the message body.
                return readToSeq.End;
            }

            // Resumes the search one byte after the rejected match's start, so an aligned match
            // that overlaps it is still found.
            reader.Rewind(value.Length - 1);
        }

        return null;
    }

    protected override async ValueTask<JsonRpcMessage?> ReadCoreAsync(CancellationToken cancellationToken)
    {
        Assumes.NotNull(this.Reader);

        while (true)
        {
            var result = await this.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            // No buffered bytes and the writer is finished, so null signals that no more messages
            // will come.
            if (result is { Buffer.Length: 0, IsCompleted: true })
            {
                // We're totally done reading.
                return null;
            }

            var delimiterPosition = this.PositionOf(result.Buffer, this._nullBytes);
            if (delimiterPosition == null)
            {
                if (result.IsCompleted)
                {
                    // Bytes remain but the writer finished without a terminator, so the last
                    // message is incomplete.
                    throw new EndOfStreamException();
                }

                // Consumes nothing but marks everything examined, so the next ReadAsync waits for
                // more data instead of returning the same buffer.
                this.Reader.AdvanceTo(result.Buffer.Start, result.Buffer.End);
            }
            else
            {
                var sliced = result.Buffer.Slice(0, delimiterPosition.Value);
                try
                {
                    // An empty body, as from two terminators in a row, is skipped: the finally
                    // consumes the terminator and the loop reads on.
                    if (sliced.Length > 0)
                    {
                        return this.Formatter.Deserialize(sliced);
                    }
                }
                finally
                {
                    // Consumes the body and its terminator even when Deserialize throws, so the
                    // next read starts at the following frame.
                    this.Reader.AdvanceTo(result.Buffer.GetPosition(this._nullBytes.Length, delimiterPosition.Value));
                }
            }
        }
    }
}
