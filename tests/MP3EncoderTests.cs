/*
 * Tests byte-order swapping and a full encode of one second of a 440 Hz sine, checking headroom,
 * the metadata file and that the seek table's 16-bit entries step exactly through the MP3 frames.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using audAssetBuilderCommon;
using Xunit;

public class MP3EncoderTests
{
    [Fact]
    public void FixEndianSwapsBytesForBigEndianPlatforms()
    {
        // 0x1234 becomes 0x3412 because its two bytes trade places.
        Assert.Equal((ushort)0x3412, PlatformSpecific.FixEndian((ushort)0x1234, "PS3"));
        Assert.Equal(0x78563412u, PlatformSpecific.FixEndian(0x12345678u, "XBOX360"));
    }

    [Fact]
    unsafe public void EncodeWritesFramesSeekTableMetadataAndHeadroom()
    {
        audWaveData* wave = (audWaveData*)Marshal.AllocHGlobal(sizeof(audWaveData));
        wave->numSamples = 44100;
        wave->sampleRate = 44100;
        wave->pData = (short*)Marshal.AllocHGlobal(88200);
        for (int i = 0; i < 44100; i++)
        {
            // Amplitude 16384 is half of full scale (32768), so the peak sits about 6 dB below
            // clipping, matching the 5.5 to 6.5 range checked below.
            wave->pData[i] = (short)(16384 * Math.Sin(2 * Math.PI * 440 * i / 44100));
        }
        using (MP3Encoder encoder = new MP3Encoder(wave, "t.mp3", "t_seektable.bin", "PC"))
        {
            encoder.Encode();
            Assert.InRange(encoder.GetPostEncodeHeadroom(), 5.5f, 6.5f);
            encoder.Dispose();
        }

        byte[] mp3 = File.ReadAllBytes("t.mp3");
        byte[] seek = File.ReadAllBytes("t_seektable.bin");
        byte[] metadata = File.ReadAllBytes("T_METADATA.BIN");
        Assert.Equal(1152u, BitConverter.ToUInt32(metadata, 4));
        // The first metadata word times two equals the seek table length, so each entry is a
        // two-byte frame size.
        Assert.Equal(BitConverter.ToUInt32(metadata, 0) * 2, (uint)seek.Length);
        int offset = 0;
        for (int i = 0; i < seek.Length; i += 2)
        {
            // Each summed offset must land on 0xFF, the first byte of an MP3 frame sync.
            Assert.Equal(0xFF, mp3[offset]);
            offset += BitConverter.ToUInt16(seek, i);
        }
        // The frame sizes must add up to the whole file, leaving no bytes over.
        Assert.Equal(mp3.Length, offset);
    }
}
