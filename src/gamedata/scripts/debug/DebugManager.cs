/*
 * Draws an in-game debug panel with Unity's immediate-mode GUI and hosts two texture maintenance
 * tools. OnGUI runs a small menu state machine (None, Main, Texture, then one tool). Below the
 * menu it draws two timing graphs plus memory, entity, chunk, time and network counters in every
 * state, and adds per-player Steam connection details when players are connected. Awake publishes
 * the instance through a static field so other code can reach the graphs, LateUpdate advances them
 * and OnDestroy destroys their textures. Each texture tool scans the file table on Initialize and
 * measures every matching image in a Burst job; a button press then rewrites one file in place as
 * PNG.
 */
using Shared;
using Steamworks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Profiling;
using Unity.Burst;
using Unity.Jobs;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace DebugState
{
    public class DebugManager : MonoBehaviour
    {
        /// <summary>
        /// Returns null while no DebugManager has run Awake, so callers must check the result
        /// before using the graph.
        /// </summary>
        public static WelremexDebug.Graph StaticAsyncWaitingGraph
        {
            get
            {
                return internalInstance != null ? internalInstance.AsyncWaitingGraph : null;
            }
        }
        /// <summary>
        /// Follows the same null rule as the async graph; both read the instance stored by the most
        /// recent Awake.
        /// </summary>
        public static WelremexDebug.Graph StaticMainScriptTimeGraph
        {
            get
            {
                return internalInstance != null ? internalInstance.MainScriptTimeGraph : null;
            }
        }

        /// <summary>
        /// Each Awake overwrites the static instance, so with several managers the static accessors
        /// follow the last one to wake. Both graphs are built here at 275 by 70 and are not
        /// recreated when the component is re-enabled.
        /// </summary>
        void Awake()
        {
            internalInstance = this;

            AsyncWaitingGraph = new WelremexDebug.Graph(275, 70);
            MainScriptTimeGraph = new WelremexDebug.Graph(275, 70);
        }
        void OnEnable()
        {
            scroll = Vector2.zero;
            // GetWorldCorners fills exactly four entries, so the buffer is sized to 4 and reused
            // on every OnGUI call rather than allocated per frame.
            corners = new Vector3[4];
        }
        void LateUpdate()
        {
            // Both graphs advance once per frame, after all Update calls, with the same argument.
            AsyncWaitingGraph.Update(0.1);
            MainScriptTimeGraph.Update(0.1);
        }
        void OnDestroy()
        {
            // Textures are Unity objects that garbage collection does not release, so they are
            // destroyed explicitly along with the component.
            Destroy(AsyncWaitingGraph.Texture);
            Destroy(MainScriptTimeGraph.Texture);
        }
        void OnGUI()
        {
            UnityWrapper immp = UnityWrapper.Instance;

            // World corners come back as bottom-left, top-left, top-right, bottom-right and are
            // used directly as screen pixels. Screen y grows upward while IMGUI y grows downward,
            // so the top-left corner's y is flipped against Screen.height. Width is the right x
            // minus the left x, and height is the top y minus the bottom y.
            GetComponent<RectTransform>().GetWorldCorners(corners);
            GUILayout.BeginArea(new Rect(corners[1].x, Screen.height - corners[1].y, corners[3].x - corners[0].x, corners[2].y - corners[0].y));
            scroll = GUILayout.BeginScrollView(scroll);

            // Only one menu branch draws per call, and a button click changes menuState for the
            // next GUI pass. Closing a tool drops its instance and its results and returns to the
            // texture submenu.
            if (menuState == EMenuState.NormalmapNerfTool)
            {
                if (GUILayout.Button("Close normalmapNerf Tool"))
                {
                    normalmapNerfTool = null;
                    menuState = EMenuState.Texture;
                }
                if (normalmapNerfTool != null)
                {
                    normalmapNerfTool.OnGUI();
                }
            }
            else if (menuState == EMenuState.HeightmapTool)
            {
                if (GUILayout.Button("Close Heightmap Tool"))
                {
                    heightmapTool = null;
                    menuState = EMenuState.Texture;
                }
                if (heightmapTool != null)
                {
                    heightmapTool.OnGUI();
                }
            }
            else if (menuState == EMenuState.Texture)
            {
                if (GUILayout.Button("Heightmap Tool"))
                {
                    menuState = EMenuState.HeightmapTool;
                    // Initialize runs synchronously inside the click, loading and measuring every
                    // heightmap file before this GUI pass continues.
                    heightmapTool = new HeightmapTool();
                    heightmapTool.Initialize();
                }

                if (GUILayout.Button("Normalmap Nerf tool"))
                {
                    menuState = EMenuState.NormalmapNerfTool;
                    // Runs the same synchronous scan as the heightmap tool, but over normal map
                    // files.
                    normalmapNerfTool = new NormalmapTool();
                    normalmapNerfTool.Initialize();
                }
                if (GUILayout.Button("Close Texture Tools"))
                {
                    menuState = EMenuState.Main;
                }
            }
            else if (menuState == EMenuState.Main)
            {
                if (GUILayout.Button("Open spreadsheet printer"))
                {
                    // Passing true lets the search find the printer while its object is inactive,
                    // which is the state this button changes.
                    FindObjectOfType<PrintSpreadsheetOnGUI>(true).gameObject.SetActive(true);
                }
                if (GUILayout.Button("Open Texture Tools"))
                {
                    menuState = EMenuState.Texture;
                }
                if (GUILayout.Button("GC.Collect()"))
                {
                    immp.FullGCCollect();
                }
                if (GUILayout.Button("Dump Memory"))
                {
                    immp.DumpHeapMemory();
                }
                if (GUILayout.Button("Generate Callback Docs"))
                {
                    immp.GenCallbackDocs();
                }
                if (GUILayout.Button("Check Locales"))
                {
                    immp.CheckLocale();
                }
                if (GUILayout.Button("Check Reachability"))
                {
                    immp.CheckDataReachability();
                }
                if (GUILayout.Button("Hide Buttons"))
                {
                    menuState = EMenuState.None;
                }
            }
            else
            {
                if (GUILayout.Button("Show Buttons"))
                {
                    menuState = EMenuState.Main;
                }
            }
            GUILayout.Label("Mainthread time");
            GUILayout.Box(MainScriptTimeGraph.Texture);
            GUILayout.Label("Async processing time");
            GUILayout.Box(AsyncWaitingGraph.Texture);

            // Both pairs go through ToMB, so any value under 1 MiB prints as 0.
            GUILayout.Label(string.Format("GC mem (used, total): ({0}, {1})", ToMB(Profiler.GetMonoUsedSizeLong()), ToMB(Profiler.GetMonoHeapSizeLong())));
            GUILayout.Label(string.Format("Unity mem (alloc, res): ({0}, {1})", ToMB(Profiler.GetTotalAllocatedMemoryLong()), ToMB(Profiler.GetTotalReservedMemoryLong())));
            
            GUILayout.Label(string.Format("PreviousFrameTimeSecs: {0}", (float)Welremex.Time.SecondsLastFrame));
            
            GUILayout.Label(string.Format("Players, NPCs, Monsters: {0}, {1}, {2}", Players.ConnectedPlayers.Count, NPC.NPCTracker.Count, Monsters.MonsterTracker.Count));
            GUILayout.Label(string.Format("Chunks (now, prio-q, q): {0}, {1}, {2}", ChunkUpdating.ChunkCount, ServerManager.ChunkQueue.CalculatePriorityQueueSize(), ServerManager.ChunkQueue.CalculateMiscQueueSize()));
            GUILayout.Label("Time (date): " + TimeCycle.FullDate);
            GUILayout.Label(string.Format("Sim-seconds, sim-speed): ({0}, {1})", ServerTime.SecondsSinceStart, ServerTime.ReachedSimSpeed));
            GUILayout.Label(string.Format("Bytes-in inc overhead/lz4: {0}", Shared.Networking.NetworkStatistics.BytesReceived));
            GUILayout.Label(string.Format("Bytes-out inc overhead/lz4: {0} in {1}", Shared.Networking.NetworkStatistics.BytesSent, Shared.Networking.NetworkStatistics.PacketsSent));
            GUILayout.Label(string.Format("Bytes-out raw: {0} in {1}", Shared.Networking.NetworkStatistics.PreparedPacketSize, Shared.Networking.NetworkStatistics.PreparedPacketCount));

            // The player section is drawn only when at least one player is connected.
            if (Players.ConnectedPlayers.Count > 0)
            {
                OnGUIPlayers();
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Draws Steam statistics first, one block per qualifying connection, then one position
        /// line for each connected player.
        /// </summary>
        void OnGUIPlayers()
        {
            // here be hacky stuff.
            if (NetworkWrapper.Network is Networking.NetworkSteam steamNetwork)
            {
                foreach (Networking.NetworkSteam.PlayerConnectionState playerConnectionState in steamNetwork.ConnectionStates)
                {
                    // Shows only authenticated connections that have no TCP connection and for
                    // which Steam returns a real-time status; all other connections are skipped
                    // without output.
                    if (playerConnectionState.state == Networking.NetworkSteam.EConnectingState.Authenticated && !playerConnectionState.HasTCPConnection && playerConnectionState.SteamConnection.TryGetConnectionRealTimeStatus(out SteamNetConnectionRealTimeStatus_t status))
                    {
                        OnGUISteamNetStatus(playerConnectionState.SteamID, status);
                    }
                }
            }

            List<Players.Player> players = Players.ConnectedPlayers;

            for (int i = 0; i < players.Count; i++)
            {
                Players.Player player = players[i];
                GUILayout.Label(string.Format("Player {0} at {1}", player.Name, player.VoxelPosition));
            }
        }

        void OnGUISteamNetStatus(CSteamID steamID, SteamNetConnectionRealTimeStatus_t status)
        {
            // A Steam ID that does not map to a known player draws nothing.
            if(!Players.TryGetPlayer(steamID, out Players.Player player))
            {
                return;
            }

            GUILayout.Label(string.Format("Player {0}, Connection ping (ms): ({1})", player.Name, status.m_nPing));
            GUILayout.Label(string.Format("Quality (local, remote): ({0}, {1})", status.m_flConnectionQualityLocal, status.m_flConnectionQualityRemote));
            // The casts apply before the division, so rates are truncated to whole bytes and then
            // integer-divided: 5000.7 bytes/s becomes 5000 / 1024 = 4 KiB/s.
            GUILayout.Label(string.Format("Rates KiB/s (receive, send-curr, send-max): ({0}, {1}, {2})", (int)status.m_flInBytesPerSec / 1024, (int)status.m_flOutBytesPerSec / 1024, status.m_nSendRateBytesPerSecond / 1024));
            // Queue time is in microseconds, and dividing by 1000d keeps a fractional millisecond
            // value, so 2500 µs prints as 2.5.
            GUILayout.Label(string.Format("Buffer (pending KiB, delay ms): ({0}, {1})", status.m_cbPendingReliable / 1024, status.m_usecQueueTime.m_SteamNetworkingMicroseconds / 1000d));
            GUILayout.Label(string.Format("InTransit (KiB): ({0})", status.m_cbSentUnackedReliable / 1024));
        }

        /// <summary>
        /// IP identities print the IPv4 value as eight uppercase hex digits, zero padded. Steam
        /// identities print the 64-bit ID, and any other identity type gives "unknown".
        /// </summary>
        static string GetIdentityString(SteamNetworkingIdentity id)
        {
            switch (id.m_eType)
            {
                case ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_IPAddress:
                    return id.GetIPAddr().GetIPv4().ToString("X8");
                case ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_SteamID:
                    return id.GetSteamID64().ToString();
                default:
                    return "unknown";
            }
        }

        static long ToMB(long bytes)
        {
            // 1048576 is 1024 * 1024, and integer division floors, so 3,000,000 bytes gives 2.
            return bytes / 1048576L;
        }
        Vector2 scroll;
        Vector3[] corners;
        WelremexDebug.Graph AsyncWaitingGraph;
        WelremexDebug.Graph MainScriptTimeGraph;
        static DebugManager internalInstance;
        HeightmapTool heightmapTool;
        NormalmapTool normalmapNerfTool;
        /// <summary>
        /// Starts at the default None, so only "Show Buttons" appears until that button is clicked.
        /// </summary>
        EMenuState menuState;

        /// <summary>
        /// Finds normal maps whose pixels tilt more than MaxAngleDegrees away from straight up (+Z)
        /// and can soften them in place. Results stay in Results until the tool is closed.
        /// </summary>
        public class NormalmapTool
        {
            public void Initialize()
            {
                List<string> paths = new List<string>();
                foreach (FileTable.ContentHash file in ServerManager.FileTable.AllFiles)
                {
                    if (file.FileUses.Contains(ECachedFileType.BlockTextureNormal))
                    {
                        paths.Add(file.Path);
                    }
                }
                foreach (string path in paths)
                {
                    // LoadImage replaces the 1x1 size with the file's own dimensions.
                    Texture2D photo = new Texture2D(1, 1, TextureFormat.ARGB32, true, true);
                    byte[] data = File.ReadAllBytes(path);
                    photo.LoadImage(data);
                    // Mip level 0 is read as raw ColorARGB32 structs, so the struct's byte order
                    // must match the texture's memory layout.
                    NativeArray<ColorARGB32> rawTexture = photo.GetPixelData<ColorARGB32>(0);
                    // This TempJob buffer holds the single count the job writes back, and it is
                    // disposed after each file.
                    NativeArray<int> tooAngledResult = new NativeArray<int>(1, Allocator.TempJob);

                    CalculateAngledCount job = new CalculateAngledCount();
                    job.TooAngledResult = tooAngledResult;
                    job.Pixels = rawTexture;
                    job.MaxDegrees = MaxAngleDegrees;

                    // Schedule execution of the job on the worker threads.
                    JobHandle handle = job.Schedule();
                    // Complete blocks until the job finishes, which makes the work synchronous;
                    // the count is read only after this call.
                    handle.Complete();
                    // read back from the buffers.
                    int tooAngledCount = tooAngledResult[0];
                    // Files with no over-angled pixels are not listed.
                    if (tooAngledCount > 0)
                    {
                        Results.Add(new Result()
                        {
                            filename = Path.GetFileName(path),
                            path = path,
                            count = tooAngledCount,
                        });
                    }
                    //cleanup
                    tooAngledResult.Dispose();
                    rawTexture.Dispose();
                    Destroy(photo);
                }
                //sort them descending
                Results.Sort((Result a, Result b) =>
                {
                    return b.count.CompareTo(a.count);
                });
            }
            public void OnGUI()
            {
                if (Results.Count == 0)
                {
                    // Rows marked done stay in Results, so this message appears only when the
                    // initial scan found nothing.
                    GUILayout.Label("All loaded normalmap textures were 'soft'");
                }
                else
                {

                    GUILayout.Label(string.Format("Following textures have angles in their texture above {0} degrees compared to neutral", MaxAngleDegrees));
                }
                foreach (Result result in Results)
                {
                    // Files already softened in this session are hidden, and their stored counts
                    // are not refreshed.
                    if (result.done)
                        continue;
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(string.Format("{0}: {1} pixels", result.filename, result.count));
                    // The file is reloaded from disk because the scan textures were destroyed
                    // after measuring.
                    if (GUILayout.Button("Soften map"))
                    {
                        Texture2D photo = new Texture2D(1, 1, TextureFormat.ARGB32, true, true);
                        byte[] data = File.ReadAllBytes(result.path);
                        photo.LoadImage(data);
                        NativeArray<ColorARGB32> rawTexture = photo.GetPixelData<ColorARGB32>(0);

                        SoftenAngles job = new SoftenAngles();
                        job.MaxDegrees = MaxAngleDegrees;
                        job.Pixels = rawTexture;

                        // Schedule execution of the job on the worker threads.
                        JobHandle handle = job.Schedule();
                        handle.Complete();
                         // read back from the buffers.
                        NativeArray<byte> output = ImageConversion.EncodeNativeArrayToPNG(rawTexture, photo.graphicsFormat, (uint)photo.width, (uint)photo.height);
                        File.WriteAllBytes(result.path, output.ToArray());
                        //cleanup
                        rawTexture.Dispose();
                        output.Dispose();
                        Destroy(photo);
                        result.done = true;
                    }
                    GUILayout.EndHorizontal();
                }
            }

            public List<Result> Results = new List<Result>();
            public class Result
            {
                public string path;
                public string filename;
                public int count;
                public bool done;
            }
            /// <summary>
            /// Both jobs use this value; 45 degrees gives a cosine threshold of about 0.7071.
            /// </summary>
            public float MaxAngleDegrees = 45f;

            [BurstCompile]
            public struct CalculateAngledCount : IJob
            {
                public NativeArray<ColorARGB32> Pixels;
                public NativeArray<int> TooAngledResult;
                public float MaxDegrees;

                /// <summary>
                /// Each channel maps from 0..255 to -1..1 and the vector is renormalized, so its
                /// dot product with +Z is the cosine of the tilt. A flat (128,128,255) pixel gives
                /// about 1 and is kept, while (255,128,128) gives about 0.004, which is below
                /// 0.7071, so it is counted.
                /// </summary>
                public void Execute()
                {
                    float cos = math.cos(math.radians(MaxDegrees));
                    int counter = 0;
                    for (int i = 0; i < Pixels.Length; i++)
                    {
                        ColorARGB32 source = Pixels[i];
                        float3 rgb = new float3(source.R, source.G, source.B) / 255.0f;
                        rgb = rgb * 2f - 1f;
                        rgb = math.normalize(rgb);
                        if (math.dot(rgb, new float3(0f, 0f, 1f)) < cos)
                        {
                            counter += 1;
                        }
                    }
                    TooAngledResult[0] = counter;
                }
            }

            [BurstCompile]
            public struct SoftenAngles : IJob
            {
                public NativeArray<ColorARGB32> Pixels;
                public float MaxDegrees;

                /// <summary>
                /// Pixels tilted past the limit are moved 5% toward +Z per step and re-encoded,
                /// with their alpha kept.
                /// </summary>
                public void Execute()
                {
                    float cos = math.cos(math.radians(MaxDegrees));
                    for (int i = 0; i < Pixels.Length; i++)
                    {
                        ColorARGB32 source = Pixels[i];
                        float3 rgb = new float3(source.R, source.G, source.B) / 255.0f;
                        rgb = rgb * 2f - 1f;
                        rgb = math.normalize(rgb);
                        while (math.dot(rgb, new float3(0f, 0f, 1f)) < cos)
                        {
                            // Lerping toward +Z and renormalizing reduces the tilt a little on
                            // each step. The vector is then mapped back to 0..255, and the byte
                            // casts truncate it.
                            rgb = math.normalize(math.lerp(rgb, new float3(0f, 0f, 1f), 0.05f));
                            rgb = 255f * ((rgb + 1f) * 0.5f);
                            ColorARGB32 result = new ColorARGB32()
                            {
                                A = source.A,
                                R = (byte)rgb.x,
                                G = (byte)rgb.y,
                                B = (byte)rgb.z,
                            };
                            // A changed pixel is stored, and i-- cancels the for loop's increment.
                            // The same pixel is then decoded again from its new bytes and retested
                            // at the top of the while.
                            if(result.R != source.R || result.G != source.G || result.B != source.B)
                            {
                                Pixels[i] = result;
                                i--;
                                break;
                            }
                        }
                        
                    }
                }
            }
        }

        /// <summary>
        /// The field order A, R, G, B mirrors ARGB32's byte order so GetPixelData can reinterpret
        /// each four-byte pixel; reordering the fields would swap channels.
        /// </summary>
        public struct ColorARGB32
        {
            public byte A;
            public byte R;
            public byte G;
            public byte B;
        }
        /// <summary>
        /// Lists height maps whose red channel never reaches 255 and can shift each one upward so
        /// its highest value becomes 255.
        /// </summary>
        public class HeightmapTool
        {
            public void Initialize()
            {
                List<string> paths = new List<string>();
                foreach (FileTable.ContentHash file in ServerManager.FileTable.AllFiles)
                {
                    if (file.FileUses.Contains(ECachedFileType.BlockTextureSpecial1))
                    {
                        paths.Add(file.Path);
                    }
                }
                foreach (string path in paths)
                {
                    Texture2D photo = new Texture2D(1, 1, TextureFormat.ARGB32, true, true);
                    byte[] data = File.ReadAllBytes(path);
                    photo.LoadImage(data);
                    NativeArray<ColorARGB32> rawTexture = photo.GetPixelData<ColorARGB32>(0);
                    // Index 0 receives the minimum red value and index 1 the maximum.
                    NativeArray<int> minMax = new NativeArray<int>(2, Allocator.TempJob);

                    GetMinMaxHeightmap job = new GetMinMaxHeightmap();
                    job.MinMaxResult = minMax;
                    job.Pixels = rawTexture;
                    // Schedule execution of the job on the worker threads.
                    JobHandle handle = job.Schedule();
                    handle.Complete();
                     // read back from the buffers.
                    int minHeight = minMax[0];
                    int maxHeight = minMax[1];
                    // Only maps whose maximum stays below 255 are listed; a map with any pixel at
                    // 255 is skipped.
                    if (maxHeight < 255)
                    {
                        Results.Add(new Result()
                        {
                            filename = Path.GetFileName(path),
                            path = path,
                            maxHeight = maxHeight,
                            minHeight = minHeight,
                        });
                    }
                    //cleanup
                    minMax.Dispose();
                    rawTexture.Dispose();
                    Destroy(photo);
                }
            }
            public void OnGUI()
            {
                if (Results.Count == 0)
                {
                    GUILayout.Label("All loaded heightmap textures contained a maxed out pixel");
                }
                foreach (Result result in Results)
                {
                    if (result.done)
                        continue;
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(string.Format("{0}: {1} to {2}", result.filename, result.minHeight, result.maxHeight));
                    if (GUILayout.Button("Shift to max"))
                    {
                        Texture2D photo = new Texture2D(1, 1, TextureFormat.ARGB32, true, true);
                        byte[] data = File.ReadAllBytes(result.path);
                        photo.LoadImage(data);
                        NativeArray<ColorARGB32> rawTexture = photo.GetPixelData<ColorARGB32>(0);
                        NativeArray<int> shiftAmount = new NativeArray<int>(1, Allocator.TempJob);
                        // For example, a map ranging from 40 to 200 gets a shift of 55 and ends up
                        // ranging from 95 to 255.
                        shiftAmount[0] = 255 - result.maxHeight;

                        ShiftMaxHeightmap job = new ShiftMaxHeightmap();
                        job.ShiftAmount = shiftAmount;
                        job.Pixels = rawTexture;
                        // Schedule execution of the job on the worker threads.
                        JobHandle handle = job.Schedule();
                        handle.Complete();
                         // read back from the buffers.
                        NativeArray<byte> output = ImageConversion.EncodeNativeArrayToPNG(rawTexture, photo.graphicsFormat, (uint)photo.width, (uint)photo.height);
                        File.WriteAllBytes(result.path, output.ToArray());
                        //cleanup
                        shiftAmount.Dispose();
                        rawTexture.Dispose();
                        output.Dispose();
                        Destroy(photo);
                        // Marking the result done hides its row; the listed min and max are not
                        // updated.
                        result.done = true;
                    }
                    GUILayout.EndHorizontal();
                }
            }

            public List<Result> Results = new List<Result>();
            public class Result
            {
                public string path;
                public string filename;
                public int minHeight;
                public int maxHeight;
                public bool done;
            }
            [BurstCompile]
            public struct GetMinMaxHeightmap : IJob
            {
                public NativeArray<ColorARGB32> Pixels;
                public NativeArray<int> MinMaxResult;

                public void Execute()
                {
                    // Pixels must hold at least one element, because the first pixel seeds both
                    // min and max and the loop starts at index 1. Only the red channel is read.
                    int min = Pixels[0].R;
                    int max = Pixels[0].R;
                    for (int i = 1; i < Pixels.Length; i++)
                    {
                        min = math.min(min, Pixels[i].R);
                        max = math.max(max, Pixels[i].R);
                    }
                    MinMaxResult[0] = min;
                    MinMaxResult[1] = max;
                }
            }
            [BurstCompile]
            public struct ShiftMaxHeightmap : IJob
            {
                public NativeArray<ColorARGB32> Pixels;
                public NativeArray<int> ShiftAmount;

                public void Execute()
                {
                    // Every red value is at most the recorded maximum, so adding 255 - max cannot
                    // pass 255 and the byte addition does not wrap. Green, blue and alpha are left
                    // untouched.
                    byte shift = (byte)ShiftAmount[0];
                    for (int i = 0; i < Pixels.Length; i++)
                    {
                        var c = Pixels[i];
                        c.R += shift;
                        Pixels[i] = c;
                    }
                }
            }
        }

        /// <summary>
        /// None shows only the "Show Buttons" button, Main is the top menu, Texture lists the
        /// tools, and the last two states each show one tool's GUI.
        /// </summary>
        private enum EMenuState
        {
            None,
            Main,
            Texture,
            HeightmapTool,
            NormalmapNerfTool,
        }
    }
}
