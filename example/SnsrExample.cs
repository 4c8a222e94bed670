/*
 * Builds one block of two 100 Hz channels, a 5 Hz sine and a ramp from 0 to 0.99, and writes it to
 * the file. It then reopens the file and prints each block it reads back, numbered from 1.
 */
using System;
using Dormelia.Utils;

namespace Example
{
    /// <summary>Appends one compressed block to an SNSR file, then prints every block in it.</summary>
    static class SnsrExample
    {
        public static void Run(string file)
        {
            SnsrBlock block = new SnsrBlock();
            block.MetaData["Source"] = "Example";
            SnsrChannel sine = new SnsrChannel("Sine") { SampleRate = 100, TimeStamp = DateTime.UtcNow };
            sine.MetaData["Units"] = "V";
            // Shares the sine's timestamp so both channels start together; only this channel sets
            // an encoding.
            SnsrChannel ramp = new SnsrChannel("Ramp") { SampleRate = 100, TimeStamp = sine.TimeStamp, Encoding = SnsrChannel.enEncoding.SnsrSingle };
            ramp.MetaData["Units"] = "s";
            for (int i = 0; i < 100; i++)
            {
                // Five cycles over 100 samples: at i = 5 the angle is pi/2, so the value is 1.
                sine.Data.Add(Math.Sin(2 * Math.PI * 5 * i / 100.0));
                ramp.Data.Add(i / 100.0);
            }
            block.Channels.Add(sine);
            block.Channels.Add(ramp);

            SnsrFileWriter writer = new SnsrFileWriter();
            writer.Open(file);
            writer.WriteBlock(block, true);
            writer.Close();

            SnsrFileReader reader = new SnsrFileReader();
            reader.Open(file);
            int n = 1;
            for (SnsrBlock b = reader.ReadBlock(); b != null; b = reader.ReadBlock())
                Console.WriteLine("Block {0}:\n{1}", n++, b);
            reader.Close();
        }
    }
}
