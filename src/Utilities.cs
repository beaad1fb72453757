using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Gms.Ads.Identifier;
using Android.Gms.Common;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Util;
using Android.Views;
using Android.Widget;
using Com.Appsflyer;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.OneD;
using ZXing.PDF417;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;


namespace Core
{
	class Utilities
	{
		internal static byte[] _salt = System.Text.Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
		internal static string arb_string = "ARB_STRING_PLACEHOLDER";
		internal static string[] arrayColors = new string[] { "FF0000", "008000", "0000FF", "FFFF00", "FFA500", "800080", "A52A2A", "808080" };
		internal static string[] arrayPairs = new string[] { "redgray", "yellowpurple", "orangegreen", "brownblue" };

		/// <summary>
		/// attempts to evaluate any specified javascript
		/// </summary>
		/// <returns>The regular expression if javascript detected.</returns>
		internal static String ProcessExecutableProperties(CoreApplication app, String input)
		{
			if (String.IsNullOrWhiteSpace(input) || !input.StartsWith("javascript:"))
			{
				return input;
			}

			string returnValue = String.Empty;
			try
			{
				returnValue = app.jsEngine.Execute(input.Substring(11)).GetCompletionValue().ToString();
			}
			catch (System.Exception ex)
			{
				returnValue = ex.ToString();
			}
			return returnValue;
		}

		/// <summary>
		/// Creates an copy (with JSON serialize-deserialize) of a node and processed all executable properties (javascript:)
		/// </summary>
		internal static INode CopyWithExecutableProperties(CoreApplication app, INode iteratorChild)
		{
			Node oCopy = (Node)iteratorChild.JSONCopy();
			oCopy.Name = ProcessExecutableProperties(app, iteratorChild.Name);
			oCopy.Subtitle = ProcessExecutableProperties(app, iteratorChild.Subtitle);

			Utilities.UpdateAllExecutableProperties(app, oCopy);


			oCopy.GetAllTags().ForEach(d =>
			{
				oCopy.Tags[d.Key] = ProcessExecutableProperties(app, d.Value);
			});

			return oCopy;
		}

		/// <summary>
		/// Finds all properties on a node with an executable property value and updates the value in the node
		/// </summary>
		internal static void UpdateAllExecutableProperties(CoreApplication app, INode node)
		{
			PropertyInfo[] props = node.GetType().GetProperties();
			props.ForEach(p =>
			{
				try
				{
					var val = p.GetValue(node);
					if (val is String)
					{
						p.SetValue(node, ProcessExecutableProperties(app, (String)val));
					}
				}
				catch { }
			});
		}

		/// <summary>
		/// Evaluates any instance of javascript:(executable property) in a nodes properties.
		/// </summary>
		public static INode EvaluateNodeJavascript(CoreApplication app, INode node, INode parentNode = null, int orderableToAddCount = 0)
		{

			//buckets
			string str_json = "var buckets = { ";
			if (app.Buckets.Count > 0)
			{
				app.Buckets.ForEach(bucket =>
				{
					str_json = str_json + bucket.ID + " : { ";
					str_json = str_json + "total : parseFloat(\"" + bucket.TotalValue().ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "\"), ";
					str_json = str_json + "itemcount : " + bucket.Items.Count.ToString() + ", ";
					str_json = str_json + "name : " + Newtonsoft.Json.JsonConvert.ToString(bucket.Name) + " },";
				});

				str_json = str_json.Substring(0, str_json.Length - 1); // remove last comma
			}
			str_json += " };";

			//wallet
			str_json += "var wallet = { countActive : " + app.ListActiveVouchers.Count + ", ";
			str_json += "countAvailable : " + app.ListAvailableVouchers.Count + ", ";
			str_json += "countExpired : " + app.ListExpiredVouchers.Count + "}; ";


			//orderable - add the current orderable if passed in
			Node.Orderable oOrderable = parentNode as Node.Orderable;
			if (oOrderable != null)
			{
				double orderablePrice = 0;
				Node.Orderable.Purchaseable oPurchaseable = oOrderable as Node.Orderable.Purchaseable;
				if (oPurchaseable != null) orderablePrice = oPurchaseable.Price;

				str_json += "var orderable = { ";
				str_json = str_json + "node : " + oOrderable.ToSafeJSONObject().ToString(Newtonsoft.Json.Formatting.None) + ", ";

				str_json = str_json + "Price : parseFloat(\"" + orderablePrice.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "\"), ";

				str_json = str_json + "itemcount : " + orderableToAddCount;
				str_json += " };";
			}



			//voucher - add the current voucher if passed in
			Node.Voucher oVoucher = parentNode as Node.Voucher;
			if (oVoucher != null)
			{
				string state = "Custom";
				DateTime expiry = oVoucher.Expiry.ToLocalTime();
				DateTime actived = oVoucher.Activated.ToLocalTime();
				DateTime purchased = oVoucher.TimeStamp.ToLocalTime();

				str_json = "var voucher = { ";
				str_json = str_json + "node : " + oVoucher.ToSafeJSONObject().ToString(Newtonsoft.Json.Formatting.None) + ", ";
				str_json = str_json + "name : " + Newtonsoft.Json.JsonConvert.ToString(oVoucher.Name) + ", ";
				str_json = str_json + "id : " + Newtonsoft.Json.JsonConvert.ToString(oVoucher.ID) + ", ";
				str_json = str_json + "state : \"" + state + "\", ";
				str_json = str_json + "expiry : new Date(" + (expiry - new DateTime(1970, 1, 1)).TotalMilliseconds + "), ";
				str_json = str_json + "activated : new Date(" + (actived - new DateTime(1970, 1, 1)).TotalMilliseconds + "), ";
				str_json = str_json + "purchased : new Date(" + (purchased - new DateTime(1970, 1, 1)).TotalMilliseconds + "), ";
				str_json = str_json + "lifetime : " + oVoucher.Lifetime;
				str_json += " }";
			}

			//run the js
			app.jsEngine.Execute(str_json);

			INode newnode = CopyWithExecutableProperties(app, node);
			node = newnode;

			return node;
		}

		/// <summary>
		/// gets an Android.Graphics.Color from a hex string
		/// </summary>
		internal static Android.Graphics.Color GetColorFromHexString(String hexColour)
		{
			try
			{
				hexColour = hexColour.Trim().TrimStart('#');
				int startindex = 0;

				bool hasalpha = (hexColour.Length == 8);

				byte a = 0xFF;
				if (hasalpha)
				{
					a = Convert.ToByte(hexColour.Substring(0, 2), 16);
					startindex += 2;
				}

				byte r = Convert.ToByte(hexColour.Substring(startindex, 2), 16);
				startindex += 2;

				byte g = Convert.ToByte(hexColour.Substring(startindex, 2), 16);
				startindex += 2;

				byte b = Convert.ToByte(hexColour.Substring(startindex, 2), 16);
				return Android.Graphics.Color.Argb(a, r, g, b);
			}
			catch (System.Exception ex)
			{
				return Android.Graphics.Color.Black;
			}
		}

		internal static String GetHexStringFromColor(Android.Graphics.Color color)
		{
			if (color.A == 255)
			{
				return String.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
			}
			return String.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
		}

		/// <returns>light or dark</returns>
		internal static String ContrastColour(Android.Graphics.Color color)
		{
			int d = 0;

			// Counting the perceptive luminance - human eye favors green color... 
			double luminance = 1 - ((0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B)) / 255;

			if (luminance < 0.5)
				return "dark";
			else
				return "light";
		}

		internal static String RandomHexString()
		{
			System.Random r = new System.Random();
			String hex = String.Format("#{0:X6}", r.Next(0x1000000));
			return hex.ToString();
		}

		/// <summary>
		/// strip tags - use in preference to Html.FromHtml(append).ToString()
		/// </summary>
		internal static String StripTagsCharArray(string source)
		{
			char[] array = new char[source.Length];
			int arrayIndex = 0;
			bool inside = false;

			for (int i = 0; i < source.Length; i++)
			{
				char let = source[i];
				if (let == '<')
				{
					inside = true;
					continue;
				}
				if (let == '>')
				{
					inside = false;
					continue;
				}
				if (!inside)
				{
					array[arrayIndex] = let;
					arrayIndex++;
				}
			}
			return new string(array, 0, arrayIndex);
		}


		internal static String CleanText(String source)
		{
			source = source.Replace("&pound;", "£");
			source = source.Replace("\\", String.Empty);
			source = source.Replace("&amp;", "&");
			source = source.Replace("&lt;", "<");
			source = source.Replace("&gt;", ">");
			source = source.Replace("&quot;", "\"");
			source = source.Replace("&apos;", "'");
			source = source.Replace("&#39;", "'");
			source = source.Replace("&nbsp;", " ");
			source = source.Replace("&lsquo;", "'");
			source = source.Replace("&rsquo;", "'");
			source = source.Replace("&mdash;", "-");
			source = source.Replace("&euro;", "€");
			source = source.Replace("&bull;", "•");
			source = source.Replace("&eacute;", "é");
			source = source.Replace("\\t", String.Empty);
			source = source.Replace("&hellip;", String.Empty);
			source = source.Replace("%20", String.Empty);
			source = source.Replace("Â", String.Empty);
			source = source.Replace("&pound;", "£");

			MatchCollection matches = Regex.Matches(source, "&#[^;]*;");

			foreach (Match m in matches)
			{
				foreach (Capture c in m.Captures)
				{
					String val = c.Value.TrimEnd(';').TrimStart('&', '#');
					int num = 0;
					bool parsed = Int32.TryParse(val, out num);
					if (parsed)
					{
						char let = (char)num;
						source = source.Replace(c.Value, let.ToString());
					}
				}
			}

			return source;
		}

		/// <summary>
		/// Reads text data from a text file. Pass just a filename and extension such as myfile.txt
		/// </summary>
		/// <returns>The whole text of the asset</returns>
		/// <param name="assetName">Asset name.</param>
		internal static String ReadTextAsset(Context context, String assetName)
		{
			String returnString = String.Empty;
			using (System.IO.Stream input = context.Assets.Open(assetName))
			{
				using (StreamReader sr = new StreamReader(input))
				{
					returnString = sr.ReadToEnd(); ;
				}
			}
			return returnString;
		}

