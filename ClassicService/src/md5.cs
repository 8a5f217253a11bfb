using System.Security.Cryptography;

namespace ClassicService
{
	internal class md5 : md
	{
		internal md5(string s)
			: base(s)
		{ }

		internal md5(sbyte[] input)
			: base(input)
		{
		}

		// This MD5 reference material was taken from RFC 1321.
		internal static int F(int x, int y, int z)
		{
			// Picks bits: where x is 1 the bit comes from y, otherwise from z. With 4 bits,
			// x=1100, y=1010 and z=0110 give 1000 | 0010 = 1010.
			return ((x & y) | ((~x) & z));
		}

		internal static int G(int x, int y, int z)
		{
			// The same bit choice steered by z: where z is 1 the bit comes from x, otherwise from
			// y.
			return ((x & z) | (y & (~z)));
		}

		internal static int H(int x, int y, int z)
		{
			// Bitwise parity: a result bit is 1 when an odd number of the three inputs have it
			// set.
			return (x ^ y ^ z);
		}

		internal static int I(int x, int y, int z)
		{
			// y XOR (x OR NOT z), applied bit by bit.
			return (y ^ (x | (~z)));
		}

		/// <summary>
		/// Uses the words of d in order 0 to 15, with rotation amounts 7, 12, 17, 22 repeated; for
		/// blk 2 the first step reads d[32]. Each step adds its function result, a word and a
		/// constant, passes the sum to rotintlft and adds the next variable. Hex constants above
		/// 0x7FFFFFFF are uint literals, so those sums are computed as long, and in an unchecked
		/// context the (int) cast keeps their low 32 bits. Steps whose constant fits in int, such
		/// as 0x242070db, stay int and have no cast.
		/// </summary>
		internal override void round1(int blk)
		{
			A = rotintlft((int)(A + F(B, C, D) + (int)d[16 * blk + 0] + 0xd76aa478), 7) + B;
			D = rotintlft((int)(D + F(A, B, C) + (int)d[16 * blk + 1] + 0xe8c7b756), 12) + A;
			C = rotintlft((C + F(D, A, B) + (int)d[16 * blk + 2] + 0x242070db), 17) + D;
			B = rotintlft((int)(B + F(C, D, A) + (int)d[16 * blk + 3] + 0xc1bdceee), 22) + C;
			A = rotintlft((int)(A + F(B, C, D) + (int)d[16 * blk + 4] + 0xf57c0faf), 7) + B;
			D = rotintlft((D + F(A, B, C) + (int)d[16 * blk + 5] + 0x4787c62a), 12) + A;
			C = rotintlft((int)(C + F(D, A, B) + (int)d[16 * blk + 6] + 0xa8304613), 17) + D;
			B = rotintlft((int)(B + F(C, D, A) + (int)d[16 * blk + 7] + 0xfd469501), 22) + C;
			A = rotintlft((A + F(B, C, D) + (int)d[16 * blk + 8] + 0x698098d8), 7) + B;
			D = rotintlft((int)(D + F(A, B, C) + (int)d[16 * blk + 9] + 0x8b44f7af), 12) + A;
			C = rotintlft((int)(C + F(D, A, B) + (int)d[16 * blk + 10] + 0xffff5bb1), 17) + D;
			B = rotintlft((int)(B + F(C, D, A) + (int)d[16 * blk + 11] + 0x895cd7be), 22) + C;
			A = rotintlft((A + F(B, C, D) + (int)d[16 * blk + 12] + 0x6b901122), 7) + B;
			D = rotintlft((int)(D + F(A, B, C) + (int)d[16 * blk + 13] + 0xfd987193), 12) + A;
			C = rotintlft((int)(C + F(D, A, B) + (int)d[16 * blk + 14] + 0xa679438e), 17) + D;
			B = rotintlft((B + F(C, D, A) + (int)d[16 * blk + 15] + 0x49b40821), 22) + C;
		}

		internal override void round2(int blk)
		{
			// The word index starts at 1 and steps by 5 modulo 16 (1, 6, 11, 0, 5, 10, ...), with
			// rotation amounts 5, 9, 14, 20.
			A = rotintlft((int)(A + G(B, C, D) + (int)d[16 * blk + 1] + 0xf61e2562), 5) + B;
			D = rotintlft((int)(D + G(A, B, C) + (int)d[16 * blk + 6] + 0xc040b340), 9) + A;
			C = rotintlft((C + G(D, A, B) + (int)d[16 * blk + 11] + 0x265e5a51), 14) + D;
			B = rotintlft((int)(B + G(C, D, A) + (int)d[16 * blk + 0] + 0xe9b6c7aa), 20) + C;
			A = rotintlft((int)(A + G(B, C, D) + (int)d[16 * blk + 5] + 0xd62f105d), 5) + B;
			D = rotintlft((D + G(A, B, C) + (int)d[16 * blk + 10] + 0x02441453), 9) + A;
			C = rotintlft((int)(C + G(D, A, B) + (int)d[16 * blk + 15] + 0xd8a1e681), 14) + D;
			B = rotintlft((int)(B + G(C, D, A) + (int)d[16 * blk + 4] + 0xe7d3fbc8), 20) + C;
			A = rotintlft((A + G(B, C, D) + (int)d[16 * blk + 9] + 0x21e1cde6), 5) + B;
			D = rotintlft((int)(D + G(A, B, C) + (int)d[16 * blk + 14] + 0xc33707d6), 9) + A;
			C = rotintlft((int)(C + G(D, A, B) + (int)d[16 * blk + 3] + 0xf4d50d87), 14) + D;
			B = rotintlft((B + G(C, D, A) + (int)d[16 * blk + 8] + 0x455a14ed), 20) + C;
			A = rotintlft((int)(A + G(B, C, D) + (int)d[16 * blk + 13] + 0xa9e3e905), 5) + B;
			D = rotintlft((int)(D + G(A, B, C) + (int)d[16 * blk + 2] + 0xfcefa3f8), 9) + A;
			C = rotintlft((C + G(D, A, B) + (int)d[16 * blk + 7] + 0x676f02d9), 14) + D;
			B = rotintlft((int)(B + G(C, D, A) + (int)d[16 * blk + 12] + 0x8d2a4c8a), 20) + C;
		}

