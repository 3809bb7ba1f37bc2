using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using Shared;
using Shared.Networking;
using static ModLoader;
using ModLoaderInterfaces;
using UnityEngine;
using Debug = System.Diagnostics.Debug;

//responsible for telling the clients which file corresponds to what ID and asking for it
public class FileTable : IDisposable {
	/// <summary>
	/// A value of 0 means "no file": StartLoading returns it for a missing path, and
	/// AllocateNewFileID starts at 1 so 0 is never handed out.
	/// </summary>
	public struct FileID {
		public int value;

		public bool IsValid { get { return this.value != 0; } }
		public FileID(int value) { this.value = value; }
	}

	//used because FileInfo does, well, FileInfo stuff that we don't want
	//specifically, in Unity it creates a file we don't want to track
	private class SillyFileInfo {
		/// <summary>
		/// Writing FullPath through reflection lets one FileInfo be pointed at a new path without
		/// building another. GetField returns null if the runtime has no such field, and the type
		/// initializer then throws.
		/// </summary>
		private static readonly Action<FileInfo, string> internalFieldInfoSetFullPath = typeof(FileSystemInfo).GetField("FullPath", BindingFlags.Instance | BindingFlags.NonPublic).SetValue;

		private FileInfo internalInfo;

		public void SetPath(string path) {
			if (this.internalInfo == null) {
				internalInfo = new FileInfo(path);
			}
			else {
				// FileInfo caches its attributes after the first read. Without Refresh, Exists,
				// Length and LastWriteTimeUtc would still describe the previous path.
				internalFieldInfoSetFullPath(internalInfo, path);
				internalInfo.Refresh();
			}
		}
			
		public bool Exists => internalInfo.Exists;
		public long Length => internalInfo.Length;
		public DateTime LastWriteTimeUtc => internalInfo.LastWriteTimeUtc;
	}

	class Callbacks : IOnQuit, IModCallbackConsumer {
		[ModCallback("close_filetable")]
		public void OnQuit() {
			var instance = ServerManager.FileTable;
			instance?.Dispose();
		}
	}

	//since we need the FILEPATH too, there are two of these keys
	//this one stores the PATH hash, and the content hash, which are NOT the same
	//the DB holds another in the main DB, this just stores what path it corresponds to
	//this path, when combined with this path, we could theoretically generate a manifest of "files that have changed", which would allow us
	//to do diffs to download
	public class ContentHash {
		private readonly ulong hash0;
		private readonly ulong hash1;
		private readonly string path;
		private readonly int fileID;
		private readonly long fileLength;
		private readonly byte[] binary;

		//stored here because I have a feeling we could deduplicate between clients if I could tell them only what to send;
		//which is really just instead of downloading the files, take them from the other client.
		//this is sorta dumb, because a client has PER client files, which might not be the same
		//and I can't exactly compare "which client has what files" to serve them/optimize, because that client might not exist in the future
		//but the idea is for clientside to say "hey, i already have these files; i have id 1 as file X, 2 as file B, etc etc" and then "dont send those files!"
		StructList<ECachedFileType> fileUses;

		public StructList<ECachedFileType> FileUses => fileUses;
		public string Path => path;
		public int FileID => fileID;
		public int Length => (int)fileLength;

		public ulong Hash0 => hash0;

		public ulong Hash1 => hash1;

		public byte[] Binary => binary;

		/// <summary>
		/// One instance is shared by every constructor that takes a path, so these constructors
		/// must not run concurrently.
		/// </summary>
		private static readonly SillyFileInfo fileInfo = new SillyFileInfo();

		public ContentHash(string path, int fileID) {
			this.path = path;
			this.fileID = fileID;
			try {
				FileTable.ContentHash.fileInfo.SetPath(path);
				fileLength = fileInfo.Length;
				// An empty file cannot be memory-mapped with capacity 0 (CreateFromFile throws),
				// so the hash of an empty buffer is used instead.
				if (fileLength == 0) {
					GetHash(new byte[0], out hash0, out hash1);
					return;
				}
				// The view starts at offset 0 and spans fileLength bytes, so the hash covers
				// exactly the whole file.
				using (var handle = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, fileLength, MemoryMappedFileAccess.Read)) {
					using (var stream = handle.CreateViewStream(0, fileLength, MemoryMappedFileAccess.Read)) {
						GetHash(stream, out hash0, out hash1);
					}
				}
			}
			finally {
			}
		}

