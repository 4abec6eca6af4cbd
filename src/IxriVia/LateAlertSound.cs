namespace IxriVia;

// One gentle three-note motif, synthesized so there is no committed binary asset.
internal static class LateAlertSound
{
    internal static Stream Create()
    {
        const int rate = 16000;
        double[] notes = [440, 440, 329.63, 440, 440, 329.63];
        // Each note is 5120 samples at 16000 Hz, or 0.32 s. Six notes give 30720 samples, which is
        // 61440 data bytes at two bytes each.
        var frames = 5120 * notes.Length;
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, true)) {
            // Valid mono PCM lasting about 1.9 seconds; SoundPlayer owns and disposes the stream.
            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + frames * 2);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
            writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data")); writer.Write(frames * 2);
            foreach (var freq in notes) for (var n = 0; n < 5120; n++) {
                var time = n / (double)rate;
                // 25 ms attack avoids a click; then a linear decay makes it recognizably a note.
                var envelope = Math.Min(1, time / 0.025) * Math.Max(0, 1 - time / 0.3);
                // The decay reaches zero at 0.3 s, which leaves 20 ms of silence between repeated
                // notes. The 0.42 factor keeps peaks below clipping.
                writer.Write((short)(Math.Sin(2 * Math.PI * freq * time) * 32767 * 0.42 * envelope));
            }
        }
        // Rewind so the reader starts at the RIFF header.
        stream.Position = 0;
        return stream;
    }
}
