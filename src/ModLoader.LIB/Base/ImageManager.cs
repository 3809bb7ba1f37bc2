using System.Collections.Generic;
using System.Linq;
using static ModLoader;
using Welremex.Helpers;
using Shared;
using Shared.Networking;

namespace Welremex
{
  [ModManager]
  public static class ImageManager
  {
    /// <summary>
    /// All the images that are loaded into the game
    /// <para>Key: identifier, Value: index in the file table, reference is needed to get the image</para>
    /// </summary>
    public static Dictionary<string, int> ImageList { get; set; }

    /// <summary>Data that gets sent to all clients that connect to send the image list</summary>
    public static byte[] NetworkPacket { get; set; }

    [ModCallback(EModCallbackType.AfterSelectedWorld, "welremex.imagemanager.loadingimages")]
    public static void AfterWorldLoad()
    {
      Dictionary<string, string> imagePathDictionary = new Dictionary<string, string>();
      Callbacks.OnLoadingImages.Invoke(imagePathDictionary);

      // Keys come from a dictionary, so they are unique. Each value becomes the file-table index
      // returned by StartLoading, not the path.
      ImageList = imagePathDictionary.ToDictionary(kvp => kvp.Key, kvp =>
      {
        string path = IOHelper.SimplifyRelativeDirectory(kvp.Value, "");
        return ServerManager.FileTable.StartLoading(path, ECachedFileType.Image).value;
      });

      // The packet is built once per world load and the same bytes go to every client. Changes to
      // ImageList after this point are not sent.
      using (ByteBuilder packet = ByteBuilder.Get())
      {
        packet.Write(ClientMessageType.ImageSettings);
        using (ByteBuilder json = ByteBuilder.Get())
        {
          JSONHelper.SerializeToMemory(json, ImageList);
          packet.WriteCompressed(json);
        }
        NetworkPacket = packet.ToArray();
      }
    }


    /// <summary>
    /// Runs at priority -1000 and only resends the cached bytes. Those bytes are null until
    /// AfterWorldLoad has run.
    /// </summary>
    [ModCallback(EModCallbackType.OnPlayerConnectedLate, "welremex.imagemanager.sendimagesettings", -1000f)]
    public static void OnPlayerConnectedEarly(Players.Player player)
    {
      NetworkWrapper.Send(NetworkPacket, player);
    }
  }
}