		public ContentHash(byte[] binary, int fileID) {
			this.binary = binary;
			this.fileID = fileID;
			this.fileLength = binary.Length;
			try {
				GetHash(binary, out hash0, out hash1);
			}
			finally {
			}
		}

		/// <summary>
		/// The content hash comes from the DB, so the file is not read. Only its length is taken
		/// from disk now.
		/// </summary>
		public ContentHash(string path, int fileID, ValueTuple<ulong, ulong> hash) {
			this.path = path;
			this.fileID = fileID;
			FileTable.ContentHash.fileInfo.SetPath(path);
			fileLength = fileInfo.Length;
			this.hash0 = hash.Item1;
			this.hash1 = hash.Item2;
		}

		public Stream OpenStream() {
			if (path != null) {
				return File.OpenRead(path);
			}
			else if (binary != null) {
				return new MemoryStream(binary, 0, binary.Length, false);
			}
			throw new InvalidOperationException("OpenStream on ContentHash with no path or binary");
		}

		public void WriteTo(ByteBuilder b) {
			b.WriteVariable(fileID);
			b.Write(hash0);
			b.Write(hash1);
			b.WriteVariable(fileUses.Count);
			for (int i = 0; i < fileUses.Count; i++) {
				b.WriteVariable((int)fileUses[i]);
			}
		}

		public void AddFileUse(ECachedFileType fileType) {
			if (!fileUses.IsAllocated) {
				fileUses = new StructList<ECachedFileType>(1);
			}
			for (int i = 0; i < fileUses.Count; i++) {
				if (fileUses[i] == fileType) {
					return;
				}
			}
			fileUses.Add(fileType);
		}

		private static void GetHash(MemoryMappedViewStream stream, out ulong outhash0, out ulong outhash1) {
			unsafe {
				byte* ptr = null;
				// The view begins at offset 0, so the acquired pointer is the first byte of the
				// file. AcquirePointer must stay paired with ReleasePointer.
				stream.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
				ulong hash0 = 0UL;
				ulong hash1 = 0UL;
				UnityEngine.HashUnsafeUtilities.ComputeHash128(ptr, (ulong)stream.Length, &hash0, &hash1);
				stream.SafeMemoryMappedViewHandle.ReleasePointer();
				outhash0 = hash0;
				outhash1 = hash1;
			}
		}

		private static unsafe void GetHash(byte[] bytes, out ulong outhash0, out ulong outhash1) {
			// For an empty array, fixed yields a null pointer. With a length of 0, nothing is read
			// through it.
			fixed (byte* ptr = bytes) {
				ulong hash0 = 0UL;
				ulong hash1 = 0UL;
				UnityEngine.HashUnsafeUtilities.ComputeHash128(ptr, (ulong)bytes.Length, &hash0, &hash1);
				outhash0 = hash0;
				outhash1 = hash1;
			}
		}

		public override bool Equals(object obj) {
			return Equals(obj as ContentHash);
		}

		/// <summary>
		/// Identity is only the two content-hash halves. Path and fileID are ignored, so the same
		/// bytes at two paths compare equal.
		/// </summary>
		public bool Equals(ContentHash other) {
			if (other == null) {
				return false;
			}
			if (ReferenceEquals(this, other)) {
				return true;
			}
			return this.hash0 == other.hash0 && this.hash1 == other.hash1;
		}

		public override int GetHashCode() {
			return this.hash0.GetHashCode() ^ this.hash1.GetHashCode();
		}