		internal override void round3(int blk)
		{
			// The word index starts at 5 and steps by 3 modulo 16 (5, 8, 11, 14, 1, 4, ...), with
			// rotation amounts 4, 11, 16, 23.
			A = rotintlft((int)(A + H(B, C, D) + (int)d[16 * blk + 5] + 0xfffa3942), 4) + B;
			D = rotintlft((int)(D + H(A, B, C) + (int)d[16 * blk + 8] + 0x8771f681), 11) + A;
			C = rotintlft((C + H(D, A, B) + (int)d[16 * blk + 11] + 0x6d9d6122), 16) + D;
			B = rotintlft((int)(B + H(C, D, A) + (int)d[16 * blk + 14] + 0xfde5380c), 23) + C;
			A = rotintlft((int)(A + H(B, C, D) + (int)d[16 * blk + 1] + 0xa4beea44), 4) + B;
			D = rotintlft((D + H(A, B, C) + (int)d[16 * blk + 4] + 0x4bdecfa9), 11) + A;
			C = rotintlft((int)(C + H(D, A, B) + (int)d[16 * blk + 7] + 0xf6bb4b60), 16) + D;
			B = rotintlft((int)(B + H(C, D, A) + (int)d[16 * blk + 10] + 0xbebfbc70), 23) + C;
			A = rotintlft((A + H(B, C, D) + (int)d[16 * blk + 13] + 0x289b7ec6), 4) + B;
			D = rotintlft((int)(D + H(A, B, C) + (int)d[16 * blk + 0] + 0xeaa127fa), 11) + A;
			C = rotintlft((int)(C + H(D, A, B) + (int)d[16 * blk + 3] + 0xd4ef3085), 16) + D;
			B = rotintlft((B + H(C, D, A) + (int)d[16 * blk + 6] + 0x04881d05), 23) + C;
			A = rotintlft((int)(A + H(B, C, D) + (int)d[16 * blk + 9] + 0xd9d4d039), 4) + B;
			D = rotintlft((int)(D + H(A, B, C) + (int)d[16 * blk + 12] + 0xe6db99e5), 11) + A;
			C = rotintlft((C + H(D, A, B) + (int)d[16 * blk + 15] + 0x1fa27cf8), 16) + D;
			B = rotintlft((int)(B + H(C, D, A) + (int)d[16 * blk + 2] + 0xc4ac5665), 23) + C;
		}

		internal override void round4(int blk)
		{
			// The word index starts at 0 and steps by 7 modulo 16 (0, 7, 14, 5, 12, 3, ...), with
			// rotation amounts 6, 10, 15, 21; like the other rounds, it reads each of the 16 words
			// once.
			A = rotintlft((int)(A + I(B, C, D) + (int)d[16 * blk + 0] + 0xf4292244), 6) + B;
			D = rotintlft((D + I(A, B, C) + (int)d[16 * blk + 7] + 0x432aff97), 10) + A;
			C = rotintlft((int)(C + I(D, A, B) + (int)d[16 * blk + 14] + 0xab9423a7), 15) + D;
			B = rotintlft((int)(B + I(C, D, A) + (int)d[16 * blk + 5] + 0xfc93a039), 21) + C;
			A = rotintlft((A + I(B, C, D) + (int)d[16 * blk + 12] + 0x655b59c3), 6) + B;
			D = rotintlft((int)(D + I(A, B, C) + (int)d[16 * blk + 3] + 0x8f0ccc92), 10) + A;
			C = rotintlft((int)(C + I(D, A, B) + (int)d[16 * blk + 10] + 0xffeff47d), 15) + D;
			B = rotintlft((int)(B + I(C, D, A) + (int)d[16 * blk + 1] + 0x85845dd1), 21) + C;
			A = rotintlft((A + I(B, C, D) + (int)d[16 * blk + 8] + 0x6fa87e4f), 6) + B;
			D = rotintlft((int)(D + I(A, B, C) + (int)d[16 * blk + 15] + 0xfe2ce6e0), 10) + A;
			C = rotintlft((int)(C + I(D, A, B) + (int)d[16 * blk + 6] + 0xa3014314), 15) + D;
			B = rotintlft((B + I(C, D, A) + (int)d[16 * blk + 13] + 0x4e0811a1), 21) + C;
			A = rotintlft((int)(A + I(B, C, D) + (int)d[16 * blk + 4] + 0xf7537e82), 6) + B;
			D = rotintlft((int)(D + I(A, B, C) + (int)d[16 * blk + 11] + 0xbd3af235), 10) + A;
			C = rotintlft((C + I(D, A, B) + (int)d[16 * blk + 2] + 0x2ad7d2bb), 15) + D;
			B = rotintlft((int)(B + I(C, D, A) + (int)d[16 * blk + 9] + 0xeb86d391), 21) + C;
		}
	}
}
