using System;
using System.IO;

public class MP3Encoder : IDisposable
{
    unsafe private audWaveData* m_WaveData;
    private string m_DestinationMP3File;
    private string m_DestinationSeekFile;
    private string m_Platform;
    private float m_PostEncodeHeadroom;

    unsafe private void dt()
    {
        // pData must be freed before the struct that holds it.
        NativeModule.delete(m_WaveData->pData);
        NativeModule.delete(m_WaveData);
    }

    public float GetPostEncodeHeadroom()
    {
        return this.m_PostEncodeHeadroom;
    }

    unsafe private void SerialiseData(void* waveSampleDataOut, uint waveSampleDataOutLengthBytes, ushort* trimmedSeekTable, uint numFrames, uint samplesPerFrame)
    {
        uint i = 0;

        // FileMode.Create truncates an existing file, and a zero-length buffer still leaves an
        // empty file.
        FileStream destMp3FileStream = new FileStream(m_DestinationMP3File, FileMode.Create);
        BinaryWriter destMp3BinaryWriter = new BinaryWriter((Stream)destMp3FileStream);

        i = 0;
        if (i < waveSampleDataOutLengthBytes)
        {
            do
            {
                destMp3BinaryWriter.Write((byte)((byte*)waveSampleDataOut)[i]);
                i++;
            }
            while (i < waveSampleDataOutLengthBytes);
        }
        destMp3BinaryWriter.Flush();
        destMp3BinaryWriter.Close();
        destMp3FileStream.Close();

        FileStream destSeekTableFileStream = new FileStream(m_DestinationSeekFile, FileMode.Create);
        BinaryWriter destSeekTableBinaryWriter = new BinaryWriter((Stream)destSeekTableFileStream);

        i = 0;
        if (i < numFrames)
        {
            do
            {
                // One ushort per frame in the platform's byte order, so the file is 2 * numFrames
                // bytes.
                destSeekTableBinaryWriter.Write(audAssetBuilderCommon.PlatformSpecific.FixEndian(((ushort*)trimmedSeekTable)[i], m_Platform));
                i++;
            }
            while (i < numFrames);
        }
        destSeekTableBinaryWriter.Flush();
        destSeekTableBinaryWriter.Close();
        destSeekTableFileStream.Close();

        // The metadata path is the seek path upper-cased with "SEEKTABLE" swapped for "METADATA",
        // so "out/a_seektable.bin" becomes "OUT/A_METADATA.BIN". If the name has no "seektable" in
        // any case, the path only changes case, and on a case-insensitive file system this
        // overwrites the seek table.
        FileStream destSeekMetadataFileStream = new FileStream(m_DestinationSeekFile.ToUpper().Replace("SEEKTABLE", "METADATA"), FileMode.Create);
        BinaryWriter destSeekMetadataBinaryWriter = new BinaryWriter((Stream)destSeekMetadataFileStream);

        // Two uints in this order, 8 bytes in all: frame count, then samples per frame.
        destSeekMetadataBinaryWriter.Write(audAssetBuilderCommon.PlatformSpecific.FixEndian(numFrames, m_Platform));
        destSeekMetadataBinaryWriter.Write(audAssetBuilderCommon.PlatformSpecific.FixEndian(samplesPerFrame, m_Platform));
        destSeekMetadataBinaryWriter.Flush();
        destSeekMetadataBinaryWriter.Close();
        destSeekMetadataFileStream.Close();
    }

    #region IDisposable Members
    unsafe protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool t)
    {
        if (t)
        {
            NativeModule.delete(m_WaveData->pData);
            NativeModule.delete(m_WaveData);
        }
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
