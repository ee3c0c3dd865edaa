// Stand-in for the LZMA SDK's decoder: hands the stream on to SharpCompress's LZMA decoder.
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip
{
    public interface ICodeProgress
    {
    }
}

namespace SevenZip.Compression.LZMA
{
    public class Decoder
    {
        byte[] m_properties;

        public void SetDecoderProperties(byte[] properties)
        {
            m_properties = properties;
        }

        /// <summary>Decodes from the input's position; an outSize of -1 reads up to the end marker.</summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            using (LzmaStream lzma = new LzmaStream(m_properties, inStream, -1, outSize))
            {
                lzma.CopyTo(outStream);
            }
        }
    }
}
