using System;
using System.Text;

namespace ClassicService
{
	/// <summary>
	/// The message digest that md5 runs its rounds over (RFC 1321): the chaining state A to D, the
	/// padded message as little-endian words in d, and calc, which passes each 64-byte block through
	/// round1 to round4.
	/// </summary>
	internal abstract class md
	{
		internal int A;
		internal int B;
		internal int C;
		internal int D;
		internal int[] d;
		private int _numBlocks;

		/// <summary>
		/// Each char of s stands for one byte, its low 8 bits, as ServerUtil.StringToBlocks sends it.
		/// </summary>
		internal md(string s)
			: this(ToSBytes(s))
		{
		}

		internal md(sbyte[] input)
		{
			// The message, then 0x80, zeros up to 56 mod 64, then the bit length on 8 bytes.
			long bits = (long)input.Length * 8;
			_numBlocks = (input.Length + 8) / 64 + 1;
			byte[] padded = new byte[_numBlocks * 64];
			for (int i = 0; i < input.Length; i++)
			{
				padded[i] = (byte)input[i];
			}
			padded[input.Length] = 0x80;
			for (int i = 0; i < 8; i++)
			{
				padded[padded.Length - 8 + i] = (byte)(bits >> (8 * i));
			}

			d = new int[_numBlocks * 16];
			for (int i = 0; i < d.Length; i++)
			{
				d[i] = BitConverter.ToInt32(padded, i * 4);
			}
		}

		private static sbyte[] ToSBytes(string s)
		{
			sbyte[] bytes = new sbyte[s.Length];
			for (int i = 0; i < s.Length; i++)
			{
				bytes[i] = (sbyte)(byte)s[i];
			}
			return bytes;
		}

		internal static int rotintlft(int val, int numbits)
		{
			return (val << numbits) | (int)((uint)val >> (32 - numbits));
		}

		internal abstract void round1(int blk);
		internal abstract void round2(int blk);
		internal abstract void round3(int blk);
		internal abstract void round4(int blk);

		internal void calc()
		{
			A = 0x67452301;
			B = unchecked((int)0xefcdab89);
			C = unchecked((int)0x98badcfe);
			D = 0x10325476;
			for (int blk = 0; blk < _numBlocks; blk++)
			{
				int AA = A;
				int BB = B;
				int CC = C;
				int DD = D;
				round1(blk);
				round2(blk);
				round3(blk);
				round4(blk);
				A += AA;
				B += BB;
				C += CC;
				D += DD;
			}
		}

		/// <summary>
		/// The digest as 32 lowercase hex digits: A, B, C and D, each low byte first.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(32);
			foreach (int word in new int[] { A, B, C, D })
			{
				foreach (byte b in BitConverter.GetBytes(word))
				{
					sb.Append(b.ToString("x2"));
				}
			}
			return sb.ToString();
		}
	}
}