		public override string ToString() {
			return new Hash128(this.hash0, this.hash1).ToString();
		}
	}

	//the basic reasoning for representing the meta hash layer to find a content hash is:
	//path hash is how the server thinks of files
	//the FILE (VERSION) is needed by the client, so it can tell what it has/doesn't have
	//don't want to readk the whole file every time the server restarted, because you know how long that takes to hash several hundred megs of files!
	//so, the solution (short of a interprocess shared library, or a memory-mapped file of paths-to-contenthashes; neither of which are trivial, and can be corrupted
	//by code/program doing the wrong thing and writing it by accident)
	//is to make a quick metahash, based on computable (fast) data; and then remember the ContentHash (VERSION) associated with that
	private class MetaHash {
		private static readonly SillyFileInfo fileInfo = new SillyFileInfo();

		private readonly ulong hash0;
		private readonly ulong hash1;

		public ValueTuple<ulong, ulong> HashRaw => new ValueTuple<ulong, ulong>(this.hash0, this.hash1);
		public Hash128 Hash => new Hash128(this.hash0, this.hash1);

		/// <summary>
		/// Returns false only when the file does not exist. Any other failure is rethrown with the
		/// path in the message.
		/// </summary>
		public static bool New(string path, out MetaHash hash) {
			try {
				fileInfo.SetPath(path);

				if (!fileInfo.Exists) {
					hash = null;
					return false;
				}

				// The key is built only from metadata, so the file contents are never read here.
				using (var b = ByteBuilder.Get()) {
					//no need to hash the whole file, changes here mean the last write (hopefully!)
					//hmm, this might be a source of bugs, but I don't see a better way to do this
					//if this yields a false positive the filetable is badly out of sync anyways,
					//I think. uhhhhh is it possible that...a file does different things at different
					//times? if that were the case, this would detect it, and the hash generated would be wrong
					b.Write(fileInfo.LastWriteTimeUtc.Ticks);
					//and no need to hash the path, since it's the 'key' in the dictionary; but we DO need the length for the FileID!
					b.Write(fileInfo.Length);
					//not strictly necessary, but why not?
					for (int i = 0; i < path.Length; i++) {
						// Including the path keeps two different files with equal timestamp and
						// length from sharing a DB entry.
						b.Write(path[i]);
					}
					hash = new MetaHash(GetHash(b));
					return true;
				}
			}
			catch (Exception e) {
				//pass this back up the chain - we're *likely* to crash
				throw new Exception("Exception dealing with " + path + "; inner type " + e.GetType().Name);
			}
			finally {
			}
		}

		public MetaHash(ValueTuple<ulong, ulong> hashes) {
			this.hash0 = hashes.Item1;
			this.hash1 = hashes.Item2;
		}

		private static unsafe ValueTuple<ulong, ulong> GetHash(ByteBuilder b) {
            fixed (byte* bytePtr = b.Array) {
                ulong hash0 = 0UL;
                ulong hash1 = 0UL;
                // Only the first b.Length bytes are hashed, because the pooled array can be longer
                // than what was written.
                UnityEngine.HashUnsafeUtilities.ComputeHash128(bytePtr, (ulong)b.Length, &hash0, &hash1);
                return new ValueTuple<ulong, ulong>(hash0, hash1);
            }
		}

		public override bool Equals(object obj) {
			return Equals(obj as MetaHash);
		}

		public bool Equals(MetaHash other) {
			if (other == null) {
				return false;
			}
			if (ReferenceEquals(this, other)) {
				return true;
			}
			return this.hash0 == other.hash0 && this.hash1 == other.hash1;
		}

		public override int GetHashCode() {
			return this.Hash.GetHashCode();
		}

		public override string ToString() {
			return new UnityEngine.Hash128(this.hash0, this.hash1).ToString();
		}
	}

	/// <summary>
	/// Files go out in chunks of this size. A 100000-byte file is 3 full chunks (98304 bytes) plus
	/// one of 1696, so 4 packets.
	/// </summary>
	const int CHUNK_SIZE = 32768;

	//we could get these by iterating dictionaries, but we can do better!
	readonly Dictionary<string, MetaHash> ReferencedPathToMetaDataHash = new Dictionary<string, MetaHash>();
	/// <summary>
	/// Keyed by MetaHash value equality, so a fresh MetaHash for an unchanged file finds the
	/// existing entry.
	/// </summary>
	readonly Dictionary<MetaHash, ContentHash> MetaDataHashToContentHashMapping = new Dictionary<MetaHash, ContentHash>();
	readonly Dictionary<int, ContentHash> ReferencedContentHashesByFileID = new Dictionary<int, ContentHash>();
	readonly Dictionary<string, ContentHash> ReferencedContentHashesByPath = new Dictionary<string, ContentHash>();
	readonly Dictionary<string, string> PathToFullPathMapping = new Dictionary<string, string>();

	int nextFreeFileID = 1;
	/// <summary>
	/// Built on the first SendTable and reused for every later player. Nothing here clears it, so
	/// only IDs registered before that first send are listed.
	/// </summary>
	byte[] referencedContentPacket = null;
	Saving.FileTableDB FileDB;

	public IEnumerable<ContentHash> AllFiles { get {
		return this.ReferencedContentHashesByPath.Values;
	} }

	public FileTable() {
		// The relative path resolves against the process working directory.
		FileDB = new Saving.FileTableDB("gamedata/cache/server.sqlite3");
	}

	public void Dispose() {
		// FileDB is null afterwards, so calling Dispose twice, or StartLoading on a cache miss
		// after Dispose, throws.
		FileDB.Dispose();
        FileDB = null;
	}

	/// <summary>
	/// Calls to this compile away unless UNITY_ASSERTIONS is defined.
	/// </summary>
	[System.Diagnostics.Conditional ("UNITY_ASSERTIONS")]
	void AssetDidntMakePacket() {}

	//this might be a slightly awkward API, but it is easy to do meaningful work with it
	//"load this file and tell me the ID to send to the client" -> "done"
	//"okay message it to the client"
	public FileID StartLoading(string path, ECachedFileType type) {
		
		//we do this because it allows multiple different paths; ie both /root/mods/mod.something/test.jpg and ../mod.something/test.jpg
		//are considered to be identical, and thus a client doesn't need more than one copy of the file
		if (!PathToFullPathMapping.TryGetValue(path, out string fullPath)) {
			// GetFullPath runs once per distinct spelling. Different spellings of one file then
			// share a single entry and ID.
			fullPath = System.IO.Path.GetFullPath (path);
			PathToFullPathMapping.Add(path, fullPath);
		}
		path = fullPath;

		//first, check if we've loaded this this runtime
		if (!ReferencedContentHashesByPath.TryGetValue(path, out ContentHash contentHash)) {
			//"path hash" is basically, "what did the file look like when we found it last time?"
			//this hash doesn't HAVE to change the file id (ie can rehash, and if not a different version), but normally it does
			//this isn't the caching step, though
			//this, effectively, is taking a snapshot of the filesystem vs the SQLite3 DB's entry for the DB's path.
			if (!ReferencedPathToMetaDataHash.TryGetValue(path, out MetaHash pathToContentHash)) {
				// A missing file gets ID 0 and leaves every table unchanged, apart from the path
				// mapping.
				if (!MetaHash.New(path, out pathToContentHash)) {
					Log.WriteWarning(string.Format("Missing file {0} of type {1}", path, type));
					return new FileID(0);
				}

				// Cached for the rest of the run, so edits made to the file after its first load
				// are not noticed.
				ReferencedPathToMetaDataHash[path] = pathToContentHash;
			}

			//if we've loaded the referenced content itself this runtime, it should be in this dictionary
			if (!MetaDataHashToContentHashMapping.TryGetValue(pathToContentHash, out contentHash)) {
				//otherwise, we haven't loaded it, and thus need to see if we have to rehash the file = slow, or if we have already hashed this
				//version of the file and have that stored

				int fileID = AllocateNewFileID();
				// A DB hit means this exact path, timestamp and length was hashed in an earlier
				// run, so the slow full hash is skipped.
				if (FileDB.TryGetEntry(pathToContentHash.HashRaw, out ValueTuple<ulong, ulong> hash)) {
					contentHash = new ContentHash(path, fileID, hash);
				}
				else {
					// Full hash, then stored so the next start can skip it.
					contentHash = new ContentHash(path, fileID);
					FileDB.AddEntry(pathToContentHash.HashRaw, new ValueTuple<ulong, ulong>(contentHash.Hash0, contentHash.Hash1));
				}

				MetaDataHashToContentHashMapping.Add(pathToContentHash, contentHash);
				ReferencedContentHashesByFileID.Add(fileID, contentHash);
			}

			// Add cannot collide here, because the TryGetValue above found no entry for this path.
			ReferencedContentHashesByPath.Add(path, contentHash);
		}

		// Runs on repeat loads as well. AddFileUse ignores a type that is already recorded.
		contentHash.AddFileUse(type);
		return new FileID(contentHash.FileID);
	}

	/// <summary>
	/// Binary entries exist only in the by-ID table: GetFileID and AllFiles never see them.
	/// Registering the same bytes twice gives two IDs.
	/// </summary>
	public FileID RegisterBinary(byte[] data) {
		var fileID = AllocateNewFileID();
		var contentHash = new ContentHash(data, fileID);
		ReferencedContentHashesByFileID[fileID] = contentHash;
		return new FileID(fileID);
	}

	/// <summary>
	/// Skips IDs already taken. With nextFreeFileID at 5 and IDs 5 and 6 in use, this returns 7 and
	/// leaves 8 as the next candidate.
	/// </summary>
	int AllocateNewFileID() {
		while (ReferencedContentHashesByFileID.ContainsKey(nextFreeFileID)) {
			nextFreeFileID++;
		}
		return nextFreeFileID++;
	}

	public void SendTable(Players.Player player) {
		if (referencedContentPacket == null) {
			referencedContentPacket = CreateNewContentPacket();
		}
		NetworkWrapper.Send(referencedContentPacket, player);
	}

	/// <summary>
	/// Layout: the message type, then a compressed block holding the entry count followed by each
	/// entry's WriteTo output.
	/// </summary>
	byte[] CreateNewContentPacket() {
		using (var header = ByteBuilder.Get()) {
			header.Write(ClientMessageType.FileTable);
			//we can afford to compress this, since this is done only once
			using (var builder = ByteBuilder.Get()) {
				// Binary entries are listed too, since this iterates the by-ID table.
				builder.WriteVariable(ReferencedContentHashesByFileID.Count);
				foreach (var contentHash in ReferencedContentHashesByFileID.Values) {
					contentHash.WriteTo(builder);
				}
				header.WriteCompressed(builder);
			}
			return header.ToArray();
		}
	}

	public void StartSendingDifference(Players.Player player, ByteReader packet) {
		//this contains the FileIDs that the client wants sent
		int count = packet.ReadVariableInt();
		// With a count of 0 or less, nothing is read and nothing is sent.
		if (count <= 0) {
			this.AssetDidntMakePacket();
			return;
		}
		// The capacity is capped by the registered count, so a large claimed count does not
		// preallocate much. The list still grows if more IDs arrive.
		StructList<int> fileIds = new StructList<int>(System.Math.Min(count, ReferencedContentHashesByFileID.Count + 1));
		using (var reader = packet.ReadCompressed()) {
			for (int i = 0; i < count; i++) {
				fileIds.Add(reader.ReadVariableInt());
			}
		}

		// The total is counted before sending because every packet carries it. Unknown IDs are
		// skipped in both loops, so the total matches what is sent.
		int totalPacketsToSend = 0;
		for (int i = 0; i < count; i++) {
			var fileID = fileIds[i];
			if (!ReferencedContentHashesByFileID.TryGetValue(fileID, out ContentHash file)) {
				Log.WriteError(string.Format("Received client missing fileID {0}; isn't registered", fileID));
				continue;
			}
			var fileLength = file.Length;
			totalPacketsToSend += fileLength / CHUNK_SIZE + (fileLength % CHUNK_SIZE == 0 ? 0 : 1);
		}

		//we do this so we don't have to do dynamic allocation of memory much, as that gets slow and fragments
		//this builder gets resued for each packet we send on the client, which is then passed to the netwrapper, split into frames, optionally compressed->secure
		//transmitted and then recieved into buffers; which *then* sucks bytes from the buffer into these packets
		//the point of this is to verify *which* file is being sent WHEN, since we're going to have lots and lots of asynchronity.
		//alternatively, we could go with a "request the file from server and have it be one file per packet", but this seemed slightly better because we could achieve higher compression
		//both data level (compressed files) and potentially transit level?
		using (var builder = ByteBuilder.Get()) {
			//we want to reduce the allocations forced by writing out and expanding our buffer, since they're slow
			builder.EnsureCapacity(CHUNK_SIZE + 16000);
			for (int i = 0; i < count; i++) {
				var fileID = fileIds[i];
				if (ReferencedContentHashesByFileID.TryGetValue(fileID, out ContentHash file)) {
					using (var stream = file.OpenStream()) {
						//split the file into chunks and ship them out
						var fileLength = file.Length;
						// Ceiling division: 65536 bytes gives 2 chunks, 65537 gives 3. A 0-byte
						// file gives 0 chunks, so no packet, and so no header, is sent for it.
						var numChunks = fileLength / CHUNK_SIZE + (fileLength % CHUNK_SIZE == 0 ? 0 : 1);
						for (int curChunk = 0; curChunk < numChunks; curChunk++) {
							var fileIdx = curChunk * CHUNK_SIZE;
							var len = Welremex.Math.Min(CHUNK_SIZE, fileLength - fileIdx);

							builder.Write(ClientMessageType.FileTableDataPacket);
							// The same total goes in every packet, while curChunk restarts at 0
							// for each file.
							builder.WriteVariable((uint)totalPacketsToSend);
							builder.WriteVariable((uint)curChunk);

							// Later chunks carry no file ID or hash. They are tied to their file
							// only by arriving after its chunk 0.
							if (curChunk == 0) {
								//the chunk indexed 0 is the one which must have a fileLength, for the array allocation happens beforehand
								builder.WriteVariable((uint)fileLength);
								builder.Write(file.Hash0);
								builder.Write(file.Hash1);
								builder.WriteVariable(file.FileID);
							}

							//seek to the start of this chunk, reading it as we go
							stream.Position = fileIdx;
							var toRead = len;
							var pos = 0;
							while (toRead > 0) {
								// Data is read straight into builder.Array past the written
								// header, without advancing builder.Length. The EnsureCapacity
								// above must therefore cover the header plus a full chunk.
								var got = stream.Read(builder.Array, builder.Length + pos, toRead);
								// On a short read the packet is still sent, carrying fewer than
								// len data bytes.
								if (got == 0) {
									Log.WriteError("Unexpected end of file");
									break;
								}

								toRead -= got;
								pos += got;
							}

							//no headroom must be used here, since the processing on the client is based on type of first byte
							NetworkWrapper.Send(builder.Array, builder.Length + pos, player, true);
							builder.Reset();
						}
					}
				}
			}
		}
	}

	//none of these will load in files
	//for that, only StartLoad*-methods will; or you are expected to do it yourself

	public int GetFileID(string path) {
		// Unlike StartLoading, this does not record the resolved path, and it never loads the
		// file.
		if (!PathToFullPathMapping.TryGetValue(path, out string fullPath)) {
			fullPath = System.IO.Path.GetFullPath (path);
		}
		path = fullPath;

		if (this.ReferencedContentHashesByPath.TryGetValue(path, out ContentHash contentHash)) {
			return contentHash.FileID;
		}

		Log.WriteWarning("Missing file path: " + path + "; wasn't registered to the filetable?");
		return 0;
	}

	public bool TryGetFileID(string path, out int fileID) {
		//we do this because it allows multiple different paths; ie both /root/mods/mod.something/test.jpg and ../mod.something/test.jpg
		//are considered to be identical, and thus a client doesn't need more than one copy of the file
		if (!PathToFullPathMapping.TryGetValue(path, out string fullPath)) {
			fullPath = System.IO.Path.GetFullPath (path);
		}
		path = fullPath;

		if (this.ReferencedContentHashesByPath.TryGetValue(path ,out ContentHash contentHash)) {
			fileID = contentHash.FileID;
			return true;
		}
		fileID = 0;
		return false;
	}
}
