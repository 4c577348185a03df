/*
 * Three-byte P/T/A counter with nested increments: advancing P resets T and A, and advancing T
 * resets A.
 */
using System;
using System.Linq;

namespace ValteLin.Utils
{
    public class Pta
    {
        private byte[] _bytes;

        public Pta(byte p, byte t, byte a)
        {
            _bytes = new byte[3];
            _bytes[0] = p;
            _bytes[1] = t;
            _bytes[2] = a;
        }

        public Pta()
        {
            _bytes = new byte[3];
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the counter through it.
        /// </summary>
        public byte[] Bytes => (byte[]) _bytes.Clone();

        public Pta Clone()
        {
            return new Pta(_bytes[0], _bytes[1], _bytes[2]);
        }

        /// <summary>
        /// The decimal values are joined without separators, so P=1, T=12, A=3 gives "1123".
        /// </summary>
        public string ByteString =>
            string.Format("{0}{1}{2}", _bytes[0], _bytes[1], _bytes[2]);

        public byte P => _bytes[0];
        public byte T => _bytes[1];
        public byte A => _bytes[2];

        public void NextP()
        {
            // For example, (2,5,7) becomes (3,0,0).
            _bytes[0] += 1;
            _bytes[1] = 0;
            _bytes[2] = 0;
        }

        public void NextT()
        {
            _bytes[1] += 1;
            _bytes[2] = 0;
        }

        public void NextA()
        {
            _bytes[2] += 1;
        }

        public bool Is(byte v1, byte v2, byte v3)
        {
            return _bytes.SequenceEqual(new[] {v1, v2, v3});
        }

        /// <summary>
        /// Compares the three values byte by byte, not the references.
        /// </summary>
        public bool Equal(Pta pta)
        {
            return _bytes.SequenceEqual(pta.Bytes);
        }
    }
}
