using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;

//added for the SharpZipLib gzip library
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.GZip;

//-------------------------------------------------------------------
// Dormelia - Platform for Community Data Logging
//-------------------------------------------------------------------
// This program enables physical scientists and technically 
// literate hobbyists to build a distributed data collection and
// processing application. Dormelia is useful when your sensor array
// is measuring related events over a large geographic extent and
// a common time reference is required.
//-------------------------------------------------------------------

namespace Dormelia.Utils
{
	/// <summary>Read information from SNSR file</summary>
    public class SnsrFileReader
    {
        private FileStream DataFile = null;

        /// <summary>Open a data file for reading</summary>  
        /// <param name="FileName">File URI. Use forward slashes to deliniate folders.</param>  
        public void Open(string FileName)
        {
            if (DataFile != null)
                Close();

            try
            {
                // The file must already exist. It may be read-only or still open in a writer.
                DataFile = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception e)
            {
                throw new SnsrException("SnsrFileReader.Open: Could not open file, {0}", e.Message);
            }
        }

        /// <summary>Close this data file</summary>  
        public void Close()
        {
            if (DataFile != null)
            {
                try
                {
                    // Errors on close are ignored.
                    DataFile.Close();
                    DataFile.Dispose();
                    DataFile = null;
                }
                catch (Exception)     
                {
                }
            }
        }

        /// <summary>Read a block from the file</summary>  
        public SnsrBlock ReadBlock()
        {
            if (DataFile == null)
                throw new SnsrException("SnsrFileReader.ReadBlock: File not open.");

            try
            {
                // Each pass tries the next cookie. After a failed parse, the search resumes just
                // past that cookie. "SNsR" cannot overlap itself, so no cookie starting inside
                // those four bytes is missed. The result is null once no cookie remains.
                while(true)
                {
                    //Find the cookie
                    if(!FindCookie())
                        return null;

                    //Save position here
                    long BlockStart = DataFile.Position;

                    //Restore read to four bytes before
                    //cookie was found
                    DataFile.Position = BlockStart - 4;

                    //Try to parse this block
                    SnsrBlock tryBlock = TryParseBlock();
                    // A null parse means damaged data or a chance match, not an error.
                    if(tryBlock != null)
                        return tryBlock;

                    //Return to cookie position and continue
                    DataFile.Position = BlockStart;
                }
            }
            catch (Exception e)
            {
                // An exception while decoding a block that passed its checks ends the call instead
                // of resuming the search. A bad gzip stream or an out-of-range time stamp does
                // this.
                throw new SnsrException("SnsrFileReader.ReadBlock: Could not read data block, {0}", e.Message);
            }
        }

        /// <summary>Seek to the next file signature</summary>  
        /// <returns>True if signature found, otherwise false</returns> 
        private bool FindCookie()
        {
            //Read the first four bytes
            byte[] buffer = new byte[4];
            UInt32 value = 0;

            // Fewer than four bytes left means no further block can start.
            if(DataFile.Read(buffer, 0, buffer.Length) < 4 )
                return false;

            value += (UInt32)buffer[0] << 24;
            value += (UInt32)buffer[1] << 16;
            value += (UInt32)buffer[2] <<  8;
            value += (UInt32)buffer[3];

            // Bytes are shifted in as read, so 0x534e7352 is 'S','N','s','R' in file order. On
            // success the position is just past the cookie.
            while (value != 0x534e7352) //Cookie = 'S','N','s','R'
            {
                //Look quickly for our cookie value
                if (DataFile.Read(buffer, 0, 1) == 0)
                    return false;

                // Shifting the 32-bit value by 8 drops the oldest byte, giving a four-byte sliding
                // window.
                value <<= (8 - 0);
                value += (UInt32)buffer[0];
            }
            return true;
        }

