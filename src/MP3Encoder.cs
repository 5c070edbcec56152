/*
 * Encodes mono 16-bit samples held in native memory to MP3 through the LAME library, then writes
 * three files: the MP3 stream, a table of per-frame byte sizes, and a metadata file holding the
 * frame count and samples per frame. The caller builds the encoder around a native wave-data
 * pointer and calls Encode. It may then read the measured headroom, and disposing the encoder
 * frees that native data. Encode works out each frame's size by walking the encoded bytes and
 * passes the stream and table to SerialiseData.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

public class MP3Encoder : IDisposable
{
    /// <summary>
    /// Native wave data taken at construction; Dispose deletes both it and its sample buffer.
    /// </summary>
    unsafe private audWaveData* m_WaveData;
    private string m_DestinationMP3File;
    private string m_DestinationSeekFile;
    private string m_Platform;
    /// <summary>
    /// Set by Encode; reads 0 until Encode has run.
    /// </summary>
    private float m_PostEncodeHeadroom;

    private const string LAME = "libmp3lame.so.0";
    [DllImport(LAME)] private static extern nint lame_init();
    [DllImport(LAME)] private static extern int lame_set_num_channels(nint gfp, int value);
    [DllImport(LAME)] private static extern int lame_set_in_samplerate(nint gfp, int value);
    [DllImport(LAME)] private static extern int lame_set_decode_on_the_fly(nint gfp, int value);
    [DllImport(LAME)] private static extern int lame_set_bWriteVbrTag(nint gfp, int value);
    [DllImport(LAME)] private static extern int lame_init_params(nint gfp);
    [DllImport(LAME)] unsafe private static extern int lame_encode_buffer(nint gfp, short* left, short* right, int numSamples, byte* mp3Buffer, int mp3BufferSize);
    [DllImport(LAME)] unsafe private static extern int lame_encode_flush(nint gfp, byte* mp3Buffer, int mp3BufferSize);
    [DllImport(LAME)] private static extern int lame_get_framesize(nint gfp);
    [DllImport(LAME)] private static extern int lame_get_brate(nint gfp);
    [DllImport(LAME)] private static extern int lame_get_out_samplerate(nint gfp);
    [DllImport(LAME)] private static extern float lame_get_PeakSample(nint gfp);
    [DllImport(LAME)] private static extern int lame_close(nint gfp);

    unsafe public MP3Encoder(audWaveData* waveData, string destinationMP3File, string destinationSeekFile, string platform)
    {
        m_WaveData = waveData;
        m_DestinationMP3File = destinationMP3File;
        m_DestinationSeekFile = destinationSeekFile;
        m_Platform = platform;
    }

    unsafe private void FreeWaveData()
    {
        // The sample buffer is freed first because its pointer is read through the struct that is
        // freed next.
        NativeModule.delete(m_WaveData->pData);
        NativeModule.delete(m_WaveData);
    }

    public float GetPostEncodeHeadroom()
    {
        return this.m_PostEncodeHeadroom;
    }

    unsafe public void Encode()
    {
        nint gfp = lame_init();
        lame_set_num_channels(gfp, 1);
        lame_set_in_samplerate(gfp, (int)m_WaveData->sampleRate);
        // Makes lame_get_PeakSample the decoded output's peak.
        lame_set_decode_on_the_fly(gfp, 1);
        lame_set_bWriteVbrTag(gfp, 0);
        lame_init_params(gfp);

        // Worst-case output bound of 1.25 bytes per sample plus 7200; for example, 44100 samples
        // give 55125 + 7200 = 62325 bytes.
        int bufferSize = (int)(m_WaveData->numSamples * 5 / 4 + 7200);
        uint samplesPerFrame = (uint)lame_get_framesize(gfp);
        // Each frame's size at constant bit rate, one byte more where padded.
        int frameBytes = (int)samplesPerFrame * 125 * lame_get_brate(gfp) / lame_get_out_samplerate(gfp);
        byte[] mp3Data = new byte[bufferSize];
        // The buffer size divided by the smallest frame size, plus one, bounds how many frames the
        // walk below can find.
        ushort[] seekTable = new ushort[bufferSize / frameBytes + 1];
        fixed (byte* mp3 = mp3Data)
        fixed (ushort* seek = seekTable)
        {
            // The same sample buffer is passed as both left and right, with one channel set above.
            int length = lame_encode_buffer(gfp, m_WaveData->pData, m_WaveData->pData, (int)m_WaveData->numSamples, mp3, bufferSize);
            // Flush writes the remaining frames straight after the encoded ones, into the space
            // still left in the buffer.
            length += lame_encode_flush(gfp, mp3 + length, bufferSize - length);
            // Headroom in dB between full scale and the decoded peak; a peak of 16384 gives 20 *
            // log10(2), about 6.02 dB.
            m_PostEncodeHeadroom = (float)(20 * Math.Log10(32768 / lame_get_PeakSample(gfp)));
            lame_close(gfp);

            uint numFrames = 0;
            // Each pass records the current frame's size, then moves the offset past that frame to
            // the next frame header.
            for (int offset = 0; offset < length; offset += seek[numFrames++])
            {
                // Bit 1 of the third header byte is the MPEG padding bit, which makes the frame
                // one byte longer.
                seek[numFrames] = (ushort)(frameBytes + ((mp3[offset + 2] >> 1) & 1));
            }
            SerialiseData(mp3, (uint)length, seek, numFrames, samplesPerFrame);
        }
    }

    unsafe private void SerialiseData(void* waveSampleDataOut, uint waveSampleDataOutLengthBytes, ushort* trimmedSeekTable, uint numFrames, uint samplesPerFrame)
    {
        uint i = 0;

        FileStream destMp3FileStream = new FileStream(m_DestinationMP3File, FileMode.Create);
        BinaryWriter destMp3BinaryWriter = new BinaryWriter(destMp3FileStream);

        i = 0;
        if (i < waveSampleDataOutLengthBytes)
        {
            do
            {
                // Bytes are copied one at a time from the pinned buffer.
                destMp3BinaryWriter.Write(((byte*)waveSampleDataOut)[i]);
                i++;
            }
            while (i < waveSampleDataOutLengthBytes);
        }
        destMp3BinaryWriter.Flush();
        destMp3BinaryWriter.Close();
        destMp3FileStream.Close();

        FileStream destSeekTableFileStream = new FileStream(m_DestinationSeekFile, FileMode.Create);
        BinaryWriter destSeekTableBinaryWriter = new BinaryWriter(destSeekTableFileStream);

        i = 0;
        if (i < numFrames)
        {
            do
            {
                // Each entry is written as 2 bytes, in the byte order that FixEndian gives for the
                // target platform.
                destSeekTableBinaryWriter.Write(audAssetBuilderCommon.PlatformSpecific.FixEndian(trimmedSeekTable[i], m_Platform));
                i++;
            }
            while (i < numFrames);
        }
        destSeekTableBinaryWriter.Flush();
        destSeekTableBinaryWriter.Close();
        destSeekTableFileStream.Close();

        // The path is the seek-table path uppercased with SEEKTABLE replaced by METADATA, so the
        // seek-table path must contain SEEKTABLE, in any case, for this to be a separate file.
        FileStream destSeekMetadataFileStream = new FileStream(m_DestinationSeekFile.ToUpper().Replace("SEEKTABLE", "METADATA"), FileMode.Create);
        BinaryWriter destSeekMetadataBinaryWriter = new BinaryWriter(destSeekMetadataFileStream);

        // Two 4-byte values are written: the frame count, then the samples per frame.
        destSeekMetadataBinaryWriter.Write(audAssetBuilderCommon.PlatformSpecific.FixEndian(numFrames, m_Platform));
        destSeekMetadataBinaryWriter.Write(audAssetBuilderCommon.PlatformSpecific.FixEndian(samplesPerFrame, m_Platform));
        destSeekMetadataBinaryWriter.Flush();
        destSeekMetadataBinaryWriter.Close();
        destSeekMetadataFileStream.Close();
    }

    #region IDisposable Members
    unsafe protected virtual void Dispose(bool disposing)
    {
        // Setting the pointer to null after deleting means a repeated call does nothing.
        if (disposing && m_WaveData != null)
        {
            NativeModule.delete(m_WaveData->pData);
            NativeModule.delete(m_WaveData);
            m_WaveData = null;
        }
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