		/// <summary>
		/// retrieves a diplayable string of the amount of time left on a voucher
		/// e.g. 2 days 12 hours 4 mins
		/// </summary>
		/// <returns>The voucher time remaining.</returns>
		/// <param name="tsDiff">Ts diff.</param>
		/// <param name="showSeconds">If set to <c>true</c> show seconds.</param>
		internal static string GetVoucherTimeRemaining(TimeSpan tsDiff, bool showSeconds)
		{
			string strReturn = String.Empty;
			int days = tsDiff.Days;
			int hours = tsDiff.Hours;
			int minutes = tsDiff.Minutes;
			int seconds = tsDiff.Seconds;

			if (days > 0)
			{
				strReturn += days + " day";
				strReturn = (days > 1 ? strReturn + "s" : strReturn);
			}

			if (hours > 0)
			{
				strReturn += ((days > 0) ? ", " + hours + " hour" : hours + " hour");
				strReturn = (hours > 1 ? strReturn + 's' : strReturn);
			}
			if (minutes > 0)
			{
				strReturn += ((days > 0) ? ", " + minutes + " min" : (hours > 0) ? ", " + minutes + " min" : minutes + " min");
				strReturn = (minutes > 1 ? strReturn + 's' : strReturn);
			}
			if (showSeconds)
			{
				strReturn += (minutes > 0) ? ", " + seconds + " sec" : " " + seconds + " sec";
				strReturn = (seconds > 1 ? strReturn + 's' : strReturn);
			}

			return strReturn;
		}

		internal static Int32? ToNullableInt32(string s)
		{
			Int32 i;
			if (Int32.TryParse(s, out i)) return i;
			return null;
		}

		/// <summary>
		/// Gets the bytes from string.
		/// </summary>
		/// <returns>The bytes from string.</returns>
		/// <param name="str">String.</param>
		internal static byte[] GetBytesFromString(string str)
		{
			byte[] bytes = new byte[str.Length * sizeof(char)];
			System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
			return bytes;
		}

		/// <summary>
		/// Gets the string from bytes.
		/// </summary>
		/// <returns>The string from bytes.</returns>
		/// <param name="bytes">Bytes.</param>
		internal static string GetStringFromBytes(byte[] bytes)
		{
			char[] chars = new char[bytes.Length / sizeof(char)];
			System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
			return new string(chars);
		}





		/// <summary>
		/// Determines whether this instance is null or empty the specified enumerable.
		/// </summary>
		/// <returns><c>true</c> if this instance is null or empty the specified enumerable; otherwise, <c>false</c>.</returns>
		/// <param name="enumerable">Enumerable.</param>
		internal static bool IsNullOrEmpty(IEnumerable<INode> enumerable)
		{
			return enumerable == null || !enumerable.Any();
		}





		/// <summary>
		/// Gets the name of the installer package respecting sideloading
		/// </summary>
		/// <returns>The installer package name.</returns>
		/// <param name="context">Context.</param>
		internal static string InstallerPackageName(Context context)
		{
			return (!string.IsNullOrEmpty(context.PackageManager.GetInstallerPackageName(context.PackageName)) ? context.PackageManager.GetInstallerPackageName(context.PackageName) : "sideloaded");
		}


