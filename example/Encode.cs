/*
 * Reads a WAV file, copies everything after its 44-byte header into unmanaged memory as 16-bit
 * samples, encodes it to MP3 with a seek table, and prints the remaining headroom in dB.
 */
#:project ../src
using System.Runtime.InteropServices;

byte[] wav = File.ReadAllBytes(args[0]);
unsafe
{
    audWaveData* wave = (audWaveData*)Marshal.AllocHGlobal(sizeof(audWaveData));
    wave->sampleRate = BitConverter.ToUInt32(wav, 24);
    // Each sample takes two bytes, so an 88244-byte file gives 44100 samples.
    wave->numSamples = (uint)(wav.Length - 44) / 2;
    wave->pData = (short*)Marshal.AllocHGlobal(wav.Length - 44);
    Marshal.Copy(wav, 44, (nint)wave->pData, wav.Length - 44);
    using (MP3Encoder encoder = new MP3Encoder(wave, args[1], args[2], args[3]))
    {
        encoder.Encode();
        Console.WriteLine(encoder.GetPostEncodeHeadroom() + " dB");
    }
}