        /// <summary>Parse file at current filepointer</summary>  
        private SnsrBlock TryParseBlock()
        {
            //For reverting to initial position if this block proves invalid
            long InitialPosition = DataFile.Position;

            //Guess length of this block and read quickly to make test MD5
            //Read first 24 bytes to determine block length
            byte[] samplebuffer = new byte[24];
            // The count is not checked. A short read means the file ends within these 24 bytes,
            // which always fails the full-block read below.
            DataFile.Read(samplebuffer, 0, samplebuffer.Length);

            //Ready for marshaling
            UInt64 blocklength = 0;
            using (MemoryStream sampleMem = new MemoryStream(samplebuffer))
            {
                using (BinaryReader bin = new BinaryReader(sampleMem))
                {
                    UInt32 cookie      = bin.ReadUInt32();
                    UInt64 version     = bin.ReadUInt64();
                    UInt32 newencoding = bin.ReadUInt32();

                    // Read little-endian here, so the same four bytes give 0x52734E53 rather than
                    // FindCookie's value.
                    if(cookie != 0x52734E53 /*'S','N','s','R'*/)          return null;
                    if(version != 1 || newencoding != 1)                  return null;
                    
                    blocklength = bin.ReadUInt64();
                    // The length is checked before allocating, so a garbage length after a chance
                    // match is dropped cheaply.
                    if(blocklength > Int32.MaxValue)                      return null;
                    // The position is now 24 past the block start. This check bounds only flag
                    // plus data; the 20 trailing bytes are caught by the full read check.
                    if((long)blocklength > (DataFile.Length - DataFile.Position)) return null;
                }
            }

            //The block appears valid. Move file position back
            //to initial position and Read the entire block
            DataFile.Position = InitialPosition;
            // 24 header bytes, blocklength (flag plus data section), 4 for the final value and 16
            // for the MD5. A 100-byte data section gives 24 + 108 + 20 = 152.
            byte[] blockdata  = new byte[24 + blocklength + 16 + 4];

            if(DataFile.Read(blockdata, 0, blockdata.Length) != blockdata.Length)
                return null;

            //Verify final unsigned int32 value of 1
            UInt32 finalnum = ExtractU32LE(blockdata, (blockdata.Length - 20));
            // The final value 1 sits just before the 16-byte MD5.
            if(finalnum != 1)
                return null;

            //Test MD5 footer
            MD5 Hasher = new MD5CryptoServiceProvider();
            // Hashes everything but the stored MD5, matching the writer.
            byte[] MD5HashCompute  = Hasher.ComputeHash(blockdata, 0, blockdata.Length - 16);
            for(int i=0; i<MD5HashCompute.Length; i++)
                if(MD5HashCompute[i] != blockdata[blockdata.Length - 16 + i])
                    return null;
                    
            //Ready to extract out the channels and the meta data
            //Skip the first 32 bytes of header data...
            //Check compression flag to see if we need to decompress first
            System.IO.MemoryStream mem;                    
            // The flag follows the 24-byte header; only bit 0 is tested.
            UInt64 blockflag = ExtractU64LE(blockdata, 24);
            // The data section starts at 32 (header plus flag) and is Length - 52 long (32 + 4
            // final + 16 MD5): 152 - 52 = 100.
            if((blockflag & 1) != 0)//Data section is compressed
                mem  = new MemoryStream(DecompressData(blockdata, 32, (blockdata.Length - 52)));
            else
                mem  = new MemoryStream(blockdata, 32, (blockdata.Length - 52));
            SnsrBlock NewBlock = new SnsrBlock();
            using(mem)
            using (BinaryReader bin = new BinaryReader(mem))
            {
                //Should contain data regardless of compression
                UInt32 NChannels = bin.ReadUInt32();
                UInt32 MetaDataLength = bin.ReadUInt32();

                //Grab the block meta data
                if(MetaDataLength != 0)
                {
                    // With a zero length the block keeps its own empty dictionary.
                    NewBlock.MetaData = DecodeMetaData( bin.ReadBytes((int)MetaDataLength));
                }

                for(int i=0; i<NChannels; i++)
                {
                    SnsrChannel chan = new SnsrChannel();

                    //Get this channel name
                    UInt32 ChanNameLength = bin.ReadUInt32();
                    if(ChanNameLength != 0)
                    {
                        UTF8Encoding enc = new UTF8Encoding();
                        chan.Name = enc.GetString(bin.ReadBytes((int)ChanNameLength));
                    }

                    //This channel's encoding
                    UInt64 Encoding = bin.ReadUInt64();
                    // An unknown code rejects the whole block even though its checksum matched,
                    // and ReadBlock skips it.
                    if(Encoding == 0) chan.Encoding = SnsrChannel.enEncoding.SnsrDouble;
                    else if(Encoding == 1) chan.Encoding = SnsrChannel.enEncoding.SnsrSingle;
                    else return null;   //Unrecognized encoding type

                    // Always marked UTC whatever was written. Ticks beyond DateTime's range throw.
                    chan.TimeStamp  = new DateTime((long)bin.ReadUInt64(), DateTimeKind.Utc);
                    chan.SampleRate = bin.ReadDouble();

                    UInt32 ChanMetaDataLength = bin.ReadUInt32();
                    if(ChanMetaDataLength != 0)
                    {
                        chan.MetaData = DecodeMetaData(bin.ReadBytes((int)ChanMetaDataLength));
                    }

                    UInt64 DataLength = bin.ReadUInt64();
                    int NSamples;

                    // Byte count to samples: 1000 bytes give 250 singles or 125 doubles.
                    if(chan.Encoding == SnsrChannel.enEncoding.SnsrSingle)
                            NSamples = (int)DataLength/4;
                    else
                            NSamples = (int)DataLength/8;

                    //Read the samples
                    for(int s=0; s<NSamples; s++)
                    {
                        if(chan.Encoding == SnsrChannel.enEncoding.SnsrSingle)
                        {
                            // Widening float to double is exact.
                            chan.Data.Add(bin.ReadSingle());
                        }
                        else
                        {
                            chan.Data.Add(bin.ReadDouble());
                        }
                    }

                    //Save this channel
                    NewBlock.Channels.Add(chan);
                }
            }
            return NewBlock;
        }

