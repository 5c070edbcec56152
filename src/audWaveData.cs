/// <summary>
/// Unmanaged buffer of 16-bit samples, with its sample count and rate.
/// </summary>
unsafe public struct audWaveData
{
    public short* pData;
    public uint numSamples;
    public uint sampleRate;
}
