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
	/// <summary>Write SNSR files</summary>
    public class SnsrFileWriter
    {
        private FileStream DataFile = null;

        /// <summary>Open a data file for read/write operation</summary>  
        /// <param name="FileName">File URI. Use forward slashes to deliniate folders.</param>  
        public void Open(string FileName)
        {
            // One writer holds at most one file; reopening closes the previous one first.
            if (DataFile != null)
                Close();

            try
            {
                // Append creates the file if missing and writes only at the end, so blocks already
                // in the file are kept.
                DataFile = new FileStream(FileName, FileMode.Append);
            }
            catch (Exception e)
            {
                throw new SnsrException("SnsrFileWriter.Open: Could not open file, {0}", e.Message);
            }
        }

        /// <summary>Close this data file</summary>  
        public void Close()
        {
            if (DataFile != null)
            {
                try
                {
                    // Errors from flushing or closing are reported after the file is released.
                    DataFile.Flush();
                    DataFile.Close();
                    DataFile.Dispose();
                    DataFile = null;
                }
                catch (Exception e)     
                {
                    try { DataFile.Dispose(); } catch (Exception) { }
                    DataFile = null;
                    throw new SnsrException("SnsrFileWriter.Close: Could not close file, {0}", e.Message);
                }
            }
        }

        /// <summary>Write a block to the file</summary>  
        /// <param name="Block">Input SnsrBlock</param>  
        /// <param name="Compress">Apply GZip's compression to the output</param> 
        public void WriteBlock(SnsrBlock Block, bool Compress)
        {
            if (DataFile == null)
                throw new SnsrException("SnsrFileWriter.WriteBlock: File not open");

            try
            {
                // Data is already compressed when Compress is set, so the length field below
                // counts compressed bytes.
                byte [] Data = EncodeDataSection(Block, Compress);

                byte [] Fullblock;
                using(MemoryStream mem = new MemoryStream())
                {
                    using(BinaryWriter bin = new BinaryWriter(mem))
                    {
                        // Written in this byte order so the reader's byte scan sees 0x534E7352 and
                        // its little-endian read sees 0x52734E53. Both values name these same four
                        // bytes.
                        bin.Write(new byte[] { 0x53,0x4E,0x73,0x52 }); //uint 32 "SNsR"
                        // The reader accepts only version 1 and encoding 1. With any other value,
                        // every block written here is skipped on reading.
                        bin.Write((ulong)1);                           //version (uint64)
                        bin.Write((uint)1);                            //Encoding (uint32)

                        //Size of the data section plus 8 bytes (compression flag)
                        ulong temp = (ulong) Data.Length;
                                          // Eight more bytes for the 64-bit compression flag
                                          // written next, so the length covers flag plus data
                                          // section. A 100-byte data section gives 108. The reader
                                          // then reads 24 + length + 20 bytes, which takes in the
                                          // final value and the MD5 footer.
                                          temp += 4 + 4;//Adding U64 compression flag
                        bin.Write(temp);

                        temp = 0;//zero for uncompressed
                        if(Compress) temp = 1;//1 for compressed block
                        // temp is ulong, so the flag takes 8 bytes. The reader tests only bit 0 at
                        // offset 24.
                        bin.Write(temp);

                        //Block data
                        bin.Write(Data);

                        // The reader requires this 1 directly before the MD5 and rejects the block
                        // otherwise.
                        bin.Write((uint)1);//Final value
                    }
                    Fullblock = mem.ToArray();
                }

                //Compute the MD5 hash of the data
                MD5 Hasher = new MD5CryptoServiceProvider();
                // The hash covers everything from the cookie through the final value and is
                // appended after it. The reader recomputes it over all but the last 16 bytes and
                // drops the block on a mismatch.
                byte[] MD5Hash = Hasher.ComputeHash(Fullblock);

                //Write block to the file
                DataFile.Write(Fullblock, 0, Fullblock.Length);
                DataFile.Write(MD5Hash,   0, MD5Hash.Length);
                // Flushed per block so each block reaches the file before the call returns. A
                // partial block left at the end fails the reader's checks and is passed over.
                DataFile.Flush();
            }
            catch (SnsrException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                // Other failures are wrapped with their message. A failure during DataFile.Write
                // can leave part of a block in the file.
                throw new SnsrException("SnsrFileWriter.WriteBlock: Could not write data block, {0}", e.Message);
            }
        }

        /// <summary>Encode the data section (does not include ANY footers)</summary>  
        /// <param name="Block">Input SnsrBlock</param>  
        private byte[] EncodeDataSection(SnsrBlock Block, bool Compress)
        {
            // Layout: u32 channel count, then u32 block metadata length and bytes. Each channel
            // follows as u32 name length and name, u64 encoding code, i64 ticks, double sample
            // rate, u32 metadata length and bytes, u64 data byte count and samples. The reader
            // decodes in this exact order.
            byte[] DataSection;
            using (MemoryStream mem = new MemoryStream(1000000))
            {
                using(BinaryWriter bin = new BinaryWriter(mem))
                {
                    //Number of channels
                    bin.Write((UInt32)Block.Channels.Count);

                    //Meta data 
                    byte[] MDEncoded = EncodeMetaData(Block.MetaData);
                    bin.Write((UInt32)MDEncoded.Length);
                    // Empty metadata is stored as a zero length with no bytes.
                    if(MDEncoded.Length > 0) bin.Write(MDEncoded);

                    //Each channel
                    foreach(SnsrChannel chan in Block.Channels)
                    {
                        UTF8Encoding enc = new UTF8Encoding();
                        byte[] name = enc.GetBytes(chan.Name);
                        bin.Write((UInt32)name.Length);
                        if(name.Length > 0) bin.Write(name);

                        //Encoding type (UInt64)
                        if(chan.Encoding == SnsrChannel.enEncoding.SnsrSingle)
                            bin.Write((UInt64)1);
                        else
                            bin.Write((UInt64)0);//Double

                        // Only the ticks are stored, not the DateTime Kind. The reader marks every
                        // time stamp as UTC.
                        bin.Write(chan.TimeStamp.Ticks);
                        bin.Write(chan.SampleRate);

                        MDEncoded = EncodeMetaData(chan.MetaData);
                        bin.Write((UInt32)MDEncoded.Length);
                        if(MDEncoded.Length > 0) bin.Write(MDEncoded);

                        UInt64 DataLength;

                        if(chan.Encoding == SnsrChannel.enEncoding.SnsrSingle)
                            DataLength = 4;
                        else
                            DataLength = 8;

                        // A byte count, not a sample count: 250 single-precision samples give
                        // 1000.
                        DataLength *= (ulong)chan.Data.Count;
                        bin.Write(DataLength); //Length of data in bytes

                        if(chan.Encoding == SnsrChannel.enEncoding.SnsrSingle)
                        {
                            foreach(double d in chan.Data)
                            {
                                // Narrowing to float keeps about 7 significant digits. Magnitudes
                                // beyond float range become infinity.
                                bin.Write((float) d);
                            }
                        }
                        else
                        {
                            foreach(double d in chan.Data)
                            {
                                bin.Write(d);
                            }
                        }
                    }
                }
                DataSection = mem.ToArray();
            }
            
            //Return the final encoded data section
            if(Compress)//Use compression
                return CompressData_SharpZipLib(DataSection);
            else
                return DataSection;
        }

        /// <summary>
        /// Encodes one character at a time so a multi-byte character is never split. A string that
        /// fits is returned without padding.
        /// </summary>
        private byte[] EncodeUTF8_Fixed(string InStr, int Length)
        {
            UTF8Encoding enc = new UTF8Encoding();

            byte[] Output;
            using(MemoryStream mem = new MemoryStream())
            {
                char[] chars = InStr.ToCharArray();
                int bytesWritten = 0;

                for(int i=0; i<chars.Length; i++)
                {
                    byte[] b = enc.GetBytes(chars, i, 1);

                    if(bytesWritten + b.Length > Length)
                    {
                        //The next character won't fit. Fill-out the remaining bytes and break
                        int NZeros = Length-bytesWritten;
                        // Zero-fills up to exactly Length. With "abcd€" and Length 5, "abcd" is
                        // kept plus one zero byte, since € needs 3 bytes.
                        mem.Write(new byte[NZeros], 0, NZeros);
                        break;
                    }
                    else
                    {
                        //This character fits, continue writing
                        mem.Write(b, 0, b.Length);
                        bytesWritten += b.Length;
                    }
                }
                Output = mem.ToArray();
            }
            return Output;
        }


        /// <summary>Encode meta data dictionaries as a list of key=value lines</summary>  
        /// <param name="MetaData">Input dictionary</param>  
        private byte[] EncodeMetaData(Dictionary<string, string> MetaData)
        {
            if(MetaData.Count == 0)
                return new byte[ 0 ];

            StringBuilder Output = new StringBuilder();
            foreach(KeyValuePair<string, string> kvp in MetaData)
            {
                // Newlines are replaced because the reader takes one pair per line. The reader
                // splits each line at every '=' and keeps it only when two non-empty pieces
                // result, so an empty value or a '=' inside a key or value can be lost.
                // Surrounding whitespace is trimmed on reading.
                string key = kvp.Key.Replace("\n", " ");    //Clean new-lines, enforce every key on its own line
                string value = kvp.Value.Replace("\n", " ");

                Output.AppendFormat("{0}={1}\n", key, value);
            }

            UTF8Encoding enc = new UTF8Encoding();
            return enc.GetBytes(Output.ToString());
        }

        private byte[] CompressData_SharpZipLib(byte[] Data)
        {
            byte[] CompressedData;
            using(MemoryStream mem = new MemoryStream(1000000))
            {
                using(GZipOutputStream gz = new GZipOutputStream(mem))
                {
                    gz.Write(Data, 0, Data.Length);
                }
                // Taken only after the gzip stream is disposed, which writes the gzip trailer. A
                // closed MemoryStream still returns its bytes.
                CompressedData = mem.ToArray();
            }
            return CompressedData;
        }

    }
}
