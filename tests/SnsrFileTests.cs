/*
 * Round-trips two-channel blocks through SnsrFileWriter and SnsrFileReader, using a fresh temp
 * file per test. Write puts one block per flag, compressed or not, and ReadAll calls ReadBlock
 * until it returns null. The tests check order and contents, recovery from a damaged block and
 * from a file cut short, reading while a writer is open, and the errors for a missing file or an
 * unopened reader. Dispose deletes the file; File.Delete does nothing when the file does not
 * exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dormelia.Utils;
using Xunit;

namespace Dormelia.Tests
{
    public class SnsrFileTests : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), "snsr-" + Guid.NewGuid().ToString("N") + ".snsr");

        public void Dispose() { File.Delete(path); }

        /// <summary>
        /// Deterministic, so tests rebuild the expected block from the same tag; the tag goes into
        /// the block metadata and the first channel's name, and the ramp uses SnsrSingle encoding.
        /// </summary>
        private static SnsrBlock MakeBlock(string tag)
        {
            SnsrBlock block = new SnsrBlock();
            block.MetaData["Block"] = tag;
            SnsrChannel wave = new SnsrChannel("wave " + tag) { SampleRate = 100, TimeStamp = new DateTime(2020, 1, 2, 3, 4, 5) };
            wave.MetaData["Units"] = "g";
            SnsrChannel ramp = new SnsrChannel("ramp") { SampleRate = 50, TimeStamp = new DateTime(2021, 6, 7), Encoding = SnsrChannel.enEncoding.SnsrSingle };
            for (int i = 0; i < 64; i++)
            {
                wave.Data.Add(Math.Sin(i * 0.1));
                ramp.Data.Add(i * 0.1);
            }
            block.Channels.Add(wave);
            block.Channels.Add(ramp);
            return block;
        }

        private void Write(params bool[] compress)
        {
            SnsrFileWriter writer = new SnsrFileWriter();
            writer.Open(path);
            // Block i is tagged i and compressed when compress[i] is true.
            for (int i = 0; i < compress.Length; i++)
                writer.WriteBlock(MakeBlock(i.ToString()), compress[i]);
            writer.Close();
        }

        private List<SnsrBlock> ReadAll()
        {
            SnsrFileReader reader = new SnsrFileReader();
            reader.Open(path);
            List<SnsrBlock> blocks = new List<SnsrBlock>();
            // A null block ends the read, at the end of the file and after the last whole block of
            // a file cut short.
            for (SnsrBlock b = reader.ReadBlock(); b != null; b = reader.ReadBlock())
                blocks.Add(b);
            reader.Close();
            return blocks;
        }

        [Fact]
        public void CompressedAndPlainBlocksReadBackInOrder()
        {
            Write(true, false, true);
            List<SnsrBlock> blocks = ReadAll();
            Assert.Equal(3, blocks.Count);
            for (int b = 0; b < 3; b++)
            {
                SnsrBlock expected = MakeBlock(b.ToString()), actual = blocks[b];
                Assert.Equal(b.ToString(), actual.MetaData["Block"]);
                Assert.Equal(2, actual.Channels.Count);
                for (int c = 0; c < 2; c++)
                {
                    SnsrChannel e = expected.Channels[c], a = actual.Channels[c];
                    Assert.Equal(e.Name, a.Name);
                    Assert.Equal(e.SampleRate, a.SampleRate);
                    Assert.Equal(e.TimeStamp.Ticks, a.TimeStamp.Ticks);
                    Assert.Equal(e.Encoding, a.Encoding);
                    Assert.Equal(e.MetaData, a.MetaData);
                    // The SnsrSingle channel comes back at single precision, so its expected
                    // values are cast to float first; the other channel must match exactly.
                    for (int i = 0; i < e.Data.Count; i++)
                        Assert.Equal(c == 0 ? e.Data[i] : (float)e.Data[i], a.Data[i]);
                }
            }
        }

        [Fact]
        public void DamagedBlockIsSkipped()
        {
            Write(false, false);
            byte[] bytes = File.ReadAllBytes(path);
            bytes[200] ^= 0xFF;     // inside the first block's samples
            File.WriteAllBytes(path, bytes);
            List<SnsrBlock> blocks = ReadAll();
            // The damaged first block is dropped and reading carries on to the second.
            Assert.Single(blocks);
            Assert.Equal("1", blocks[0].MetaData["Block"]);
        }

        [Fact]
        public void FileCutShortReturnsCompleteBlocksThenNull()
        {
            Write(true, true);
            long whole = new FileInfo(path).Length;
            // Removes the last 30 bytes, cutting into the second block.
            using (FileStream f = new FileStream(path, FileMode.Open))
                f.SetLength(whole - 30);
            List<SnsrBlock> blocks = ReadAll();
            Assert.Single(blocks);
            Assert.Equal("0", blocks[0].MetaData["Block"]);
        }

        [Fact]
        public void FileAWriterStillHoldsOpenReads()
        {
            SnsrFileWriter writer = new SnsrFileWriter();
            writer.Open(path);
            writer.WriteBlock(MakeBlock("0"), true);
            // ReadAll runs while the writer still holds the file; finally closes the writer so
            // Dispose can delete it.
            try { Assert.Equal("0", Assert.Single(ReadAll()).MetaData["Block"]); }
            finally { writer.Close(); }
        }

        [Fact]
        public void MissingFileAndUnopenedReaderThrow()
        {
            // No file was written at path, so Open must fail; ReadBlock on a reader never opened
            // fails with the same exception type.
            Assert.Throws<SnsrException>(() => new SnsrFileReader().Open(path));
            Assert.Throws<SnsrException>(() => new SnsrFileReader().ReadBlock());
        }
    }
}
