/*
 * Holds a growable byte buffer that callers fill by pushing bytes or by loading base64, UTF-8 text
 * or an unsigned integer; each load replaces the contents. Sign replaces the buffer with the
 * output of Crypto.SignWithRSAAndSHA1 over its bytes, using a numbered PEM asset.
 * VerifyBase64Signature checks a base64 signature against the buffer using the same asset and
 * leaves the buffer unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Android.Content;
using Android.App;

namespace Core
{
	/// <summary>
	/// ByteProcessorService API calls
	/// </summary>
	public class JSByteProcessor
	{
		List<byte> listData = null;
		private Android.Content.Context context = null;

		public JSByteProcessor(Android.Content.Context _context)
		{
			listData = new List<byte>();
			context = _context;
		}

		public bool Clear()
		{
			listData.Clear();
			return true;
		}

		public bool Push(byte value)
		{
			listData.Add(value);
			return true;
		}

		public int Length()
		{
			return listData.Count;
		}

		/// <summary>
		/// Returns a value from 0 to 255; an index outside the buffer throws.
		/// </summary>
		public int ValueAtIndex(int index)
		{
			return listData[index];
		}

		public byte[] AsData()
		{
			return listData.ToArray();
		}

		public bool LoadBase64(string base64)
		{
			// The buffer is cleared before decoding, so a malformed string throws and leaves it
			// empty.
			listData.Clear();
			listData.AddRange(Convert.FromBase64String(base64));
			return true;
		}

		public bool LoadUInt(int value, int size)
		{
			listData.Clear();

			byte[] bits = null;

			// Values up to 0xffff take two bytes and others take four; a negative value also takes
			// the two-byte path, so -1 gives FF FF.
			if (value <= 0xffff)
			{
				bits = System.BitConverter.GetBytes((ushort)value);
			}
			else
			{
				bits = System.BitConverter.GetBytes((uint)value);
			}

			if (BitConverter.IsLittleEndian)
			{
				// Reversal gives big-endian order: 258 becomes 01 02, and 70000 becomes 00 01 11
				// 70.
				Array.Reverse(bits);
			}

			listData.AddRange(bits);

			return true;
		}

		public bool LoadUTF8(string input)
		{
			listData.Clear();

			byte[] bytes = Encoding.UTF8.GetBytes(input);
			listData.AddRange(bytes);

			return true;
		}

		public string AsBase64()
		{
			return Convert.ToBase64String(listData.ToArray());
		}

		public bool LoadData(byte[] data)
		{
			listData.Clear();
			listData.AddRange(data);

			return true;
		}

        public byte[] Sign(int certificateIndex)
		{
			// Index 2 reads the asset clientcertificate_2.pem.
			var fileName = "clientcertificate_" + certificateIndex + ".pem";

			string strPrivateKey = Utilities.ReadTextAsset(context, fileName);

			byte[] data = AsData();
			data = Utilities.Security.Crypto.SignWithRSAAndSHA1(data, strPrivateKey);

			LoadData(data);

			return data;
		}

		public bool VerifyBase64Signature(int certificateIndex, string base64Hash)
		{
			/*
             1. get the public key from the PEM file
            */
			var fileName = "clientcertificate_" + certificateIndex + ".pem";

			string strPublicKey = Utilities.ReadTextAsset(context, fileName);

			// get the hash data from base64 and the plaintext data
			byte[] data = AsData();
			byte[] hash = Convert.FromBase64String(base64Hash);

			bool isVerified = Utilities.Security.Crypto.VerifySignatureWithRSAAndSHA1(data, hash, strPublicKey);

			return isVerified;
		}
	}
}
