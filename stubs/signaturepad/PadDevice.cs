// Stand-in for the signature pad and its device library (a device, absent here), with only the
// calls SignaturePadService makes. When the signing screen is shown, a signer "signs" a moment
// later: the pad draws a signature stroke and hands it back as a PNG image.
using System.IO.Compression;

namespace SignaturePad;

public class SignatureEventArgs : EventArgs
{
    public byte[] PngImage { get; init; }
}

public class PadDevice
{
    public static readonly TimeSpan SigningTime = TimeSpan.FromSeconds(1);
    private const int Width = 400, Height = 150;

    /// <summary>Raised when the signer confirms the signature on the pad.</summary>
    public event EventHandler<SignatureEventArgs> SignatureConfirmed;

    public void ShowSigningScreen(string prompt)
    {
        Console.WriteLine($"signature pad: {prompt}");
        Task.Delay(SigningTime).ContinueWith(_ =>
            SignatureConfirmed?.Invoke(this, new SignatureEventArgs { PngImage = DrawSignature() }));
    }

    /// <summary>A dark stroke on white, as an 8-bit greyscale PNG.</summary>
    private static byte[] DrawSignature()
    {
        var pixels = new byte[Height, Width];
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
                pixels[y, x] = 255;
        var seed = Random.Shared.NextDouble() * Math.PI;
        for (var x = 20; x < Width - 20; x++)
        {
            var y = (int)(Height / 2 + 40 * Math.Sin(x / 25.0 + seed) * Math.Cos(x / 70.0));
            for (var dy = -2; dy <= 2; dy++)
                pixels[Math.Clamp(y + dy, 0, Height - 1), x] = 20;
        }

        var raw = new MemoryStream();
        using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, true))
            for (var y = 0; y < Height; y++)
            {
                zlib.WriteByte(0);
                for (var x = 0; x < Width; x++)
                    zlib.WriteByte(pixels[y, x]);
            }

        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        BigEndian(header, 0, Width);
        BigEndian(header, 4, Height);
        header[8] = 8; // bit depth; colour type 0 (greyscale), default compression, filter, no interlace
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var number = new byte[4];
        BigEndian(number, 0, data.Length);
        png.Write(number);
        png.Write(body);
        BigEndian(number, 0, (int)Crc32(body));
        png.Write(number);
    }

    private static void BigEndian(byte[] target, int offset, int value)
    {
        for (var i = 0; i < 4; i++)
            target[offset + i] = (byte)(value >> (24 - 8 * i));
    }

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