		/// <summary>
		/// Encrypts the string AES.
		/// </summary>
		/// <returns>The string AES.</returns>
		/// <param name="plainText">Plain text.</param>
		/// <param name="sharedSecret">Shared secret.</param>
		internal static string EncryptStringAES(string plainText, string sharedSecret)
		{
			if (string.IsNullOrEmpty(plainText))
				throw new ArgumentNullException("plainText");
			if (string.IsNullOrEmpty(sharedSecret))
				throw new ArgumentNullException("sharedSecret");

			string outStr = null;                       // Encrypted string to return
			System.Security.Cryptography.RijndaelManaged aesAlg = null;              // RijndaelManaged object used to encrypt the data.

			try
			{
				// generate the key from the shared secret and the salt
				System.Security.Cryptography.Rfc2898DeriveBytes key = new System.Security.Cryptography.Rfc2898DeriveBytes(sharedSecret, _salt);

				// Create a RijndaelManaged object
				aesAlg = new System.Security.Cryptography.RijndaelManaged();
				aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
				aesAlg.IV = key.GetBytes(aesAlg.BlockSize / 8);

				// Create an encryptor to perform the stream transform.
				System.Security.Cryptography.ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

				// Create the streams used for encryption.
				using (System.IO.MemoryStream msEncrypt = new System.IO.MemoryStream())
				{
					using (System.Security.Cryptography.CryptoStream csEncrypt = new System.Security.Cryptography.CryptoStream(msEncrypt, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
					{
						using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
						{
							//Write all data to the stream.
							swEncrypt.Write(plainText);
						}
					}
					outStr = System.Convert.ToBase64String(msEncrypt.ToArray());
				}
			}
			finally
			{
				// Clear the RijndaelManaged object.
				if (aesAlg != null)
					aesAlg.Clear();
			}

			// Return the encrypted bytes from the memory stream.
			return outStr;
		}

		/// <summary>
		/// Decrypts the string AES.
		/// </summary>
		/// <returns>The string AES.</returns>
		/// <param name="cipherText">Cipher text.</param>
		/// <param name="sharedSecret">Shared secret.</param>
		internal static string DecryptStringAES(string cipherText, string sharedSecret)
		{
			if (string.IsNullOrEmpty(cipherText))
				throw new ArgumentNullException("cipherText");
			if (string.IsNullOrEmpty(sharedSecret))
				throw new ArgumentNullException("sharedSecret");

			// Declare the RijndaelManaged object
			// used to decrypt the data.
			System.Security.Cryptography.RijndaelManaged aesAlg = null;

			// Declare the string used to hold
			// the decrypted text.
			string plaintext = null;

			try
			{
				// generate the key from the shared secret and the salt
				System.Security.Cryptography.Rfc2898DeriveBytes key = new System.Security.Cryptography.Rfc2898DeriveBytes(sharedSecret, _salt);

				// Create a RijndaelManaged object
				aesAlg = new System.Security.Cryptography.RijndaelManaged();
				aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
				aesAlg.IV = key.GetBytes(aesAlg.BlockSize / 8);

				// Create a decryptor to perform the stream transform.
				System.Security.Cryptography.ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

				// Create the streams used for decryption.
				byte[] bytes = System.Convert.FromBase64String(cipherText);
				using (System.IO.MemoryStream msDecrypt = new System.IO.MemoryStream(bytes))
				{
					using (System.Security.Cryptography.CryptoStream csDecrypt = new System.Security.Cryptography.CryptoStream(msDecrypt, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
					{
						using (StreamReader srDecrypt = new StreamReader(csDecrypt))
						{
							// Read the decrypted bytes from the decrypting stream
							// and place them in a string.
							plaintext = srDecrypt.ReadToEnd();
						}
					}
				}
			}
			finally
			{
				// Clear the RijndaelManaged object.
				if (aesAlg != null)
					aesAlg.Clear();
			}

			return plaintext;
		}

		/// <summary>
		/// Encrypts the AES.
		/// </summary>
		/// <returns>The AES.</returns>
		/// <param name="dataIn">Data in.</param>
		/// <param name="sharedSecret">Shared secret.</param>
		internal static byte[] EncryptAES(byte[] dataIn, string sharedSecret)
		{
			if (dataIn == null)
				throw new ArgumentNullException("dataIn");
			if (string.IsNullOrEmpty(sharedSecret))
				throw new ArgumentNullException("sharedSecret");

			byte[] encrypted;                                                            // Encrypted bytes to return
			System.Security.Cryptography.RijndaelManaged aesAlg = null;

			try
			{
				// generate the key from the shared secret and the salt
				System.Security.Cryptography.Rfc2898DeriveBytes key = new System.Security.Cryptography.Rfc2898DeriveBytes(sharedSecret, _salt);

				// Create a RijndaelManaged object
				aesAlg = new System.Security.Cryptography.RijndaelManaged();
				aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
				aesAlg.IV = key.GetBytes(aesAlg.BlockSize / 8);

				// Create an encryptor to perform the stream transform.
				System.Security.Cryptography.ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

				// Create the streams used for encryption.
				using (System.IO.MemoryStream msEncrypt = new System.IO.MemoryStream())
				{
					using (System.Security.Cryptography.CryptoStream csEncrypt = new System.Security.Cryptography.CryptoStream(msEncrypt, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
						csEncrypt.Write(dataIn, 0, dataIn.Length);
					encrypted = msEncrypt.ToArray();
				}
			}
			finally
			{
				// Clear the RijndaelManaged object.
				if (aesAlg != null)
					aesAlg.Clear();
			}

			// Return the encrypted bytes from the memory stream.
			return encrypted;
		}

		/// <summary>
		/// Decrypts the AES.
		/// </summary>
		/// <returns>The AES.</returns>
		/// <param name="dataIn">Data in.</param>
		/// <param name="sharedSecret">Shared secret.</param>
		internal static byte[] DecryptAES(byte[] dataIn, string sharedSecret)
		{
			if (dataIn == null)
				throw new ArgumentNullException("dataIn");
			if (string.IsNullOrEmpty(sharedSecret))
				throw new ArgumentNullException("sharedSecret");

			// Declare the RijndaelManaged object
			// used to decrypt the data.
			System.Security.Cryptography.RijndaelManaged aesAlg = null;

			// Declare the array used to hold
			// the decrypted bytes.
			byte[] databytes = null;

			try
			{
				// generate the key from the shared secret and the salt
				System.Security.Cryptography.Rfc2898DeriveBytes key = new System.Security.Cryptography.Rfc2898DeriveBytes(sharedSecret, _salt);

				// Create a RijndaelManaged object
				aesAlg = new System.Security.Cryptography.RijndaelManaged();
				aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
				aesAlg.IV = key.GetBytes(aesAlg.BlockSize / 8);

				// Create a decryptor to perform the stream transform.
				System.Security.Cryptography.ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

				// Create the streams used for decryption.
				using (System.IO.MemoryStream msDecrypt = new System.IO.MemoryStream(dataIn))
				{
					using (System.Security.Cryptography.CryptoStream csDecrypt = new System.Security.Cryptography.CryptoStream(msDecrypt, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
					{
						System.Collections.Generic.List<byte> bytes = new System.Collections.Generic.List<byte>();
						int i = csDecrypt.ReadByte();
						while (i != -1)
						{
							bytes.Add((byte)i);
							i = csDecrypt.ReadByte();
						}
						databytes = bytes.ToArray();
					}
				}
			}
			finally
			{
				// Clear the RijndaelManaged object.
				if (aesAlg != null)
					aesAlg.Clear();
			}

			return databytes;
		}







		/// <summary>
		/// Generates the flash watermark.
		/// </summary>
		/// <returns>The flash watermark.</returns>
		/// <param name="_activity">Activity.</param>
		/// <param name="dt">Time in UTC</param>
		/// <param name="UpdateResolutionHours">Update resolution in hours</param>
		/// <param name="Seed">Seed e.g. voucher ID or account ID</param>
		/// <param name="flashType">Flash type.</param>
		internal static System.Tuple<String, String> GenerateWatermark(ABS_Browser_Activity _activity, DateTime dt, int UpdateResolutionHours, String Seed, FlashType flashType)
		{
			string[] arrayColors = Utilities.arrayColors;
			string[] arrayPairs = Utilities.arrayPairs;

			String _watermark = String.Empty;
			String _colourscheme = String.Empty;

			if (flashType == FlashType.MidelixReal || flashType == FlashType.TwoTone || flashType == FlashType.TwoTone_Gen2)
			{
				// Get the number of hours between dt + Offset_UTC_Hours i.e. (UTC) to Jan 1, 1970
				TimeSpan timeDiff = dt.Subtract(new DateTime(1970, 1, 1));
				int hoursDiffFromOffset = (int)Math.Floor(timeDiff.TotalHours);
				int _hash = (int)Math.Floor((float)hoursDiffFromOffset / (float)UpdateResolutionHours);

				//seed or winner ticket sequence id
				String _seed = "{0}|{1}|{2}";
				_seed = String.Format(_seed, _hash, UpdateResolutionHours, Seed);

				//md5 the string
				String _encode = Utilities.Security.GenerateMD5(_seed);

				// Get first character for color
				String _chars = _encode.Substring(0, 1);

				//parse from string into int i.e. 'b' = '11'
				int _i = 0;
				_i = int.Parse(_chars, System.Globalization.NumberStyles.HexNumber);
				if (_i > 7) { _i -= 8; }

				//Cycle through array of hex colours and vary the index to display different map flash colours
				_colourscheme = arrayColors[_i];
				if (flashType == FlashType.TwoTone || flashType == FlashType.TwoTone_Gen2)
				{
					if (_i > 3)
					{
						_i -= 4;
					}
					_colourscheme = arrayPairs[_i];
				}
				//Get next 2 chars from the seed, as int (up to 255) = ticketwords.txt index
				String _ticketword = _encode.Substring(1, 2);

				//parse from string into int i.e. 'f6' = '246'
				int iCharIndex = 0;
				iCharIndex = int.Parse(_ticketword, System.Globalization.NumberStyles.HexNumber);

				string textFile = "ticketwords.txt";
				if (flashType == FlashType.TwoTone_Gen2)
				{
					textFile = "ticketwords_gen2.txt";
				}
				String _words = ReadTextAsset(_activity, textFile);
				_watermark = _words.ToString().Split('\n')[iCharIndex].ToUpper();
			}
			else if (flashType == FlashType.MidelixNumeric || flashType == FlashType.TwoTone_Numeric)
			{
				int ticketuniqueid = 0;
				if (int.TryParse(Seed, out ticketuniqueid) == false)
				{
					_watermark = String.Empty;
				}

				DateTime dtMidelixStart = new DateTime(1990, 01, 01);
				TimeSpan tsFromStart = dt.Subtract(dtMidelixStart);
				int numdays = tsFromStart.Days + 1;
				numdays = numdays * numdays;

				double dblWatermark = (double)numdays / (double)ticketuniqueid;
				dblWatermark = Math.Round(dblWatermark, 4);

				string outstring = dblWatermark.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
				_watermark = outstring.Substring(outstring.IndexOf('.') + 1);

				if (flashType == FlashType.TwoTone_Numeric)
				{
					//Cycle through array of hex colours and vary the index to display different map flash colours
					int colormod = (int)Math.Abs(dblWatermark) % 4;
					_colourscheme = arrayPairs[colormod];
				}
			}

			return new Tuple<string, string>(_watermark, _colourscheme);
		}


		/// <summary>
		/// Checks the date time mask.
		/// </summary>
		/// <returns>The date time mask.</returns>
		/// <param name="app">App instance.</param>
		/// <param name="_voucherNode">Voucher node.</param>
		internal static String GenerateDateTimeMaskString(CoreApplication app, Node.Voucher _voucherNode)
		{
			string strJSReturn = null;
			if (_voucherNode != null && _voucherNode.HasTag("Ticket.DayTimeMask") && !String.IsNullOrWhiteSpace(_voucherNode.Tags["Ticket.DayTimeMask"]))
			{
				string strJSMask = _voucherNode.Tags["Ticket.DayTimeMask"];
				try
				{
					strJSReturn = app.jsEngine.Execute(strJSMask).GetCompletionValue().ToString();
				}
				catch (System.Exception e)
				{
					return null;
				}
			}
			return strJSReturn;
		}

		/// <summary>
		/// Activates the voucher check.
		/// </summary>
		/// <returns>The voucher check.</returns>
		/// <param name="_activity">Activity.</param>
		/// <param name="_voucherNode">Voucher node.</param>
		internal static System.Tuple<String, String, String, bool> ActivateVoucherCheck(ABS_Browser_Activity _activity, Node.Voucher _voucherNode)
		{
			CoreApplication APP = (CoreApplication)_activity.Application;
			String title = String.Empty;
			String message = String.Empty;
			bool isValid = true;

			//Check that we can activate this item
			String JSTest = GenerateDateTimeMaskString(APP, _voucherNode);
			if (!String.IsNullOrWhiteSpace(JSTest))
			{
				title = APP.Localisation.GetStringWithKey("TicketNotAvailable");
				message = JSTest;
				isValid = false;
			}



			//check we don't have an active similar voucher
			var isactive = false;
			var activeTickets = ((CoreApplication)_activity.Application).NodeStore.Tickets();
			if (activeTickets != null)
			{
				foreach (Node n in activeTickets)
				{
					string expiry = String.Empty;
					if (!string.IsNullOrEmpty(n["Expiry"]))
					{
						expiry = n["Expiry"];
					}
					if (!String.IsNullOrWhiteSpace(expiry))
					{
						var dtExpires = DateTimeExtensions.ToUTCDateTime(expiry).ToUniversalTime();
						if (dtExpires > System.DateTime.UtcNow)
						{
							//active - check hash
							if (!string.IsNullOrEmpty(n["ComparisonHash"]))
							{
								var hashToCheck = n["ComparisonHash"];
								if (hashToCheck == _voucherNode.ComparisonHash)
								{
									isactive = true;
								}
							}
						}
					}
				}
			}
			//return false - user cannot activate
			if (isactive && APP.VoucherDisableSimilarActivations)
			{
				title = APP.Localisation.GetStringWithKey("Sorry");
				message = APP.Localisation.GetStringWithKey("YouAlreadyHaveSimilarActiveTickets") + " " + APP.Localisation.GetStringWithKey("PleaseWaitActiveItemToExpire");

				isValid = false;
			}


			//check enforce activation order by looking for voucher with lower instance id
			try
			{
				if (_voucherNode.HasTag("Ticket.Instance.EnforceActivationOrder") && _voucherNode.Tags["Ticket.Instance.EnforceActivationOrder"] == "1")
				{
					Node.Voucher previousitem = PreviousCarnetItemAvailable(_activity, _voucherNode);
					if (previousitem != null)
					{
						title = APP.Localisation.GetStringWithKey("Sorry");
						message = APP.Localisation.GetStringWithKey("YouMustActivateTheFollowingTicket") + "\n\n" + previousitem.Name;

						isValid = false;
					}
				}
			}
			catch { }


			//if valid show the are you sure messageBox.
			String activatedTimeString = String.Empty;
			if (isValid == true)
			{
				String activeMsg = isactive ? APP.Localisation.GetStringWithKey("YouAlreadyHaveSimilarActiveTickets") + " " : "";

				//get the expiry date
				bool boolRoundDownToPreviousDay = false;
				if (_voucherNode.Tags != null)
				{
					if (_voucherNode.Tags.ContainsKey("Ticket.RoundExpiryDownToTime"))
					{
						activatedTimeString = _voucherNode.Tags["Ticket.RoundExpiryDownToTime"];
					}
					if (_voucherNode.Tags.ContainsKey("Ticket.RoundDownToPreviousDay"))
					{
						boolRoundDownToPreviousDay = true;
					}
				}
				DateTime expiryDT = CalculateExpiryDateTimeUTC(APP, _voucherNode.Lifetime, activatedTimeString, _voucherNode.LifetimeUnits, boolRoundDownToPreviousDay);
				DateTime localExpiryDT = TimeZoneInfo.ConvertTimeFromUtc(expiryDT, TimeZoneInfo.Local);

				String valid = System.DateTime.UtcNow.FriendlyRelativeDate(expiryDT, APP);

				String strTime = String.Empty;
				if (APP.LanguageSupport)
				{
					try
					{
						System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(APP.Localisation.CurrentLanguage + "-" + APP.Localisation.CurrentLocale, false);
						System.Threading.Thread.CurrentThread.CurrentCulture = ci;
						strTime = localExpiryDT.ToString("HH:mm tt", System.Globalization.CultureInfo.CurrentCulture);
					}
					catch (System.Exception)
					{
						var ci = System.Globalization.CultureInfo.InvariantCulture;
						System.Threading.Thread.CurrentThread.CurrentCulture = ci;
						strTime = localExpiryDT.ToString("HH:mm tt");
					}
				}
				else
				{
					strTime = localExpiryDT.ToString("HH:mm tt");
				}

				valid = APP.Localisation.GetStringWithKey("IfYouActivateThis") + " " + valid + " " + APP.Localisation.GetStringWithKey("At") + " " + strTime;

				title = APP.Localisation.GetStringWithKey("AreYouSure");
				message = activeMsg + valid;
			}
			return new Tuple<String, String, String, bool>(title, message, activatedTimeString, isValid);
		}

		internal static Node.Voucher PreviousCarnetItemAvailable(ABS_Browser_Activity _activity, Node.Voucher _voucherNode)
		{
			//if this voucher has instance code
			if (_voucherNode.HasTag("Ticket.Instance") && _voucherNode.HasTag("Ticket.InstanceParent"))
			{
				//if already 1 we can activate with no checks
				if (_voucherNode.GetTag("Ticket.Instance") == "1")
				{
					return null;
				}

				int iInstanceID = int.Parse(_voucherNode.Tags["Ticket.Instance"]);

				// First get the carnet items list
				var vouchersCarnet = _activity.NodeStore.Tickets().Where(n => n.Tags.ContainsKey("Ticket.InstanceParent") && n.Tags["Ticket.InstanceParent"] == _voucherNode.GetTag("Ticket.InstanceParent")).ToList();

				// get the parent
				var oParentTickets = _activity.NodeStore.NodeWithID(_voucherNode.Tags["Ticket.InstanceParent"]);
				// add the parent to the list
				vouchersCarnet.Add(oParentTickets);

				Utilities.ConsoleLog(vouchersCarnet.Count().ToString());

				// order the items with the lowest instance first
				var loVouchers = vouchersCarnet.OrderBy(n => int.Parse(n.Tags["Ticket.Instance"])).ToList();

				//get the first item that isn't this one, and hasn't been activated, and report it.
				foreach (Node.Voucher oVoucher in loVouchers)
				{
					if (oVoucher.ID != _voucherNode.ID && oVoucher.Expiry == DateTime.MinValue)
					{
						int iVoucherInstanceID = int.Parse(oVoucher.Tags["Ticket.Instance"]);
						if (iVoucherInstanceID < iInstanceID)
						{
							return oVoucher;
						}
						else
						{
							return null;
						}
					}
				}
			}
			return null;
		}


		/// <summary>
		/// Activates the client ticket.
		/// </summary>
		/// <param name="activity">Activity.</param>
		/// <param name="voucherNode">Voucher node.</param>
		/// <param name="ActivatedTicketParams">Activated ticket parameters.</param>
		internal static async void ActivateClientTicket(Activity activity, Node.Voucher voucherNode, Dictionary<string, string> ActivatedTicketParams, bool forceExpire = false)
		{
			string ticketTimeout = string.Empty; bool leaveTicketUnset = false;

			if (voucherNode.Tags != null)
			{
				if (voucherNode.Tags.ContainsKey("Ticket.RoundExpiryDownToTime"))
				{
					ticketTimeout = voucherNode.Tags["Ticket.RoundExpiryDownToTime"];
				}
				if (voucherNode.Tags.ContainsKey("Ticket.RoundDownToPreviousDay"))
				{
					leaveTicketUnset = true;
				}
			}

			var app = (CoreApplication)activity.Application;

			var expiryDT = default(DateTime);
			// Set the expiry date of the node
			if (forceExpire)
			{
				expiryDT = System.DateTime.UtcNow;
			}
			else
			{
				expiryDT = CalculateExpiryDateTimeUTC(app, voucherNode.Lifetime, ticketTimeout, voucherNode.LifetimeUnits, leaveTicketUnset);
			}

			var todate = expiryDT.ToString("u");
			voucherNode["Expiry"] = todate;

			voucherNode["Activated"] = System.DateTime.UtcNow.ToString("u");

			((CoreApplication)activity.Application).NodeStore.Update(voucherNode);

			await app.NodeStore.SaveToCache();

			ActivatedTicketParams.Add("ticketid", voucherNode.ID);
			ActivatedTicketParams.Add("todt", todate);
			ActivatedTicketParams.Add("activateddt", System.DateTime.UtcNow.ToString("u"));

			app.ActivatedTickets[voucherNode.ID] = ActivatedTicketParams;
			Settings.SerializeActivatedTickets(activity, app.ActivatedTickets);

			NodeFactory.ActivateServerTicket(activity, ActivatedTicketParams, (IEnumerable<Core.INode> nodes) =>
			{
				var node = nodes.FirstOrDefault();
				if ((node != null) && (node.Name == "OK"))
				{
					app.ActivatedTickets.Remove(voucherNode.ID);
				}
				Settings.SerializeActivatedTickets(activity, app.ActivatedTickets);
			});

			// Do we need to enqueue timeouts on any other child tickets?
			if (voucherNode.Tags.ContainsKey("Ticket.Instance") && voucherNode.Tags["Ticket.Instance"] == "1")
			{
				Utilities.CascadeTimeoutsFromParentActivation(app, voucherNode);
			}
		}




		/// <summary>
		/// set all carnet child items to timout after parent
		/// </summary>
		/// <param name="app">App instance.</param>
		/// <param name="voucherNode">Parent voucher node.</param>
		internal static async void CascadeTimeoutsFromParentActivation(CoreApplication app, Node.Voucher voucherNode)
		{

			List<Node.Voucher> loVouchers = app.NodeStore.Tickets().Select(n => n as Node.Voucher).Where(v => v.Tags.ContainsKey("Ticket.Instance") && v.Tags.ContainsKey("Ticket.Instance.TimeoutAfterParent") && v.Tags.ContainsKey("Ticket.InstanceParent")).ToList();
			if (loVouchers.Count > 0)
			{
				loVouchers.ForEach(voucher =>
				{
					if (voucher.Tags["Ticket.Instance"] != "1" && voucher.Tags["Ticket.InstanceParent"] == voucherNode.ID)
					{
						//child - cascade date
						DateTime holder = voucherNode.Activated;
						int activeTime = 0;
						string valueString = voucher.Tags["Ticket.Instance.TimeoutAfterParent"];
						if (int.TryParse(valueString, out activeTime))
						{
						}

						DateTime startTime = voucherNode.Activated;
						if (voucherNode.HasTag("Ticket.AutoActivate"))
						{
							DateTime timeOfAutoActivation = DateTimeExtensions.ToUTCDateTime(voucherNode.GetTag("Ticket.AutoActivate"));
							if (timeOfAutoActivation < startTime)
							{
								startTime = timeOfAutoActivation;
							}
						}
						var expiryDT = startTime.AddDays(activeTime);

						// Correct for rounding down
						if (voucher.HasTag("Ticket.RoundExpiryDownToTime"))
						{
							expiryDT = ApplyExpiryRoundDownRule(expiryDT, voucher.GetTag("Ticket.RoundExpiryDownToTime"), true);
						}

						var toDate = expiryDT.ToString("u");
						voucher.SetTag("Ticket.Timeout", toDate);

						// Flag on server
						Dictionary<string, string> ActivatedTicketParams = new Dictionary<string, string>();
						ActivatedTicketParams.Add("ticketid", voucher.ID);
						ActivatedTicketParams.Add("todt", toDate);
						ActivatedTicketParams.Add("atdt", System.DateTime.UtcNow.ToString("u"));
						app.TicketTimeouts[voucher.ID] = ActivatedTicketParams;
						NodeFactory.FlagSetTicketTimeout(app.CurrentActivity, ActivatedTicketParams, (IEnumerable<Core.INode> nodes) =>
						{
							var node = nodes.FirstOrDefault();
							if ((node != null) && (node.Name == "OK"))
							{
								app.ActivatedTickets.Remove(voucherNode.ID);
							}
							Settings.SerializeActivatedTickets(app.CurrentActivity, app.ActivatedTickets);
						});
					}
				});
				Settings.SerializeTicketTimeouts(app.CurrentActivity, app.TicketTimeouts);
				await app.NodeStore.SaveToCache();
			}
		}


		/// <summary>
		/// attempts to automatically activate all vouchers with a tag Ticket.AutoActivate (and empty expiry).
		/// </summary>
		internal static bool AutoActivateVouchers(CoreApplication app)
		{
			bool shownAlert = false;
			try
			{
				var loVouchersAutoActivateInError = AvailableAutoActivateVouchers(app);
				List<Node.Voucher> listVouchersToActivate = new List<Node.Voucher>();
				if (loVouchersAutoActivateInError != null)
				{
					loVouchersAutoActivateInError.ForEach(voucherNode =>
					{

						string strJSTest = GenerateDateTimeMaskString(app, voucherNode);

						//if the date is valid to activate right away
						if (String.IsNullOrWhiteSpace(strJSTest))
						{
							DateTime activationDate = DateTimeExtensions.ToUTCDateTime(voucherNode.Tags["Ticket.AutoActivate"]).ToUniversalTime();
							DateTime systemDateTime = System.DateTime.UtcNow;

							//if the activation moment has passed
							if (activationDate < systemDateTime)
							{
								listVouchersToActivate.Add(voucherNode);
							}
						}
					});

					if (listVouchersToActivate.Count > 0)
					{
						shownAlert = true;


						String msg = String.Empty;
						var countResults = listVouchersToActivate.Count;
						if (countResults == 1)
						{
							msg = app.Localisation.GetStringWithKey("Your") + " " + listVouchersToActivate[0].Name + " " + app.Localisation.GetStringWithKey("TicketHasBeenAutomaticallyActivated");
						}
						else
						{
							msg = countResults.ToString() + " " + app.Localisation.GetStringWithKey("TicketsHaveBeenAutomaticallyActivated");
						}

						listVouchersToActivate.ForEach(voucherNode =>
						{
							// Activate any tickets that need it
							string ticketTimeout = string.Empty; bool leaveTicketUnset = false;
							if (voucherNode.Tags != null)
							{
								if (voucherNode.Tags.ContainsKey("Ticket.RoundExpiryDownToTime"))
								{
									ticketTimeout = voucherNode.Tags["Ticket.RoundExpiryDownToTime"];
								}
								if (voucherNode.Tags.ContainsKey("Ticket.RoundDownToPreviousDay"))
								{
									leaveTicketUnset = true;
								}
							}
							DateTime expiryDT = CalculateExpiryDateTimeUTC(app, voucherNode.Lifetime, ticketTimeout, voucherNode.LifetimeUnits, leaveTicketUnset, voucherNode.Tags["Ticket.AutoActivate"]);
							var todate = expiryDT.ToString("u");

							// Set the expiry date of the node
							voucherNode["Expiry"] = todate;
							voucherNode["Activated"] = System.DateTime.UtcNow.ToString("u");
							voucherNode.LastDisplayed = System.DateTime.UtcNow;
							app.TicketsLastDisplayed[voucherNode.ID] = voucherNode.LastDisplayed.ToString("u");

							//update the node so that the change is noted in the notification manager
							voucherNode.SetTag("Ticket.ExpiryReason", "Auto activation");
							app.NodeStore.Update(voucherNode);

							Dictionary<string, string> ActivatedTicketParams = new Dictionary<string, string>();
							ActivatedTicketParams.Add("ticketid", voucherNode.ID);
							ActivatedTicketParams.Add("todt", todate);
							ActivatedTicketParams.Add("activateddt", System.DateTime.UtcNow.ToString("u"));
							ActivatedTicketParams.Add("Ticket_ExpiryReason", "Auto activation");
							app.ActivatedTickets[voucherNode.ID] = ActivatedTicketParams;
							NodeFactory.ActivateServerTicket(app.ApplicationContext, ActivatedTicketParams, (IEnumerable<Core.INode> nodes) =>
							{
								var node = nodes.FirstOrDefault();
								if ((node != null) && (node.Name == "OK"))
								{
									app.ActivatedTickets.Remove(voucherNode.ID);
								}
							});


							// Do we need to enqueue timeouts on any other child tickets?
							if (voucherNode.Tags.ContainsKey("Ticket.Instance") && voucherNode.Tags["Ticket.Instance"] == "1")
							{
								Utilities.CascadeTimeoutsFromParentActivation(app, voucherNode);
							}
						});

						Settings.SerializeTicketsLastDisplayed(app.CurrentActivity, app.TicketsLastDisplayed);
						Settings.SerializeActivatedTickets(app.ApplicationContext, app.ActivatedTickets);

						Task.Run(async () =>
						{
							await app.NodeStore.SaveToCache();
						});

						app.CurrentActivity.RunOnUiThread(() =>
						{
							Toast.MakeText(app.ApplicationContext, msg, Android.Widget.ToastLength.Long).Show();
						});
					}
				}

				return shownAlert;
			}
			catch
			{
				return shownAlert;
			}
		}

		/// <summary>
		/// Gets the available vouchers to auto activates
		/// </summary>
		/// <returns>The available vouchers to auto activates.</returns>
		/// <param name="app">App instance.</param>
		internal static List<Node.Voucher> AvailableAutoActivateVouchers(CoreApplication app)
		{
			List<Node.Voucher> loVouchersAutoActivateInError = null;
			var vouchers = app.NodeStore.Tickets();
			vouchers.ForEach(v =>
			{
				var voucherNode = v as Node.Voucher;
				if (voucherNode["Expiry"] == String.Empty && voucherNode.Tags.ContainsKey("Ticket.AutoActivate"))
				{
					if (loVouchersAutoActivateInError == null)
						loVouchersAutoActivateInError = new List<Node.Voucher>();

					loVouchersAutoActivateInError.Add(voucherNode);
				}
			});

			return loVouchersAutoActivateInError != null ? loVouchersAutoActivateInError : null;
		}


		/// <summary>
		/// Generates a codetype Bitmap, using third party library zxing.
		/// </summary>
		/// <returns>A bitmap</returns>
		/// <param name="_voucherNode">The voucher</param>
		/// <param name="_code">the barcode itself, as text</param>
		/// <param name="_availWidth">width available</param>
		internal static Android.Graphics.Bitmap GenerateBarCodeBitmap(Node.Voucher.BarCode _voucherNode, string _code, int _availWidth)
		{
			// allocate a bitmap
			try
			{
				BitMatrix oCodes = null;

				int width = 0, height = 0;
				switch (_voucherNode.CodeType)
				{
					case "Text":
						break;
					case "UPCA":
						width = _availWidth;
						height = (int)Math.Round(_availWidth * 0.3);

						oCodes = new UPCAWriter().encode(_code, ZXing.BarcodeFormat.UPC_A, width, height, null);
						break;
					case "EAN8":
						width = _availWidth;
						height = (int)Math.Round(_availWidth * 0.3);

						oCodes = new EAN8Writer().encode(_code, ZXing.BarcodeFormat.EAN_8, width, height, null);
						break;
					case "EAN13":
						width = _availWidth;
						height = (int)Math.Round(_availWidth * 0.3);

						oCodes = new EAN13Writer().encode(_code, ZXing.BarcodeFormat.EAN_13, width, height, null);
						break;
					case "Code39":
						width = _availWidth;
						height = (int)Math.Round(_availWidth * 0.3);

						oCodes = new Code39Writer().encode(_code, ZXing.BarcodeFormat.CODE_39, width, height, null);
						break;
					case "Code128":
						width = _availWidth;
						height = (int)Math.Round(_availWidth * 0.3);

						oCodes = new Code128Writer().encode(_code, ZXing.BarcodeFormat.CODE_128, width, height, null);
						break;
					case "ITF":
						width = _availWidth;
						height = (int)Math.Round(_availWidth * 0.3);

						oCodes = new ITFWriter().encode(_code, ZXing.BarcodeFormat.ITF, width, height, null);
						break;
					case "PDF417":
						width = _availWidth;
						height = (int)Math.Round(_availWidth * 0.43);

						PDF417Writer pdf417 = new PDF417Writer();
						oCodes = pdf417.encode(_code, ZXing.BarcodeFormat.PDF_417, width, height);
						break;
					case "QR":
						width = _availWidth;
						height = width;

						oCodes = new QRCodeWriter().encode(_code, ZXing.BarcodeFormat.QR_CODE, width, height, null);
						break;

					case "DataMatrix":
						width = (int)Math.Round(_availWidth * 0.7);
						height = width;

						PDF417Writer pdf447 = new PDF417Writer();
						oCodes = pdf447.encode(_code, ZXing.BarcodeFormat.PDF_417, width, height, null);
						break;
					default:
						break;
				}
				int xx = 5;
				int yy = 5;

				int[] oCodesPixels = new int[oCodes.Width * oCodes.Height];
				for (int y = 0; y < oCodes.Height; y++)
				{
					int offset = y * oCodes.Width;
					for (int x = 0; x < oCodes.Width; x++)
					{
						oCodesPixels[offset + x] = oCodes[x, y] ? Android.Graphics.Color.Black : Android.Graphics.Color.White;
					}
				}

				Android.Graphics.Bitmap outputBitmap = Android.Graphics.Bitmap.CreateBitmap(oCodes.Width, oCodes.Height, Android.Graphics.Bitmap.Config.Argb8888);
				outputBitmap.SetPixels(oCodesPixels, 0, oCodes.Width, 0, 0, oCodes.Width, oCodes.Height);

				if (_voucherNode.CodeType != "QR")
				{
					int[] rec = oCodes.getEnclosingRectangle();
					if ((rec[0] - xx >= 0) && (rec[1] - yy >= 0))
					{
						outputBitmap = Android.Graphics.Bitmap.CreateBitmap(outputBitmap, rec[0] - xx, rec[1] - yy, rec[2] + xx * 2, rec[3] + yy * 2, null, true);
					}
				}
				return outputBitmap;
			}
			catch (Exception ex)
			{
				ConsoleLog(ex);
				return null;
			}
		}


		/// <summary>
		/// Applies the expiry round down rule.
		/// </summary>
		/// <returns>The expiry round down rule.</returns>
		/// <param name="dtExpiresUTC">Expiry Date/time in UTC</param>
		/// <param name="strTicketRoundDownToExpiryTime">time</param>
		/// <param name="boolTreatAsSameDay">boolean</param>
		internal static DateTime ApplyExpiryRoundDownRule(DateTime dtExpiresUTC, string strTicketRoundDownToExpiryTime, bool boolTreatAsSameDay)
		{
			if (!string.IsNullOrEmpty(strTicketRoundDownToExpiryTime))
			{
				// Convert UTC to Local Time
				var dtExpiresLocalTime = dtExpiresUTC.AddMinutes(TimeZoneInfo.Local.GetUtcOffset(System.DateTime.UtcNow).TotalMinutes);
				// Get the target hours and mins to comapre to
				int targethrs = int.Parse(strTicketRoundDownToExpiryTime.Substring(0, 2));
				int targetmins = int.Parse(strTicketRoundDownToExpiryTime.Substring(strTicketRoundDownToExpiryTime.Length - 2));
				// Get the target date to compare to
				DateTime dtTargetTime = new DateTime(dtExpiresLocalTime.Year, dtExpiresLocalTime.Month, dtExpiresLocalTime.Day, targethrs, targetmins, 0);
				// Get previous day target date
				DateTime dtTargetTimePreviousDay = dtTargetTime.AddDays(-1);
				// if the candidate date is today make sure it doesn't round it into the past
				if (dtTargetTimePreviousDay.Date == System.DateTime.Now.Date)
				{
					// Coreect only if the time isn't in the past
					if (dtTargetTimePreviousDay >= System.DateTime.Now)
					{
						dtTargetTime = dtTargetTimePreviousDay;
					}
				}
				// if we're treating the expiry to the previous day of it's supposed to be, do so
				else if (boolTreatAsSameDay)
				{
					dtTargetTime = dtTargetTime.AddDays(-1);
				}

				if (dtExpiresLocalTime > dtTargetTime)
				{
					dtExpiresLocalTime = dtTargetTime;
				}
				// Convert back UTC
				TimeZoneInfo localTimeZone = TimeZoneInfo.Local;
				dtExpiresUTC = dtExpiresLocalTime.AddMinutes(localTimeZone.GetUtcOffset(dtExpiresLocalTime).TotalMinutes * -1);
			}

			return dtExpiresUTC;
		}

		/// <summary>
		/// Calculates the expiry date time UTC.
		/// </summary>
		/// <returns>The expiry date time UTC.</returns>
		/// <param name="app">App instance.</param>
		/// <param name="ticketTTL">renewal time period</param>
		/// <param name="strTicketRoundDownToExpiryTime">round down to expiry time</param>
		internal static DateTime CalculateExpiryDateTimeUTC(CoreApplication app, int ticketTTL, string strTicketRoundDownToExpiryTime, string strLifetimeUnits, bool roundDownToPreviousDay, string ActivationDateTime = "", string TicketTimeout = "")
		{
			DateTime expiryDT;
			expiryDT = new DateTime();

			if (string.IsNullOrEmpty(ActivationDateTime))
			{
				expiryDT = DateTime.UtcNow;
			}
			else
			{
				expiryDT = DateTimeExtensions.ToUTCDateTime(ActivationDateTime).ToUniversalTime();
			}

			if (string.IsNullOrEmpty(strLifetimeUnits))
			{
				// Backwards compatible branch
				expiryDT = expiryDT.AddMinutes(ticketTTL);
			}
			else
			{
				string tmpLifetimeUnits = strLifetimeUnits.ToLowerInvariant();
				if (tmpLifetimeUnits == "minutes")
				{
					expiryDT = expiryDT.AddMinutes(ticketTTL);
				}
				else if (tmpLifetimeUnits == "calendarmonths")
				{
					expiryDT = expiryDT.AddMonths(ticketTTL);
				}
			}
			expiryDT = ApplyExpiryRoundDownRule(expiryDT, strTicketRoundDownToExpiryTime, false);

			// Round down to previous day?
			if (roundDownToPreviousDay && !string.IsNullOrEmpty(strTicketRoundDownToExpiryTime))
			{
				// Convert UTC to Local Time
				DateTime dtExpiresLocalTime = expiryDT.AddMinutes(TimeZoneInfo.Local.GetUtcOffset(System.DateTime.UtcNow).TotalMinutes);
				// Get the target hours and mins to comapre to
				int targethrs = int.Parse(strTicketRoundDownToExpiryTime.Substring(0, 2));
				int targetmins = int.Parse(strTicketRoundDownToExpiryTime.Substring(strTicketRoundDownToExpiryTime.Length - 2));
				// Get the target date to compare to
				DateTime dtTargetTime = new DateTime(dtExpiresLocalTime.Year, dtExpiresLocalTime.Month, dtExpiresLocalTime.Day, targethrs, targetmins, 0);

				DateTime _activatedTime = DateTime.UtcNow;
				if (!string.IsNullOrEmpty(ActivationDateTime))
				{
					_activatedTime = DateTimeExtensions.ToUTCDateTime(ActivationDateTime).ToUniversalTime();
				}
				if (_activatedTime.TimeOfDay <= dtTargetTime.TimeOfDay)
				{
					expiryDT = dtTargetTime.AddDays(-1);
				}
			}

			// Check if the ticket has a time limit on it, if it does then get the earliest time
			if (app.VoucherTimeoutCapsExpiry && !string.IsNullOrEmpty(TicketTimeout))
			{
				DateTime ticketTimeoutDT = DateTimeExtensions.ToUTCDateTime(TicketTimeout).ToUniversalTime();
				if (ticketTimeoutDT < expiryDT)
				{
					expiryDT = ticketTimeoutDT;
				}
			}
			return expiryDT;
		}




		internal enum DeviceConnectionStatus
		{
			Connected,
			Connecting,
			Disconnected
		}

		/// <summary>
		/// Determines if the device is salable to connect to network resources.
		/// </summary>
		/// <returns>The connection status of the device.</returns>
		/// <param name="_context">Context.</param>
		internal static DeviceConnectionStatus DeviceIsConnected(Context _context)
		{
			var connectivityManager = (ConnectivityManager)_context.GetSystemService(Context.ConnectivityService);

			if ((connectivityManager.GetNetworkInfo(ConnectivityType.Mobile) != null && (connectivityManager.GetNetworkInfo(ConnectivityType.Mobile).GetState() == NetworkInfo.State.Connected)) ||
				(connectivityManager.GetNetworkInfo(ConnectivityType.Wifi) != null && (connectivityManager.GetNetworkInfo(ConnectivityType.Wifi).GetState() == NetworkInfo.State.Connected)))
			{
				return DeviceConnectionStatus.Connected;
			}
			else if ((connectivityManager.GetNetworkInfo(ConnectivityType.Mobile) != null && (connectivityManager.GetNetworkInfo(ConnectivityType.Mobile).GetState() == NetworkInfo.State.Connecting)) ||
				(connectivityManager.GetNetworkInfo(ConnectivityType.Wifi) != null && (connectivityManager.GetNetworkInfo(ConnectivityType.Wifi).GetState() == NetworkInfo.State.Connecting)))
			{
				return DeviceConnectionStatus.Connecting;
			}
			else
			{
				return DeviceConnectionStatus.Disconnected;
			}
		}

		internal String GetNetStateDescription(ABS_Browser_Activity _activity, Boolean mobile)
		{
			ConnectivityManager conMan = (ConnectivityManager)_activity.GetSystemService(Context.ConnectivityService);
			NetworkInfo netInfo = conMan.GetNetworkInfo(mobile ? ConnectivityType.Mobile : ConnectivityType.Wifi);
			if (netInfo.IsConnected)
			{
				return "Connected";
			}
			else if (netInfo.IsConnectedOrConnecting)
			{
				return "Connecting";
			}
			else
			{
				return "Disconnected";
			}
		}

		public static bool IsAirplaneModeOn(Context context)
		{
			int state = Android.Provider.Settings.Global.GetInt(context.ContentResolver, Android.Provider.Settings.Global.AirplaneModeOn);
			if (state == 0)
			{
				return false;
			}

			return true;
		}



		/// <summary>
		/// Helper class to share objects across threads
		/// </summary>
		internal class JavaLangObjectWrapper<T> : Java.Lang.Object
		{
			internal readonly T Value;
			internal JavaLangObjectWrapper(T value)
			{ Value = value; }
		}



		/// <summary>
		/// Finds the view with Tag recursively.
		/// </summary>
		/// <returns>The view with Tag recursively.</returns>
		/// <param name="root">Root.</param>
		/// <param name="_tag">Tag.</param>
		internal static List<View> FindViewWithStringTagRecursively(ViewGroup root, string _tag)
		{
			var list = new List<View>();
			int childcount = root.ChildCount;
			for (int index = 0; index < childcount; index++)
			{
				var view = root.GetChildAt(index);
				if (view is ViewGroup)
				{
					list.AddRange(FindViewWithStringTagRecursively((ViewGroup)view, _tag));
				}
				else
				{
					Object tagObj = view.Tag;
					if (tagObj != null)
					{
						try
						{
							String str = ((JavaLangObjectWrapper<String>)view.Tag).Value;
							if (str.StartsWith(_tag)) { list.Add(view); }
						}
						catch (System.Exception ex)
						{
							// we might encounter a tag that isn't a string, meaning that the cast fails so allow the exception
						}
					}
				}
			}
			return list;
		}


		/// <summary>
		/// Check Google Play Services are installed, otherwise give the user the option of installing
		/// </summary>
		/// <param name="context">Activity.</param>
		internal static void CheckGoogleServicesAvailable(Android.App.Activity context)
		{
			CoreApplication app = (CoreApplication)Android.App.Application.Context;

			try
			{
				int errorCode = Android.Gms.Common.GooglePlayServicesUtil.IsGooglePlayServicesAvailable(context);
				if (errorCode != ConnectionResult.Success)
				{
					Android.Gms.Common.GooglePlayServicesUtil.GetErrorDialog(errorCode, context, 1).Show();
				}
			}
			catch (Exception ex1)
			{
				var builder = new AlertDialog.Builder(context);
				builder.SetTitle(app.Localisation.GetStringWithKey("Information"));
				builder.SetMessage(app.Localisation.GetStringWithKey("UpdateGooglePlayServicesBody"));
				builder.SetPositiveButton(app.Localisation.GetStringWithKey("UpdateGooglePlayServices"), (sender, e) =>
				{
					Intent appStoreIntent = new Intent(Intent.ActionView,
											 Android.Net.Uri.Parse(
												 string.Format(
												 "market://details?id=" + "com.google.android.gms")));

					context.StartActivity(appStoreIntent);
				});
				builder.SetNegativeButton(app.Localisation.GetStringWithKey("NoThanks"), (sender, e) =>
				{
					var alertDialog = ((AlertDialog)sender);
					alertDialog.Dismiss();
				});
				builder.Show();
			}
		}

		internal static Boolean IsGooglePlayServicesInstalled(Android.Content.Context context)
		{
			int queryResult = Android.Gms.Common.GooglePlayServicesUtil.IsGooglePlayServicesAvailable(context);
			if (queryResult == ConnectionResult.Success)
			{
				Log.Info("GooglePlayServices", "Google Play Services is installed on this device.");
				return true;
			}

			if (GooglePlayServicesUtil.IsUserRecoverableError(queryResult))
			{
				string errorString = Android.Gms.Common.GooglePlayServicesUtil.GetErrorString(queryResult);
				Log.Error("GooglePlayServices", "There is a problem with Google Play Services on this device: {0} - {1}", queryResult, errorString);
			}
			return false;
		}

		/// <summary>
		/// Sets the enable properties of all subviews of the LinearLayout.
		/// </summary>
		/// <param name="view">View.</param>
		/// <param name="enabled">If set to <c>true</c> enabled.</param>
		internal static void SetViewGroupEnabled(ViewGroup view, bool enabled)
		{
			try
			{
				int childCunt = view.ChildCount;
				for (int i = 0; i < childCunt; i++)
				{
					View child = view.GetChildAt(i);


					if (child is ViewGroup)
					{
						SetViewGroupEnabled((ViewGroup)child, enabled);
					}
					child.Enabled = enabled;
				}
				view.Enabled = enabled;
			}
			catch { }
		}



		/// <returns><c>true</c>, if the device runs Jelly Bean or above, <c>false</c> otherwise.</returns>
		internal static Boolean hasJellyBeanAndAbove()
		{
			return Build.VERSION.SdkInt >= BuildVersionCodes.JellyBean;
		}


		/// <param name="degrees">The number of degrees to rotate the image by if any.</param>
		internal static Bitmap RotateImage(Bitmap b, int degrees)
		{
			if (degrees != 0 && b != null)
			{
				Android.Graphics.Matrix m = new Android.Graphics.Matrix();
				m.SetRotate(degrees, (float)b.Width / 2, (float)b.Height / 2);
				try
				{
					Bitmap b2 = Bitmap.CreateBitmap(
	b, 0, 0, b.Width, b.Height, m, true);
					if (b != b2)
					{
						b.Recycle();
						b = b2;
					}
				}
				catch (Java.Lang.OutOfMemoryError ex)
				{
					// We have no memory to rotate. Return the original bitmap.
				}
			}
			return b;
		}


		/// <param name="targetWidth">The target width of the transformed bitmap.</param>
		/// <param name="targetHeight">The target height of the transformed bitmap.</param>
		/// <param name="scaleUp">If set then source will be enlarged / shrunk to fit within the space.</param>
		internal static Bitmap TransformBitmap(Android.Graphics.Matrix scaler, Android.Graphics.Bitmap source, int targetWidth, int targetHeight, bool scaleUp)
		{
			int deltaX = source.Width - targetWidth;
			int deltaY = source.Height - targetHeight;
			if (!scaleUp && (deltaX < 0 || deltaY < 0))
			{
				// For each dimension, if the picture is smaller than the thumbnail, print
				// it in the center of the thumbnail without scaling or cropping or padding (blank edges).
				//
				// This ensures that whenever we have a tiny image that there's at least one of
				// its dimensions set to match the thumbnail size, so that the cropping code
				// below will get activated and there aren't blank edges. If we ever need to
				// change this code so that it doesn't scale in one dimension, we should ensure
				// that the cropping code below kicks in on the other dimension.

				Android.Graphics.Bitmap b1 = Android.Graphics.Bitmap.CreateBitmap(targetWidth, targetHeight, Android.Graphics.Bitmap.Config.Argb8888);
				Android.Graphics.Canvas canvas = new Android.Graphics.Canvas(b1);

				int deltaXHalf = Math.Max(0, deltaX / 2);
				int deltaYHalf = Math.Max(0, deltaY / 2);
				Android.Graphics.Rect src = new Android.Graphics.Rect(
					deltaXHalf,
					deltaYHalf,
					deltaXHalf + Math.Min(targetWidth, source.Width),
					deltaYHalf + Math.Min(targetHeight, source.Height));
				int dstX = (targetWidth - src.Width()) / 2;
				int dstY = (targetHeight - src.Height()) / 2;
				Android.Graphics.Rect dst = new Android.Graphics.Rect(
					dstX,
					dstY,
					targetWidth - dstX,
					targetHeight - dstY);
				canvas.DrawBitmap(source, src, dst, null);
				return b1;
			}
			float srcwidth = source.Width;
			float srcheight = source.Height;
			float bitmapAspect = (float)srcwidth / (float)srcheight;
			float viewAspect = (float)targetWidth / (float)targetHeight;
			if (bitmapAspect > viewAspect)
			{
				float scale = (float)targetHeight / (float)srcheight;
				if (scale < .9F || scale > 1F)
				{
					scaler.SetScale(scale, scale);
				}
				else
				{
					scaler = null;
				}
			}
			else
			{
				float scale = (float)targetWidth / (float)srcwidth;
				if (scale < .9F || scale > 1F)
				{
					scaler.SetScale(scale, scale);
				}
				else
				{
					scaler = null;
				}
			}

			Bitmap b;
			if (scaler != null)
			{
				// this is used for minithumb and crop, so we want to mFilter here.
				b = Android.Graphics.Bitmap.CreateBitmap(source, 0, 0, source.Width, source.Height, scaler, true);
			}
			else
			{
				b = source;
			}

			int deltaXb = Math.Max(0, b.Width - targetWidth);
			int deltaYb = Math.Max(0, b.Height - targetHeight);
			Android.Graphics.Bitmap b2 = Android.Graphics.Bitmap.CreateBitmap(b, deltaXb / 2, deltaYb / 2, targetWidth, targetHeight);

			if (b != source)
			{
				b.Recycle();
			}

			return b2;
		}



		/// <summary>
		/// Gets the file path of an android.net.Uri.
		/// </summary>
		/// <returns>The path.</returns>
		/// <param name="context">Context.</param>
		/// <param name="uri">URI.</param>
		internal static string GetPath(Context context, Android.Net.Uri uri)
		{

			bool isKitKat = Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat ? true : false;

			if (isKitKat && DocumentsContract.IsDocumentUri(context, uri))
			{
				if (IsExternalStorageDocument(uri))
				{
					string docId = DocumentsContract.GetDocumentId(uri);
					char[] chararr = { ':' };
					string[] splits = docId.Split(chararr);
					string type = splits[0];

					if ("primary" == type.ToLowerInvariant())
					{
						return Android.OS.Environment.GetExternalStoragePublicDirectory(type) + "/" + splits[1];
					}
				}
				else if (IsDownloadsDocument(uri))
				{
					string docId = DocumentsContract.GetDocumentId(uri);
					Android.Net.Uri contentUri = ContentUris.WithAppendedId(Android.Net.Uri.Parse("content://downloads/public_downloads"), long.Parse(docId));
					return GetDataColumn(context, contentUri, null, null);
				}
				else if (IsMediaDocument(uri))
				{
					string docId = DocumentsContract.GetDocumentId(uri);
					char[] chararr = { ':' };
					string[] splits = docId.Split(chararr);
					String type = splits[0];
					Android.Net.Uri contentUri = null;
					if ("image" == type)
					{
						contentUri = MediaStore.Images.Media.ExternalContentUri;
					}
					else if ("video" == type)
					{
						contentUri = MediaStore.Video.Media.ExternalContentUri;
					}
					else if ("audio" == type)
					{
						contentUri = MediaStore.Audio.Media.ExternalContentUri;
					}

					string selection = "_id=?";
					string[] selectionArgs = new string[] { splits[1] };

					return GetDataColumn(context, contentUri, selection, selectionArgs);
				}
			}
			// MediaStore (and general)
			else if (uri.Scheme.ToLowerInvariant() == "content")
			{
				// Return the remote address
				if (IsGooglePhotosUri(uri))
					return uri.PathSegments.Last<string>();
				return GetDataColumn(context, uri, null, null);
			}
			// File
			else if (uri.Scheme.ToLowerInvariant() == "file")
			{
				return uri.Path;
			}


			return null;
		}


		/// <summary>
		/// Returns the data path of the specified Uri.
		/// </summary>
		/// <returns>The data column.</returns>
		/// <param name="context">Context.</param>
		/// <param name="uri">Android.Net.URI.</param>
		/// <param name="selection">String Selection.</param>
		/// <param name="selectionArgs">String Selection arguments.</param>
		internal static string GetDataColumn(Context context, Android.Net.Uri uri, string selection, string[] selectionArgs)
		{
			ICursor cursor = null;
			string column = "_data";
			string[] projection = { column };

			try
			{
				cursor = context.ContentResolver.Query(uri, projection, selection, selectionArgs, (string)null);
				if (cursor != null && cursor.MoveToFirst())
				{
					int index = cursor.GetColumnIndexOrThrow(column);
					return cursor.GetString(index);
				}
			}
			finally
			{
				if (cursor != null)
					cursor.Close();
			}
			return null;
		}



		internal static bool IsExternalStorageDocument(Android.Net.Uri uri)
		{
			return "com.android.externalstorage.documents".Equals(uri.Authority);
		}

		internal static bool IsDownloadsDocument(Android.Net.Uri uri)
		{
			return "com.android.providers.downloads.documents".Equals(uri.Authority);
		}

		internal static bool IsMediaDocument(Android.Net.Uri uri)
		{
			return "com.android.providers.media.documents".Equals(uri.Authority);
		}

		internal static bool IsGooglePhotosUri(Android.Net.Uri uri)
		{
			return "com.google.android.apps.photos.content".Equals(uri.Authority);
		}


		/// <summary>
		/// Gets the bitmap from android.uri path
		/// </summary>
		/// <returns>The bitmap.</returns>
		/// <param name="context">Context.</param>
		/// <param name="path">Path.</param>
		internal static Bitmap GetBitmap(Context context, string path)
		{

			Android.Net.Uri uri = GetImageUri(path);
			System.IO.Stream input = null;

			try
			{
				int IMAGE_MAX_SIZE = 1024;

				input = context.ContentResolver.OpenInputStream(uri);
				BitmapFactory.Options onlyBoundsOptions = new BitmapFactory.Options();
				onlyBoundsOptions.InJustDecodeBounds = true;
				BitmapFactory.DecodeStream(input, null, onlyBoundsOptions);
				input.Close();

				int originalSize = (onlyBoundsOptions.OutHeight > onlyBoundsOptions.OutWidth) ? onlyBoundsOptions.OutHeight : onlyBoundsOptions.OutWidth;

				int scale = 1;
				if (originalSize > IMAGE_MAX_SIZE || onlyBoundsOptions.OutWidth > IMAGE_MAX_SIZE)
				{
					scale = (int)Math.Pow(2, (int)Math.Round((Math.Log(IMAGE_MAX_SIZE / (double)Math.Max(onlyBoundsOptions.OutHeight, onlyBoundsOptions.OutWidth)) / Math.Log(0.5))));
				}

				BitmapFactory.Options bitmapOptions = new BitmapFactory.Options();
				bitmapOptions.InSampleSize = scale;
				input = context.ContentResolver.OpenInputStream(uri);
				Bitmap bitmap = BitmapFactory.DecodeStream(input, null, bitmapOptions);
				input.Close();
				return bitmap;
			}
			catch (Exception e)
			{
				Log.Error(context.GetType().Name, e.Message);
			}

			return null;
		}



		/// <summary>
		/// Returns an Android.Net.Uri from a path.
		/// </summary>
		/// <returns>The image URI.</returns>
		/// <param name="path">Path.</param>
		internal static Android.Net.Uri GetImageUri(string path)
		{
			return Android.Net.Uri.FromFile(new Java.IO.File(path));
		}

		/// <param name="croppedImage">Cropped image.</param>
		/// <param name="jpgQuality">The quality of the jpg between 0-100.</param>
		internal static String EncodeBitmapToBase64Jpg(Bitmap croppedImage, int jpgQuality)
		{
			try
			{
				MemoryStream ms = new MemoryStream();
				croppedImage.Compress(Bitmap.CompressFormat.Jpeg, jpgQuality, ms);
				Byte[] byteImage = ms.ToArray();
				string encodedImage = Android.Util.Base64.EncodeToString(byteImage, Android.Util.Base64Flags.Default);
				return encodedImage;
			}
			catch (Exception ex)
			{

			}
			return null;
		}

		/// <param name="encodedImage">string - Encoded image.</param>
		internal static Bitmap DecodeBase64JpgToBitmap(string encodedImage)
		{
			try
			{
				Byte[] decodedString = Android.Util.Base64.Decode(encodedImage, Android.Util.Base64Flags.Default);
				Bitmap decodedByte = BitmapFactory.DecodeByteArray(decodedString, 0, decodedString.Length);
				return decodedByte;
			}
			catch (Exception ex)
			{

			}
			return null;
		}


		/// <returns>Returns a new bitmap with the correct aspect ratio if crop is false.
		///In portrait orientation the height is multiplied by device aspect ratio to correct bitmap scaling.
		///In landscape orientation the width is multipled by device asepct ratio to correct bitmap scaling.</returns>
		/// <param name="originalBitmap">Original bitmap.</param>
		internal static Bitmap ResizeBitmapWithAspect(Bitmap originalBitmap, float width, float height)
		{
			try
			{
				Bitmap outBmp = Bitmap.CreateBitmap((int)width, (int)height, Android.Graphics.Bitmap.Config.Argb8888);
				float ogWidth = originalBitmap.Width;
				float ogHeight = originalBitmap.Height;
				Canvas imageCanvas = new Canvas(outBmp);
				float imageScale = width / ogWidth;
				float left = 0;
				float top = (height - ogHeight * imageScale) / 2;
				Android.Graphics.Matrix transformation = new Android.Graphics.Matrix();
				transformation.PostTranslate(left, top);
				transformation.PreScale(imageScale, imageScale);
				Android.Graphics.Paint paint = new Android.Graphics.Paint();
				paint.FilterBitmap = true;
				imageCanvas.DrawBitmap(originalBitmap, transformation, paint);
				return outBmp;
			}
			catch (Exception ex)
			{

			}
			return null;
		}
		internal static Bitmap CreatePaddedBitmap(Bitmap sourceBitmap, int padX, int padY)
		{
			try
			{
				Bitmap bmOverlay = Bitmap.CreateBitmap(sourceBitmap.Width + padX, sourceBitmap.Height + padY, Android.Graphics.Bitmap.Config.Argb8888);
				Canvas canvas = new Canvas(bmOverlay);
				canvas.DrawARGB(255, 255, 255, 255);
				canvas.DrawBitmap(sourceBitmap, padX / 2, padY / 2, null);
				return bmOverlay;
			}
			catch (Exception ex)
			{

			}
			return null;
		}

		internal class Security
		{
			internal static readonly String Salt = "AES_SALT_PLACEHOLDER";


			internal static string GenerateAuthHeader(string strID, string strAuthToken)
			{
				// first get signed data from Input Data
				string inputvalue = strID + strAuthToken;

				var signedData = GenerateSHA1(inputvalue);

				var authdata = signedData + "|" + strID;

				return authdata;

			}
			internal static String GenerateSHA1(String value)
			{
				byte[] bytes = System.Text.Encoding.ASCII.GetBytes(value);
				string result = String.Empty;

				using (var sha1 = new System.Security.Cryptography.SHA1Managed())
				{
					byte[] shaResult = sha1.ComputeHash(bytes);
					result = String.Concat(shaResult.Select(x => x.ToString("X2")));
				}

				return result;
			}

			internal static String GenerateMD5(String value)
			{
				var bytes = System.Text.Encoding.Default.GetBytes(value);
				try
				{
					var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();

					byte[] result = md5.ComputeHash(bytes);

					var sb = "";

					for (var i = 0; i < result.Length; i++)
					{
						byte val = result[i];

						if (val < 16)
						{
							sb = sb + "0" + val.ToString("x");
						}
						else
						{
							sb += val.ToString("x");

						}
					}

					return sb;

				}
				catch
				{
					throw;

				}
			}

			internal static String GetMd5Hash(String input)
			{
				System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create();

				byte[] data = md5Hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));

				var sBuilder = new System.Text.StringBuilder();

				for (int i = 0; i < data.Length; i++)
				{
					sBuilder.Append(data[i].ToString("x2"));
				}
				return sBuilder.ToString();
			}


			public static byte[] AesEncrypt(CoreApplication app, String data, String dataIV)
			{
				byte[] keyBytes = GenerateSHA256Data(Salt + dataIV, System.Text.Encoding.UTF8);
				byte[] ivBytes = GenerateSHA256Data(dataIV, System.Text.Encoding.UTF8).Take(16).ToArray();
				byte[] dataBytes = GenerateSHA1Data(data);

				return AesEncrypt(dataBytes, keyBytes, ivBytes);
			}

			internal static byte[] GenerateSHA256Data(string value, System.Text.Encoding encoding)
			{
				byte[] bytes = encoding.GetBytes(value);
				using (var sha256 = new System.Security.Cryptography.SHA256Managed())
				{
					return sha256.ComputeHash(bytes);
				}
			}

			internal static byte[] GenerateSHA1Data(string Input)
			{
				System.Security.Cryptography.HashAlgorithm algorithm = new System.Security.Cryptography.SHA1Managed();
				byte[] inputbytes = System.Text.Encoding.UTF8.GetBytes(Input);
				return algorithm.ComputeHash(inputbytes);
			}


			internal static byte[] AesEncrypt(byte[] inputBytes, byte[] keyBytes, byte[] ivBytes)
			{
				// Declare the stream used to hold the encrypted text.
				byte[] outputBytes = null;

				// Create the streams used for encryption.
				using (System.IO.MemoryStream msEncrypt = new System.IO.MemoryStream())
				{
					using (System.Security.Cryptography.CryptoStream csEncrypt = new System.Security.Cryptography.CryptoStream(msEncrypt, GetCryptoAlgorithm().CreateEncryptor(keyBytes, ivBytes), System.Security.Cryptography.CryptoStreamMode.Write))
					{


						//Write all data to the stream.
						csEncrypt.Write(inputBytes, 0, inputBytes.Length);

					}
					// Return the encryp ted bytes from the memory stream. 
					outputBytes = msEncrypt.ToArray();
				}
				return outputBytes;
			}

			internal static System.Security.Cryptography.AesManaged GetCryptoAlgorithm()
			{
				return new System.Security.Cryptography.AesManaged
				{
					Padding = System.Security.Cryptography.PaddingMode.PKCS7,
					Mode = System.Security.Cryptography.CipherMode.CBC,
					KeySize = 256,
					BlockSize = 128
				};
			}

			internal static class Crypto
			{
				internal static byte[] SignWithRSAAndSHA1(byte[] dataIn, String privateRSAKey_PEM)
				{

					AsymmetricCipherKeyPair keyPair = null;
					using (var reader = new System.IO.StringReader(privateRSAKey_PEM))
					{
						var pemReader = new PemReader(reader);
						keyPair = (AsymmetricCipherKeyPair)pemReader.ReadObject();
					}
					var csp = new System.Security.Cryptography.RSACryptoServiceProvider();
					RsaPrivateCrtKeyParameters privateCrtKeyParams = (RsaPrivateCrtKeyParameters)keyPair.Private;
					System.Security.Cryptography.RSAParameters rsaParameters = DotNetUtilities.ToRSAParameters(privateCrtKeyParams);

					//Import key parameters into RSA.
					csp.ImportParameters(rsaParameters);

					var sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
					var signatureBytes = sha1.ComputeHash(dataIn);

					var data = csp.SignHash(signatureBytes, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA1"));

					return data;
				}
				internal static bool VerifySignatureWithRSAAndSHA1(byte[] dataIn, byte[] dataSig, String publicRSAKey_PEM)
				{
					RsaKeyParameters publicKeyParam = null;
					using (var reader = new System.IO.StringReader(publicRSAKey_PEM))
					{
						var pemReader = new PemReader(reader);
						publicKeyParam = (RsaKeyParameters)pemReader.ReadObject();
					}
					var csp = new System.Security.Cryptography.RSACryptoServiceProvider();
					System.Security.Cryptography.RSAParameters rsaParameters = DotNetUtilities.ToRSAParameters(publicKeyParam);

					//Import key parameters into RSA.
					csp.ImportParameters(rsaParameters);

					var sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
					var signatureBytes = sha1.ComputeHash(dataIn);

					var outdata = csp.VerifyHash(signatureBytes, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA1"), dataSig);

					return outdata;
				}
			}


		}


		internal static void ConsoleLog()
		{

		}
		internal static void ConsoleLog(Exception ex)
		{

		}
		internal static void ConsoleLog(int intValue)
		{

		}
		internal static void ConsoleLog(Object objValue)
		{

		}
		internal static void ConsoleLog(string FormatString, params object[] Values)
		{

		}
		internal static void ConsoleLog(string Message)
		{

		}





		/// <summary>
		/// Register this dev/app with the GCM service
		/// </summary>
		internal static void RegisterForGCM(Context context)
		{
			string regId = Gcm.Client.GcmClient.GetRegistrationId(context);

			if (string.IsNullOrEmpty(regId))
			{
				Gcm.Client.GcmClient.Register(context, GcmBroadcastReceiver.SENDER_IDS);
			}
		}


		/// <summary>
		/// Gets the android advertising I.d.
		/// </summary>
		/// <returns>The android advertising I.d.</returns>
		/// <param name="context">Context.</param>
		internal static string GetAndroidAdvertisingID(Android.Content.Context context)
		{
			AdvertisingIdClient.Info idInfo = null;
			try
			{
				idInfo = AdvertisingIdClient.GetAdvertisingIdInfo(context);
			}
			catch
			{
				return String.Empty;
			}

			return idInfo.Id;
		}


		internal static string GetAppsFlyerID(Android.Content.Context context, string appsFlyerKey)
		{
			CoreApplication app = (CoreApplication)context.ApplicationContext;

			if (app.CurrentActivity != null)
			{
				app.CurrentActivity.RunOnUiThread(() =>
				{
					AppsFlyerLib.Instance.StartTracking(app.CurrentActivity.Application, appsFlyerKey);

					AppsFlyerLib.Instance.RegisterConversionListener(context, new AppsFlyerConversionDelegate());
				});

				try
				{
					return AppsFlyerLib.Instance.GetAppsFlyerUID(context);
				}
				catch
				{
					return String.Empty;
				}
			}

			return String.Empty;
		}

		public class AppsFlyerConversionDelegate : Java.Lang.Object, IAppsFlyerConversionListener
		{
			public AppsFlyerConversionDelegate()
			{
				Console.WriteLine("AppsFlyerConversionDelegate called");
			}

			public void OnAppOpenAttribution(IDictionary<string, string> p0)
			{
				Console.WriteLine("OnAppOpenAttribution = " + p0.ToString());
			}

			public void OnAttributionFailure(string p0)
			{
				Console.WriteLine("OnAttributionFailure = " + p0);
			}

			public void OnInstallConversionDataLoaded(IDictionary<string, string> p0)
			{
				foreach (KeyValuePair<string, string> kvp in p0)
				{
					Console.WriteLine(kvp.Key + " = " + kvp.Value);
				}
			}

			public void OnInstallConversionFailure(string p0)
			{
				Console.WriteLine("OnInstallConversionFailure = " + p0);
			}
		}


	}
}
