using System;
using System.IO;

// This is a C# implementation of the CRC32 algorithm
//
// Usage:
//
//     // Build a CRC32 helper
//     CRC32 crc32Helper = new CRC32();
//
//     // Compute the CRC for a buffer of bytes
//     uint crc = crc32Helper.GetCRC(new byte[]{0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39});
//
//     // Compute the CRC of a file
//     uint crc = crc32Helper.GetCRC(@"c:\autoexec.bat");
//

namespace ClassicService
{
    /// <summary>
    /// Table-driven CRC-32 using the standard polynomial in reflected (LSB-first) form. A fixed
    /// input always yields the same checksum, so values can be compared across runs.
    /// </summary>
    public class CRC32 {
	
	protected uint[] _crc32Table = null;
	
	/// <summary>
	/// Constructor
	/// Builds the _crc32Table used to compute crc checksums
	/// </summary>
	public CRC32()
	{
	    // Build the _crc32Table
	    uint ulPolynomial = 0x04c11db7;
	    _crc32Table = new uint[256];
	    for(int i = 0; i < 256; i++)
	    {
        // Each entry is built in the non-reflected form and then reflected. The byte index is
        // reflected into the top 8 bits, shifted through the polynomial 8 times, then all 32 bits
        // are reflected.
        _crc32Table[i] = SwapBits((uint)i, 8) << 24;
		for (int j = 0; j < 8; j++)
		    _crc32Table[i] = (_crc32Table[i] << 1) ^ ((_crc32Table[i] & (1 << 31))!=0?ulPolynomial:0);
        _crc32Table[i] = SwapBits(_crc32Table[i], 32);
	    }
	}

	/// <summary>
	/// Reflection is a requirement for the official CRC-32 standard.
	/// You can create CRCs without it, but they won't conform to the standard. 
	/// </summary>
        protected uint SwapBits(uint n, byte b)
        {
            uint results = 0;

            // Reverses the low b bits of n and drops any higher bits; e.g. SwapBits(1, 8) = 0x80.
            for (byte i = 1; i < b + 1; i++)
            {
                if ((n & 0x00000001) != 0x00000000)
                {
                    results |= (uint)(0x00000001 << (b - i));
                }
                n >>= 1;
            }

            return results;
        }

	/// <summary>
	/// Computes the CRC for a buffer of bytes.
	/// </summary>
	public uint GetCRC(byte[] buf)
	{
	    int nBuffSize = buf.Length;

	    byte chTmp = 0;
	    // The register starts at all ones and the result is XORed with all ones, so an empty
	    // buffer gives 0.
	    uint ulCRC = 0xffffffff;    

	    for(int i = 0; i < nBuffSize; i++)
	    {
			chTmp = (byte)(ulCRC ^ buf[i]);
			ulCRC = (ulCRC >> 8) ^ _crc32Table[chTmp];
	    }
        return (ulCRC ^ 0xffffffff);
	}
	
	
	/// <summary>
	/// Computes the CRC of a file.
	/// </summary>
	public uint GetCRC(FileStream fStream)
	{
	    int nBytesRead = 0;       

	    int i = 0;
	    byte chTmp = 0;
	    uint ulCRC = 0xFFFFFFFF;

	    byte[] buffer = new byte[16*1024];

	    // Rewinding makes the checksum cover the whole file wherever the stream was positioned.
	    // The stream must be seekable.
	    fStream.Seek(0, SeekOrigin.Begin);
	    do
	    {
		try
		{
		    nBytesRead = fStream.Read(buffer, 0, 16*1024);
		}
		catch(Exception e)
		{
		    throw e;
		}
		
		for (i = 0; i < nBytesRead; i++)
		{
		    // calculate the CRC
		    chTmp = (byte)( ulCRC ^ (byte)buffer[i]);
		    ulCRC = (ulCRC >> 8) ^ _crc32Table[chTmp];			
		}
	    }
	    while (nBytesRead > 0);
        return (ulCRC ^ 0xffffffff);
	}
	
	/// <summary>
	/// Computes the CRC of a file.
	/// </summary>
	public uint GetCRC(String strAbsolutePath)
	{
	    FileStream fs = null;

        string strPath;
        strPath = strAbsolutePath;
	
	    try
	    {
			// FileShare.ReadWrite lets the file be checksummed while other handles have it open
			// for writing.
			fs = new FileStream(strPath,FileMode.Open,FileAccess.Read,FileShare.ReadWrite,(16*1024));
	    }
	    catch(Exception e)
	    {
		throw e;		
	    }
	    // The finally block closes the stream even when reading throws.
	    try
	    {
		return GetCRC(fs);
	    }
	    finally
	    {
		fs.Close();
	    }
	}
	
    }
}
