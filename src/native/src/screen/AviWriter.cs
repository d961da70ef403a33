using System;
using System.IO;
using System.Text;

namespace Beetle.Native {
    public class AviWriter : IDisposable {
        private const int MoviData = 224;
        private readonly int width, height, fps;
        private readonly MemoryStream index = new MemoryStream();
        private readonly BinaryWriter ix;
        private BinaryWriter bw;
        private int frames, maxChunk;

        public int Frames { get { return frames; } }
        public int Width { get { return width; } }
        public int Height { get { return height; } }

        public AviWriter(string path, int width, int height, int fps) {
            this.width = width; this.height = height; this.fps = fps;
            ix = new BinaryWriter(index);
            bw = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read));
            WriteHeaders(MoviData, MoviData);
        }

        public void AddFrame(byte[] jpeg) {
            long pos = bw.BaseStream.Position;
            Fcc(bw, "00dc"); bw.Write(jpeg.Length); bw.Write(jpeg);
            if ((jpeg.Length & 1) == 1) bw.Write((byte)0);
            Fcc(ix, "00dc"); ix.Write(0x10); ix.Write((int)(pos - (MoviData - 4))); ix.Write(jpeg.Length);
            frames++; maxChunk = Math.Max(maxChunk, jpeg.Length);
        }

        public void Dispose() {
            if (bw == null) return;
            try {
                long moviEnd = bw.BaseStream.Position;
                Fcc(bw, "idx1"); bw.Write((int)index.Length); bw.Write(index.ToArray());
                long end = bw.BaseStream.Position;
                bw.BaseStream.Position = 0;
                WriteHeaders(end, moviEnd);
                bw.Flush();
            } finally { bw.Dispose(); bw = null; }
        }

        private void WriteHeaders(long end, long moviEnd) {
            Fcc(bw, "RIFF"); bw.Write((int)(end - 8)); Fcc(bw, "AVI ");
            Fcc(bw, "LIST"); bw.Write(192); Fcc(bw, "hdrl");
            Fcc(bw, "avih"); bw.Write(56); bw.Write(1000000 / fps); bw.Write(maxChunk * fps); bw.Write(0); bw.Write(0x10);
            bw.Write(frames); bw.Write(0); bw.Write(1); bw.Write(maxChunk); bw.Write(width); bw.Write(height); bw.Write(new byte[16]);
            Fcc(bw, "LIST"); bw.Write(116); Fcc(bw, "strl");
            Fcc(bw, "strh"); bw.Write(56); Fcc(bw, "vids"); Fcc(bw, "MJPG"); bw.Write(0); bw.Write((short)0); bw.Write((short)0);
            bw.Write(0); bw.Write(1); bw.Write(fps); bw.Write(0); bw.Write(frames); bw.Write(maxChunk); bw.Write(-1); bw.Write(0);
            bw.Write((short)0); bw.Write((short)0); bw.Write((short)width); bw.Write((short)height);
            Fcc(bw, "strf"); bw.Write(40); bw.Write(40); bw.Write(width); bw.Write(height); bw.Write((short)1); bw.Write((short)24);
            Fcc(bw, "MJPG"); bw.Write(width * height * 3); bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0);
            Fcc(bw, "LIST"); bw.Write((int)(moviEnd - (MoviData - 4))); Fcc(bw, "movi");
        }

        private static void Fcc(BinaryWriter w, string s) { w.Write(Encoding.ASCII.GetBytes(s)); }
    }
}
