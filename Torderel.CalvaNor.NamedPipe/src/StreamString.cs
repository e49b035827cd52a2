using System;
using System.Text;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace Torderel.CalvaNor.NamedPipe;

/// <summary>
/// The StreamString class is used to wrap the communication stream with simple message encoding.
/// </summary>
/// <remarks>This allows to send and receive strings between a client and the server.</remarks>
/// <remarks>A message is of an abritrary length.</remarks>
public class StreamString(PipeStream ioStream)
{
    public async Task<string> ReadString()
    {
        // A message longer than 512 bytes is read in several chunks until IsMessageComplete is
        // true; a 1300 byte message takes three reads.
        var messageBytes = new byte[512];
        var message = new StringBuilder();
        // One decoder for the whole message keeps a multi-byte character that is split across
        // two 512 byte chunks.
        var decoder = Encoding.UTF8.GetDecoder();

        // A stream that cannot read yields an empty string instead of an error.
        if (ioStream.CanRead == false)
        {
            return message.ToString();
        }

        do
        {
            var count = await ioStream.ReadAsync(messageBytes, 0, messageBytes.Length);

            if (count > 0)
            {
                var chars = new char[decoder.GetCharCount(messageBytes, 0, count)];
                _ = message.Append(chars, 0, decoder.GetChars(messageBytes, 0, count, chars, 0));
                System.Array.Clear(messageBytes, 0, messageBytes.Length);
            }
            else
            {
                // Zero bytes means the other end closed the pipe; the read loop treats this as a
                // disconnect.
                throw new InvalidOperationException("disconnected");
            }
        }
        while (!ioStream.IsMessageComplete);

        return message.ToString();
    }

    public async Task WriteString(string message)
    {
        // One call sends one message, since the pipe is in message mode.
        var outBuffer = Encoding.UTF8.GetBytes(message);

        // A pipe that cannot write drops the message without error.
        if (ioStream.CanWrite)
        {
            await ioStream.WriteAsync(outBuffer, 0, outBuffer.Length);
            await ioStream.FlushAsync();
            // Blocks until the other end has read everything, so a peer that stops reading also
            // stalls the sender.
            ioStream.WaitForPipeDrain();
        }
    }

    public void Dispose()
    {
    }
}