        private byte[] DecompressData(byte[] Data, int offset, int count)
        {
            byte[] UncompressedData;
            using(MemoryStream input  = new MemoryStream(Data, offset, count))
            using(MemoryStream output = new MemoryStream())
            {
                byte[] ZipBuffer = new byte[ 1000000 ];
                using (GZipInputStream gz = new GZipInputStream(input))
                {
                    // Decompresses in chunks of up to 1,000,000 bytes until the gzip stream
                    // returns 0.
                    while (true)
                    {
                        //Extract 1000000 byte blocks
                        int bytesRead = gz.Read(ZipBuffer, 0, ZipBuffer.Length);
                        //If count came back zero, we get out
                        if (bytesRead == 0) 
                            break; 
                        //Stream bytes from GZipInputStream to our local MemoryStream
                        output.Write(ZipBuffer, 0, bytesRead); 
                    }
                }
                //Stream the decompressed data out as a byte array
                UncompressedData = output.ToArray();
            }
            return UncompressedData;
        }

        private Dictionary<string,string> DecodeMetaData(byte[] Data)
        {
            UTF8Encoding enc = new UTF8Encoding();
            StringReader sr = new StringReader(enc.GetString(Data));

            Dictionary<string,string> MetaData = new Dictionary<string,string>();
            string line;
            // ReadLine splits on \n, \r or \r\n.
            while((line = sr.ReadLine()) != null)
            {
                //Skip blank line
                if(line.Trim() == "")
                    continue;

                //Line should follow <key>=<value> and be in UTF-8
                string[] Parts = SplitNTrim('=', line);

                // Lines without exactly two pieces are dropped, e.g. "k=" or "a=b=c".
                if(Parts.Length != 2)
                    continue;

                // On a duplicate key the first value is kept.
                if(MetaData.ContainsKey(Parts[0]))
                    continue;

                MetaData.Add(Parts[0], Parts[1]);
            }
            return MetaData;    //Successfully parsed meta data
        }

        private static string[] SplitNTrim(char split, string value)
        {
            // Empty pieces are removed before trimming, so "a==b" gives "a","b" while " =b" gives
            // "","b".
            string[] strings = value.Split(new char[] { split }, StringSplitOptions.RemoveEmptyEntries);
            for(int i = 0; i < strings.Length; i++)
                strings[i] = strings[i].Trim();
            return strings;
        }

        private static uint ExtractU32LE(byte[] Data, int index)
        {
            // Little-endian: the byte at index is least significant.
            return (UInt32)Data[index + 3] << 24 | (UInt32)Data[index + 2] << 16 | (UInt32)Data[index + 1] <<  8 | (UInt32)Data[index];
        }

        private static UInt64 ExtractU64LE(byte[] Data, int index)
        {
            // Used only for the compression flag.
            return (UInt64)Data[index + 7] << 56 |
                        (UInt64)Data[index + 6] << 48 |
                        (UInt64)Data[index + 5] << 40 |
                        (UInt64)Data[index + 4] << 32 |
                        (UInt64)Data[index + 3] << 24 |
                        (UInt64)Data[index + 2] << 16 |
                        (UInt64)Data[index + 1] << 8 |
                        (UInt64)Data[index];
        }
    }
}
