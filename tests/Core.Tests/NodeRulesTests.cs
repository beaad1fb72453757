/*
 * Checks the node model's own rules on JSON shaped like the server's, going in through
 * NodeFactory.FromJson. The tests cover the class chosen for each Type string, the round trip
 * through ToJsonObject, value and tag conversions, ToXml output, UTC date parsing and voucher
 * status. NinePatchEditor is tested on PNG bytes that Png and Chunk build in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Core.Tests
{
	// The node model's own rules, as the server's node JSON reaches them.
	public class NodeRulesTests
	{
		/// <summary>
		/// Single throws unless the JSON gives exactly one node.
		/// </summary>
		static INode Parse (string json)
		{
			return NodeFactory.FromJson (json).Single ();
		}

		[Fact]
		public void TypeStringPicksTheDeepestNestedNodeClass ()
		{
			// An unknown last segment falls back to the nearest known parent class, an unrelated
			// Type gives plain Node, and text that is not JSON gives no nodes at all.
			var nodes = NodeFactory.FromJson (@"[{""ID"":""a"",""Type"":""Node.Media.Image""},{""ID"":""b"",""Type"":""Node.Voucher.BarCode""},
				{""ID"":""c"",""Type"":""Node.Media.Unknown""},{""ID"":""d"",""Type"":""Something""}]").ToList ();
			Assert.IsType<Node.Media.Image> (nodes [0]);
			Assert.IsType<Node.Voucher.BarCode> (nodes [1]);
			Assert.IsType<Node.Media> (nodes [2]);
			Assert.Equal (typeof (Node), nodes [3].GetType ());
			Assert.Empty (NodeFactory.FromJson ("not json"));
		}

		[Fact]
		public void NodeJsonRoundTripsThroughToJsonObject ()
		{
			var node = Parse (@"{""ID"":""n1"",""Type"":""Node.Link"",""Name"":""Tickets"",""SortOrder"":3,""Tags"":{""Style.Cell.Height"":""40""}}");
			var copy = Parse (node.ToJsonObject ().ToString ());
			Assert.IsType<Node.Link> (copy);
			Assert.Equal ("Tickets", copy.Name);
			Assert.Equal (3, copy.SortOrder);
			Assert.Equal ("40", copy.GetTag ("Style.Cell.Height"));
		}

		[Fact]
		public void ValuesAndTagsFollowTheirStringRules ()
		{
			// GetValue<bool> accepts both "1" and "true", whereas TagValueIsTrue is expected to
			// accept "1" but not "true"; a missing value gives the type's default, 0 for int.
			var node = Parse (@"{""ID"":""n1"",""Type"":""Node"",""Flag"":""1"",""Other"":""true"",""Count"":""7"",""Price"":2.5,
				""When"":""2026-03-04 05:06:07Z"",""Tags"":{""On"":""1"",""Off"":""true""}}");
			Assert.True (node.GetValue<bool> ("Flag"));
			Assert.True (node.GetValue<bool> ("Other"));
			Assert.Equal (7, node.GetValue<int> ("Count"));
			Assert.Equal (2.5, node.GetValue<double> ("Price"));
			// Both sides are compared in UTC, so the check holds whatever kind of DateTime
			// GetValue returns.
			Assert.Equal (new DateTime (2026, 3, 4, 5, 6, 7, DateTimeKind.Utc), node.GetValue<DateTime> ("When").ToUniversalTime ());
			Assert.Equal (0, node.GetValue<int> ("Missing"));
			Assert.True (node.TagValueIsTrue ("On"));
			Assert.False (node.TagValueIsTrue ("Off"));
			Assert.False (node.TagValueIsTrue ("Missing"));
		}

		[Fact]
		public void ToXmlLeavesOutTheHeaderFieldsAndKeepsTagsAndChildren ()
		{
			var node = Parse (@"{""ID"":""n1"",""Type"":""Node.Link"",""Name"":""Go"",""TTL"":5,""Tags"":{""I:Style.Icon"":""x.png""}}");
			node.Children = new [] { Parse (@"{""ID"":""c1"",""Type"":""Node"",""Name"":""Child""}") };
			// ToXml output is URL-decoded before parsing; Type and TTL are expected as attributes,
			// the "I:" prefix is dropped from the tag key, and the child keeps its ID as an
			// attribute.
			var xml = System.Xml.Linq.XElement.Parse (System.Web.HttpUtility.UrlDecode (node.ToXml ()));
			Assert.Equal ("Node.Link", (string) xml.Attribute ("Type"));
			Assert.Equal ("5", (string) xml.Attribute ("TTL"));
			Assert.Equal ("Go", (string) xml.Element ("Name"));
			Assert.Null (xml.Element ("ID"));
			Assert.Equal ("x.png", xml.Element ("Tags").Element ("Tag").Value);
			Assert.Equal ("Style.Icon", (string) xml.Element ("Tags").Element ("Tag").Attribute ("key"));
			Assert.Equal ("c1", (string) xml.Element ("Children").Element ("Node").Attribute ("ID"));
		}

		[Fact]
		public void UtcDatesParseTheServerFormatThenAnyDateElseMinValue ()
		{
			// The server's "Z" format is read as UTC, a bare date still parses, and unparseable
			// text gives DateTime.MinValue.
			Assert.Equal (new DateTime (2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), "2026-01-02 03:04:05Z".ToUTCDateTime ().ToUniversalTime ());
			Assert.Equal (new DateTime (2026, 1, 2), "2026-01-02".ToUTCDateTime ().Date);
			Assert.Equal (DateTime.MinValue, "never".ToUTCDateTime ());
		}

		[Fact]
		public void VoucherStatusIsInvalidForNodesThatAreNoVoucher ()
		{
			Assert.Equal (Voucher.VoucherStatus.invalid, Voucher.GetVoucherStatus (Parse (@"{""ID"":""n"",""Type"":""Node.Link""}"), null));
			Assert.Equal (Voucher.VoucherStatus.invalid, Voucher.GetVoucherStatus (null, null));
		}

		[Fact]
		public void NinePatchInsetsComeFromTheCompiledChunk ()
		{
			// Put stores each value big-endian in four bytes; the divisions 2 to 8 across and 3 to
			// 7 down in a 10-pixel image leave 2 pixels on each side and 3 above and below, hence
			// {3, 2, 3, 2}.
			var chunk = new byte [32 + 16];
			chunk [1] = 2;
			chunk [2] = 2;
			void Put (int offset, int value) { chunk [offset] = (byte) (value >> 24); chunk [offset + 1] = (byte) (value >> 16); chunk [offset + 2] = (byte) (value >> 8); chunk [offset + 3] = (byte) value; }
			Put (12, 1); Put (16, 2); Put (20, 3); Put (24, 4);
			Put (32, 2); Put (36, 8); Put (40, 3); Put (44, 7);
			var editor = new NinePatchEditor (Png (10, 10, chunk));
			Assert.True (editor.IsNinePatch);
			Assert.Equal ("{3, 2, 3, 2}", editor.NinePatchInsets.ToString ());
			Assert.Equal ("{3, 2, 4, 1}", editor.PaddingInsets.ToString ());
			Assert.Equal (10, editor.ImageSize.Width);
			// Without the chunk the same kind of image is not a nine-patch.
			Assert.False (new NinePatchEditor (Png (4, 4, null)).IsNinePatch);
		}

		// A grey PNG of the given size, with an npTc chunk when one is given.
		static byte[] Png (int width, int height, byte[] npTc)
		{
			// After the standard PNG signature comes IHDR with only the low byte of width and
			// height set, so sizes must stay below 256; bit depth 8 with colour type 0 makes the
			// image greyscale.
			var png = new MemoryStream ();
			png.Write (new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
			var header = new byte [13];
			header [3] = (byte) width;
			header [7] = (byte) height;
			header [8] = 8;
			Chunk (png, "IHDR", header);
			if (npTc != null)
				Chunk (png, "npTc", npTc);
			var raw = new MemoryStream ();
			// Each row is a zero filter byte plus width zero pixels; leaveOpen keeps raw readable
			// after disposing z flushes the compressed data.
			using (var z = new ZLibStream (raw, CompressionLevel.Optimal, true))
				for (int y = 0; y < height; y++)
					z.Write (new byte [width + 1]);
			Chunk (png, "IDAT", raw.ToArray ());
			Chunk (png, "IEND", new byte [0]);
			return png.ToArray ();
		}

		static void Chunk (Stream png, string type, byte[] data)
		{
			var body = Encoding.ASCII.GetBytes (type).Concat (data).ToArray ();
			// PNG wants a big-endian length, so BitConverter's bytes are reversed, which assumes a
			// little-endian host; the CRC covers the type and the data but not the length.
			png.Write (BitConverter.GetBytes (data.Length).Reverse ().ToArray ());
			png.Write (body);
			var crc = new Hjg.Pngcs.Zlib.CRC32 ();
			crc.Update (body, 0, body.Length);
			png.Write (BitConverter.GetBytes ((uint) crc.GetValue ()).Reverse ().ToArray ());
		}
	}
}
