// Stand-in for the LZMA SDK's managed decoder (not served by NuGet): the two calls that
// LiteInstallation.Verify and LiteNativeEngineDeployment make, handed on to SharpCompress's
// LZMA stream.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public class Decoder
    {
        byte[] properties;
        public void SetDecoderProperties(byte[] properties)
        {
            if (properties == null || properties.Length < 5) throw new ArgumentException("LZMA properties need 5 bytes.", "properties");
            this.properties = (byte[])properties.Clone();
        }

        /// <summary>Decodes outSize bytes (or up to the end mark when it is -1); progress is not reported.</summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, object progress)
        {
            if (properties == null) throw new InvalidOperationException("SetDecoderProperties must come first.");
            // Not disposed: that would close inStream, which belongs to the caller.
            LzmaStream.Create(properties, inStream, inSize, outSize, false).CopyTo(outStream);
        }
    }
}
