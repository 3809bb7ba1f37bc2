/*
 * Builds and parses the packets that set or clear floating text on a sign at a block position.
 * SendText and SendClearText fill a builder from ByteBuilder.Get and send it to one player. The
 * packets start with a message type, which the Parse methods do not read, so the reader must
 * already be past it when they are called.
 */
using Newtonsoft.Json.Linq;
using NetworkUI;
using Welremex;
using Shared.Networking;
using TMPro;
using UnityEngine;

namespace NetworkUI
{
	public static class SignText
	{
		public struct Config
		{
			public Vector3 Offset;
			public Vector3 Direction;
			public float Height;
			public float Width;

			public Config(JObject config)
			{
				Offset = new Vector3(config.Value<float>("offsetx"), config.Value<float>("offsety"), config.Value<float>("offsetz"));
				Direction = new Vector3(config.Value<float>("dirx"), config.Value<float>("diry"), config.Value<float>("dirz"));
				Height = config.Value<float>("height");
				Width = config.Value<float>("width");
			}

			/// <summary>
			/// Writes offset, direction, height, then width; ReadFrom reads the same order, and
			/// this sequence follows the text in SendTextPacket.
			/// </summary>
			public void WriteTo(Welremex.ByteBuilder b)
			{
				b.Write(this.Offset);
				b.Write(this.Direction);
				b.Write(this.Height);
				b.Write(this.Width);
			}

			public void ReadFrom(Welremex.ByteReader r)
			{
				Offset = r.ReadVector3Single();
				Direction = r.ReadVector3Single();
				Height = r.ReadF32();
				Width = r.ReadF32();
			}
		}

		public static void SendText(Players.Player player, Welremex.Vector3Int position, string text, Config config)
			{
				// Empty or whitespace-only text sends nothing at all, so removing a sign's text
				// takes SendClearText.
				if (string.IsNullOrWhiteSpace(text))
				{
					return;
				}
				
				using (ByteBuilder b = ByteBuilder.Get())
				{
					SendTextPacket(position, text, config, b);
					NetworkWrapper.Send(b, player);
				}
			}
			
			public static void SendClearText(Players.Player player, Welremex.Vector3Int position)
			{
				using (ByteBuilder b = ByteBuilder.Get())
				{
					ClearTextPacket(b, position);
					NetworkWrapper.Send(b, player);
				}
			}
			
			public static void SendTextPacket(Welremex.Vector3Int position, string text, Config config, ByteBuilder b)
			{
				b.Write(ClientMessageType.SignTextSet);
				b.WriteVariable(position);
				b.Write(text);
				config.WriteTo(b);
			}
			
			public static void ClearTextPacket(ByteBuilder b, Welremex.Vector3Int position)
			{
				b.Write(ClientMessageType.SignTextClear);
				b.WriteVariable(position);
			}

			/// <summary>
			/// Reads position, text and config in the order SendTextPacket writes them after its
			/// message type.
			/// </summary>
			public static void ParseReceiveText(Welremex.ByteReader reader, out Welremex.Vector3Int position, out string text, out Config config)
			{
				position = reader.ReadVariableVector3Int();
				text = reader.ReadString();
				config = new Config();
				config.ReadFrom(reader);
			}
			
			public static void ParseClearText(Welremex.ByteReader reader, out Welremex.Vector3Int position)
			{
				position = reader.ReadVariableVector3Int();
			}
	}
}
