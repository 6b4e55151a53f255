/*
 * Computes AES-CMAC tags as defined in RFC 4493. Both public methods derive subkeys by encrypting
 * a zero block and doubling it with ByteArrayBSL. They then CBC-chain the message blocks by hand
 * through one AES encryptor and fold a subkey into the last block before the final encryption.
 * CMAC128 accepts any length and can truncate the tag, while CMAC128NoPadding accepts only whole
 * blocks.
 */
using System;
using System.Security.Cryptography;

namespace MilaTix.Helpers {
	public static class AesCmac {
		/// <summary>
		/// Shifts the array left one bit as a big-endian number, carrying each byte's top bit into
		/// the byte before it; the bit leaving byte 0 is dropped, e.g. {0x80,0x01} becomes
		/// {0x00,0x02}.
		/// </summary>
		private static byte[] ByteArrayBSL(byte[] input) {
			var result = new byte[input.Length];
			var carry = 0;
			for (var i = input.Length - 1; i >= 0; i--) {
				var bb = input[i] << 1;
				bb += carry;
				result[i] = (byte) bb;
				carry = bb >> 8;
			}
			return result;
		}

		private static readonly byte[] ZERO = new byte[16];
		public static byte[] CMAC128(byte[] key, ReadOnlySpan<byte> message, int size = 16) {
			ArgumentNullException.ThrowIfNull( key );

			using var aes = Aes.Create();
			aes.Padding = PaddingMode.None;
			using var enc = aes.CreateEncryptor( key, ZERO );
			var first = enc.TransformFinalBlock( ZERO, 0, 16 );
			var k1 = ByteArrayBSL( first );
			// When the top bit was shifted out, XOR 0x87 into the last byte to finish the multiply
			// by x in GF(2^128).
			if( ( first[0] & 0x80 ) > 0 )
				k1[15] ^= 0x87;
			var k2 = ByteArrayBSL( k1 );
			if( ( k1[0] & 0x80 ) > 0 )
				k2[15] ^= 0x87;
			var mLen = message.Length;
			var n = mLen / 16;
			var remainingPart = mLen % 16;
			var lastBlockComplete = false;
			// An empty message still gets one padded block (n=1, remainingPart=0); a 20-byte
			// message gives n=2, remainingPart=4.
			if( remainingPart > 0 || n == 0 ) {
				//scant block, but don't exist exact 16 bytes block
				n++;
			} else {
				//Last block is exact 16 bytes
				lastBlockComplete = true;
			}
			var m2 = new byte[16];
			var prefix = ( n - 1 ) * 16;
			if( lastBlockComplete ) {
				for( var j = 0; j < 16; j++ ) {
					m2[j] = ( byte ) ( message[prefix + j] ^ k1[j] );
				}
			} else {
				var j = 0;
				for( ; j < remainingPart; j++ ) {
					m2[j] = ( byte ) ( message[prefix + j] ^ k2[j] );
				}
				// Appends a single 1 bit then zeros, masked with k2; j equals remainingPart here.
				m2[j] = ( byte ) ( 0x80 ^ k2[j] );
				for( var j2 = j + 1; j2 < 16; j2++ ) {
					m2[j2] = k2[j2];
				}
			}
			// x is only reassigned, never written into, so the shared ZERO array stays zero.
			var x = ZERO;
			var y = new byte[16];
			for( var i = 0; i < n - 1; i++ ) {
				var prefix2 = i * 16;
				for( var j = 0; j < 16; j++ ) {
					y[j] = ( byte ) ( x[j] ^ message[prefix2 + j] );
				}
				// A one-block call with the zero IV yields the plain AES encryption of y, so x
				// carries the chain.
				x = enc.TransformFinalBlock( y, 0, 16 );
			}
			for( var j = 0; j < 16; j++ ) {
				y[j] = ( byte ) ( x[j] ^ m2[j] );
			}
			// Sizes under 16 keep the tag's leading bytes; larger sizes still return 16 bytes.
			if( size < 16 ) {
				var temp = enc.TransformFinalBlock( y, 0, 16 );
				var buf = new byte[size];
				Array.Copy( temp, buf, size );
				return buf;
			}
			return enc.TransformFinalBlock( y, 0, 16 );
		}

		/// <summary>
		/// This method must have no padding 16-multiple bytes message and produce exact mac bytes result as the LoRaWAN definition describe
		/// </summary>
		/// <param name="message">Must be 16-multiple bytes message</param>
		public static byte[] CMAC128NoPadding(byte[] key, ReadOnlySpan<byte> message) {
			ArgumentNullException.ThrowIfNull( key );
			if (message.Length % 16 > 0 ) {
				throw new ArgumentException( "message cannot end with partial block" );
			}

			using var aes = Aes.Create();
			aes.Padding = PaddingMode.None;
			using var enc = aes.CreateEncryptor( key, ZERO );
			var first = enc.TransformFinalBlock( ZERO, 0, 16 );
			var k1 = ByteArrayBSL( first );
			if( ( first[0] & 0x80 ) > 0 )
				k1[15] ^= 0x87;

			var n = message.Length / 16;
			var m = new byte[16];
			var prefix = ( n - 1 ) * 16;
			for( var j = 0; j < 16; j++ ) {
				// The last block is always complete here, so only k1 is applied.
				m[j] = ( byte ) ( message[prefix + j] ^ k1[j] );
			}

			var x = ZERO;
			var y = new byte[16];
			for( var i = 0; i < n - 1; i++ ) {
				var prefix2 = i * 16;
				for( var j = 0; j < 16; j++ ) {
					y[j] = ( byte ) ( x[j] ^ message[prefix2 + j] );
				}
				x = enc.TransformFinalBlock( y, 0, 16 );
			}
			for( var j = 0; j < 16; j++ ) {
				y[j] = ( byte ) ( x[j] ^ m[j] );
			}

			return enc.TransformFinalBlock( y, 0, 16 );
		}
	}
}
