/*
 * Discovers, loads and wires up game mods: it finds modInfo.json files in built-in paths, the mod
 * folders and any given workshop folders, keeps the newest version of each named mod, filters mods
 * by world config and version compatibility, and loads any mod assemblies. It then uses reflection
 * to turn handler fields, callback interfaces and attributed static methods into per-handler
 * callback lists. Initialize must run first, because it creates loadedMods and registers the
 * executing assembly. GetModSettings then builds a ModLoadingState, and LoadFiles consumes it. All
 * parse methods share the static CallbackHandlers, CallbackInterfaces and CallbackInstances
 * collections, and ModCallbackSorter orders each handler's delegates by sort index and by
 * depends-on/provides-for relations. Finally LoadFiles raises OnLoadModJSONFiles, whose built-in
 * consumer forwards each declared JSON file to the handler registered for its file type, and then
 * raises AfterModsLoaded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Welremex;
using Shared;
using Steamworks;
using UnityEngine.Profiling;
using Type = System.Type;

/// <summary>
/// All state is static and process-wide. Initialize replaces only loadedMods, and nothing shown
/// here clears CallbackHandlers, CallbackInterfaces or CallbackInstances.
/// </summary>
public static class ModLoader
{
	/// <summary>
	/// Returns the live list rather than a copy, so callers see later additions and removals made
	/// by LoadFiles. It is null until Initialize has run.
	/// </summary>
	public static List<ModLoader.ModDescription> LoadedMods
	{
		get
		{
			return ModLoader.loadedMods;
		}
	}

	/// <summary>
	/// Must run before GetModSettings/LoadFiles, because LoadFiles adds to loadedMods and skips
	/// re-parsing the executing assembly on the assumption that it was parsed here.
	/// </summary>
	public static void Initialize()
	{
		// The executing assembly is always entry 0. Its assemblyPath stays null, so
		// OnAssemblyLoaded callbacks found in it receive null as their path.
		ModLoader.loadedMods = new List<ModLoader.ModDescription>();
		ModLoader.ModDescription modDescription = new ModLoader.ModDescription();
		modDescription.SetAssembly(Assembly.GetExecutingAssembly());
		modDescription.name = "welremex.game";
		modDescription.version = VersionTracker.Current;
		modDescription.loadedSuccesfully = true;
		ModLoader.loadedMods.Add(modDescription);
		try
		{
			// Definitions must come first: the implementation pass looks interfaces up in
			// CallbackInterfaces and handlers up in CallbackHandlers, and both are filled only by
			// the definition pass.
			ModLoader.ParseAssemblyForCallbackDefinitions(modDescription);
			ModLoader.ParseAssemblyForCallbackInterfaceImplementations(modDescription);
			ModLoader.ParseAssemblyForStaticCallbackImplementations(modDescription);
		}
		catch (Exception exception)
		{
			// One exception here skips any parse steps still left for the game assembly, but
			// SortAll below still runs on whatever was registered.
			Welremex.Log.WriteException<string>("Error parsing assembly {0}:", exception, modDescription.name);
		}
		// Orders every handler's delegates once all game-side callbacks are in. LoadFiles sorts
		// again after mod callbacks are added.
		ModLoader.Callbacks.SortAll();
	}

	/// <summary>
	/// Returns the first registered consumer instance assignable to T. Instances are added in parse
	/// order: game assembly types first, then mod assemblies in loadedMods order. Yields false and
	/// null when none matches.
	/// </summary>
	public static bool TryGetCallbackImplementationInstance<T>(out T instance) where T : class, ModLoaderInterfaces.IModCallbackConsumer
	{
		for (int i = 0; i < ModLoader.CallbackInstances.Count; i++)
		{
			T candidate = ModLoader.CallbackInstances[i] as T;
			if (candidate != null)
			{
				instance = candidate;
				return true;
			}
		}
		instance = default(T);
		return false;
	}

	/// <summary>
	/// Builds the candidate mod list without loading anything. It reads the world config
	/// concurrently, searches all folders for modInfo.json in parallel, parses each hit in
	/// parallel, sorts and de-duplicates the results. The returned task must complete before
	/// LoadFiles is given its state.
	/// </summary>
	public static Task<ModLoader.ModLoadingState> GetModSettings(string worldFolder, List<ValueTuple<ulong, string>> workshopPaths = null)
	{
		Welremex.Application.StartAsyncQuitToComplete(delegate()
		{
			// Recreates the local mods folder if it is missing, so that later saves into it and
			// the folder search do not hit a missing directory.
			if (!Directory.Exists("gamedata/mods/"))
			{
				Welremex.Log.WriteWarning("Recreating gamedata/mods/; it was missing?");
				Directory.CreateDirectory("gamedata/mods/");
			}
		});
		// Started before the folder search so that deserializing the world config overlaps with
		// it. Its result is only read at the very end, through .Result.
		Task<WorldConfigFile> modConfigTask = Task.Run<WorldConfigFile>(() => WorldConfigFile.Deserialize(worldFolder));
		// Fixed folders are tagged with ID 0. Workshop paths keep the ID they were passed with,
		// and this ID later becomes each result's ModID.
		List<ValueTuple<ulong, string>> modFolders = ModLoader.MOD_FOLDERS.Select((string entry) => new ValueTuple<ulong, string>(0UL, entry)).ToList();
		if (workshopPaths != null)
		{
			modFolders.AddRange(workshopPaths);
		}
		return Task.Run<ModLoader.ModLoadingState>(delegate()
		{
			ModLoader.ModInfoSearch search = new ModLoader.ModInfoSearch();
			// The built-in info files are listed directly with ID 0, so they are loaded even
			// though no folder search finds them.
			search.modInfos = new List<ValueTuple<ulong, string>>(ModLoader.BUILTIN_INFOS.Select((string infoPath) => new ValueTuple<ulong, string>(0UL, infoPath)));
			// SearchModFolder appends to modInfos under a lock, so the order of entries depends on
			// thread timing.
			modFolders.AsParallel().ForAll(search.SearchModFolder);
			// results is created only after the search has finished. LoadModInfo adds to it under
			// a lock while running in parallel.
			search.results = new List<ModLoader.ModLoadingState.ModInfoFile>();
			search.modInfos.AsParallel().ForAll(search.LoadModInfo);
			// The parallel loading leaves results in arbitrary order. Sorting by ModID and then by
			// path makes it repeatable: for example, two files with ID 0 end up ordered by their
			// path strings.
			search.results.Sort(delegate(ModLoader.ModLoadingState.ModInfoFile a, ModLoader.ModLoadingState.ModInfoFile b)
			{
				int comparison = a.ModID.CompareTo(b.ModID);
				if (comparison != 0)
				{
					return comparison;
				}
				return a.Path.CompareTo(b.Path);
			});
			// Runs after the sort, so when versions do not decide between duplicates, the survivor
			// is chosen by the deterministic order above.
			search.RemoveOutdatedDuplicates();
			return new ModLoader.ModLoadingState
			{
				ModInfoFiles = search.results,
				WorldConfigFile = modConfigTask.Result ?? new WorldConfigFile()
			};
		});
	}

	/// <summary>
	/// Set to true by LoadFiles for any compatible mod whose info has marksgamemodded. Nothing
	/// shown here sets it back to false.
	/// </summary>
	public static bool IsMarkedModded { get; set; }

	/// <summary>
	/// Turns the chosen descriptions into loaded mods in fixed phases: filter and record each mod,
	/// load assemblies in parallel, parse callback definitions for every mod, then parse
	/// implementations, sort, and finally dispatch the declared JSON files. Each phase needs the
	/// previous one to have covered all mods.
	/// </summary>
	public static void LoadFiles(ModLoader.ModLoadingState modLoadingState)
	{
		List<ValueTuple<ModLoader.ModInfoJSONContent.ModDescription, JObject[], string>> jsonFileSets = new List<ValueTuple<ModLoader.ModInfoJSONContent.ModDescription, JObject[], string>>();
		foreach (ValueTuple<ModLoader.ModLoadingState.ModInfoFile, ModLoader.ModInfoJSONContent.ModDescription> modEntry in modLoadingState.ModDescriptions)
		{
			ModLoader.ModLoadingState.ModInfoFile infoFile = modEntry.Item1;
			ModLoader.ModInfoJSONContent.ModDescription modDescription = modEntry.Item2;
			try
			{
				// Only optional mods need an enabled entry in the world config. Non-optional mods
				// skip this check and are always considered.
				if (modDescription.isoptional)
				{
					WorldConfigFile.Entry entry;
					modLoadingState.WorldConfigFile.GetEntry(infoFile, modDescription, false, out entry);
					if (entry == null)
					{
						Welremex.Log.Write("Not loading " + modDescription.name + " " + modDescription.version + "; no config entry for world");
						continue;
					}
					if (!entry.EnabledNew)
					{
						Welremex.Log.Write("Not loading " + modDescription.name + " " + modDescription.version + "; set to disabled");
						continue;
					}
				}
				ModLoader.ModDescription loadedMod = new ModLoader.ModDescription
				{
					customJSON = modDescription.custom,
					name = modDescription.name,
					version = new VersionTracker.Version(modDescription.version),
					marksGameModded = modDescription.marksgamemodded
				};
				// A mod loads only if the server accepts one of its compatibleversions. If
				// compatibleversions is null, the LINQ Select throws, the catch below logs it and
				// the mod is skipped.
				if (!VersionTrackerServer.IsModLoadable(from compatibleVersion in modDescription.compatibleversions
					select new VersionTracker.Version(compatibleVersion)))
				{
					Welremex.Log.WriteWarning(string.Format("Mod {0} {1} could not be loaded (out of date / not marked compatible)", modDescription.name, loadedMod.version));
				}
				else
				{
					Welremex.Log.Write(string.Format("Loading mod {0} {1}", modDescription.name, loadedMod.version));
					if (modDescription.dllpath != null)
					{
						// dllpath is relative to the folder holding modInfo.json and is then
						// anchored to the current directory. Path.Combine returns the second part
						// unchanged when it is already rooted.
						loadedMod.assemblyPath = Path.Combine(Environment.CurrentDirectory, Path.Combine(Path.GetDirectoryName(infoFile.Path), modDescription.dllpath));
					}
					if (modDescription.marksgamemodded)
					{
						ModLoader.IsMarkedModded = true;
					}
					if (modDescription.jsonFiles != null)
					{
						// JSON files are only recorded here. They are dispatched after all
						// assemblies are parsed, so that OnLoadModJSONFiles callbacks from mod
						// assemblies are registered first.
						jsonFileSets.Add(new ValueTuple<ModLoader.ModInfoJSONContent.ModDescription, JObject[], string>(modDescription, modDescription.jsonFiles, Path.GetDirectoryName(infoFile.Path)));
					}
					// Mods without a dll are added too, so that AdvertiseMods and AfterModsLoaded
					// also see data-only mods.
					ModLoader.loadedMods.Add(loadedMod);
				}
			}
			catch (Exception exception)
			{
				Welremex.Log.WriteException<string, string>("Error loading {0} -> {1}:", exception, (infoFile != null) ? infoFile.Path : null, (modDescription != null) ? modDescription.name : null);
			}
		}
		try
		{
			// Each mod writes only its own fields here. A mod whose Assembly.LoadFrom throws never
			// reaches the loadedSuccesfully assignment, and its failure is logged through the
			// outer catch.
			ParallelEnumerable.ForAll<ModLoader.ModDescription>(ModLoader.loadedMods.AsParallel<ModLoader.ModDescription>(), delegate(ModLoader.ModDescription mod)
			{
				if (mod.assemblyPath != null)
				{
					mod.LoadAssembly();
				}
				mod.loadedSuccesfully = true;
			});
		}
		catch (Exception exception)
		{
			Welremex.Log.WriteException("Error loading some assemblies: ", exception);
		}
		int i = 0;
		// A while loop is used so that the index is not advanced after RemoveAt: the next mod
		// shifts into slot i and is checked on the following pass.
		while (i < ModLoader.loadedMods.Count)
		{
			ModLoader.ModDescription mod = ModLoader.loadedMods[i];
			// Skips data-only mods, and skips the executing assembly because Initialize already
			// parsed it.
			if (mod.HasAssembly && mod.LoadedAssembly != Assembly.GetExecutingAssembly())
			{
				try
				{
					ModLoader.ParseAssemblyForCallbackDefinitions(mod);
				}
				catch (Exception exception)
				{
					Welremex.Log.WriteException<string>("Error parsing assembly {0}:", exception, mod.name);
					// A mod whose handler or interface definitions fail to parse is dropped
					// entirely, so its implementations are never registered below.
					ModLoader.loadedMods.RemoveAt(i);
					continue;
				}
			}
			i++;
		}
		// Runs only after every mod's definitions are in, so a mod can implement callback
		// interfaces defined in another mod's assembly regardless of load order.
		foreach (ModLoader.ModDescription mod in ModLoader.LoadedMods)
		{
			if (mod.HasAssembly && !(mod.LoadedAssembly == Assembly.GetExecutingAssembly()))
			{
				try
				{
					ModLoader.ParseAssemblyForCallbackInterfaceImplementations(mod);
					ModLoader.ParseAssemblyForStaticCallbackImplementations(mod);
				}
				catch (Exception exception)
				{
					Welremex.Log.WriteException<string>("Error parsing assembly {0}:", exception, mod.name);
				}
			}
		}
		// Re-sorts every handler now that mod callbacks have been appended, before any of them is
		// invoked below.
		ModLoader.Callbacks.SortAll();
		Welremex.Log.Write(string.Format("Registered {0} & {1} callbackhandlers/interfaces, and {2} implementation instances", ModLoader.CallbackHandlers.Count, ModLoader.CallbackInterfaces.Count, ModLoader.CallbackInstances.Count));
		List<ModLoader.LoadModJSONFileContext> jsonFileContexts = new List<ModLoader.LoadModJSONFileContext>();
		foreach (ValueTuple<ModLoader.ModInfoJSONContent.ModDescription, JObject[], string> jsonFileSet in jsonFileSets)
		{
			try
			{
				// An exception while converting one file description ends the inner loop, so the
				// remaining files of that mod are skipped, while other mods continue.
				foreach (JObject fileDescription in jsonFileSet.Item2)
				{
					ModLoader.ModInfoJSONContent.ModDescription.JSONFile jsonfile = fileDescription.ToObject<ModLoader.ModInfoJSONContent.ModDescription.JSONFile>(JSONHelper.DefaultSerializer);
					string filePath = null;
					// relativePath wins over absolutePath. For example, relativePath "items.json"
					// in the folder "gamedata/mods/x" gives "gamedata/mods/x/items.json". With
					// neither set, FilePath stays null.
					if (jsonfile.relativePath != null)
					{
						filePath = jsonFileSet.Item3 + '/' + jsonfile.relativePath;
					}
					else if (jsonfile.absolutePath != null)
					{
						filePath = jsonfile.absolutePath;
					}
					// ShouldLoad starts true. Callbacks that run before the built-in dispatcher
					// can clear it or edit the context to change what is loaded.
					jsonFileContexts.Add(new ModLoader.LoadModJSONFileContext
					{
						ShouldLoad = true,
						FilePath = filePath,
						FileType = jsonfile.fileType,
						SortIndex = jsonfile.index,
						FileDescription = fileDescription,
						Mod = jsonFileSet.Item1
					});
				}
			}
			catch (Exception exception)
			{
				Welremex.Log.WriteException(exception);
			}
		}
		// Handlers run in sorted order over one shared list. The built-in LoadModJSONFileCallback
		// in this list performs the actual per-file dispatch.
		ModLoader.Callbacks.OnLoadModJSONFiles.Invoke(jsonFileContexts);
		// The list passed here includes entry 0, the game itself, and every mod that survived
		// definition parsing.
		ModLoader.Callbacks.AfterModsLoaded.Invoke(ModLoader.loadedMods);
		Welremex.Log.Write("Mod: AfterModsLoaded");
	}

	/// <summary>
	/// Publishes each mod that loaded and that marks the game modded as a Steam game-server key
	/// "_MOD:name" with its version. The "is_modded" tag is set again for every such mod. The
	/// game's own entry never qualifies, because Initialize leaves marksGameModded false.
	/// </summary>
	public static void AdvertiseMods()
	{
		for (int i = 0; i < ModLoader.loadedMods.Count; i++)
		{
			ModLoader.ModDescription modDescription = ModLoader.loadedMods[i];
			if (modDescription.loadedSuccesfully && modDescription.marksGameModded)
			{
				SteamGameServer.SetKeyValue("_MOD:" + modDescription.name, modDescription.version.ToString());
				SteamGameServer.SetGameTags("is_modded");
			}
		}
	}

	/// <summary>
	/// Registers one handler per fileType. Registering the same type again replaces the earlier
	/// handler. The dispatcher passes it the file path, the sort index and the raw description
	/// object.
	/// </summary>
	public static void RegisterJSONFileHandler(string fileType, Action<string, int, JObject> handler)
	{
		ModLoader.JSONFilesCallbacks[fileType] = handler;
	}

	/// <summary>
	/// Scans [ModManager] types for static fields whose type derives directly from
	/// ModCallbackHandlerBase, creates a handler for each, and records interfaces that extend
	/// IModCallbackConsumer as callback interfaces, keyed to the handler name each one feeds.
	/// </summary>
	public static void ParseAssemblyForCallbackDefinitions(ModLoader.ModDescription assembly)
	{
		foreach (Type type in assembly.LoadedAssemblyTypes)
		{
			if (!(type == null))
			{
				try
				{
					if (type.IsDefined(typeof(ModLoader.ModManagerAttribute), true))
					{
						FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
						for (int i = 0; i < fields.Length; i++)
						{
							try
							{
								Type fieldType = fields[i].FieldType;
								// Only direct subclasses match. Closed generics such as
								// ModCallbackHandler<bool> qualify, because their base type is
								// ModCallbackHandlerBase itself.
								if (!(fieldType.BaseType == null) && fieldType.BaseType == typeof(ModLoader.ModCallbackHandlerBase))
								{
									// Uses the (string type) constructor with the field name, so,
									// for example, the field Callbacks.OnUpdate gets a handler
									// whose Type is "OnUpdate". The handler is then stored back
									// into the static field.
									ModLoader.ModCallbackHandlerBase handler = (ModLoader.ModCallbackHandlerBase)Activator.CreateInstance(fields[i].FieldType, new object[] { fields[i].Name });
									fields[i].SetValue(null, handler);
									// Keyed by handler Type, which here is the field name. A later
									// field with the same name, possibly in another assembly,
									// replaces the earlier entry.
									ModLoader.CallbackHandlers[handler.Type] = handler;
								}
							}
							catch (Exception exception)
							{
								Welremex.Log.WriteException<string, string>("Error loading field: {0}.{1}", exception, fields[i].DeclaringType.FullName, fields[i].Name);
							}
						}
					}
				}
				catch (Exception exception)
				{
					Welremex.Log.WriteException<string>("Error loading type: {0}", exception, type.FullName);
				}
				try
				{
					// GetInterface matches by simple name, so any interface that inherits an
					// interface named IModCallbackConsumer qualifies. The base interface itself is
					// excluded.
					if (type.IsInterface && !(type.GetInterface("IModCallbackConsumer") == null) && !(type == typeof(ModLoaderInterfaces.IModCallbackConsumer)))
					{
						// Drops the first character of the interface name: IOnLoadModJSONFiles
						// maps to "OnLoadModJSONFiles", which must equal the handler field name
						// for implementations to find their handler.
						ModLoader.CallbackInterfaces[type] = type.Name.Substring(1, type.Name.Length - 1);
					}
				}
				catch (Exception exception)
				{
					Welremex.Log.WriteException<string>("Error loading type: {0}", exception, type.FullName);
				}
			}
		}
		// Walks the whole shared dictionary, including interfaces from assemblies parsed earlier.
		// OnAssemblyLoaded interfaces are exempt, because they are invoked directly instead of
		// going through a handler.
		foreach (KeyValuePair<Type, string> interfaceEntry in ModLoader.CallbackInterfaces)
		{
			if (!ModLoader.CallbackHandlers.ContainsKey(interfaceEntry.Value) && !interfaceEntry.Value.Contains("OnAssemblyLoaded"))
			{
				Welremex.Log.WriteWarning(string.Format("Ran into callback interface definition, but no ModCallbackHandlerBase instance was found; type {0}", interfaceEntry.Key));
			}
		}
	}

	/// <summary>
	/// Instantiates every concrete, non-generic class that implements IModCallbackConsumer. It
	/// calls IOnAssemblyLoaded immediately, then binds the method of each recognised callback
	/// interface to that instance and registers it with the handler named in CallbackInterfaces.
	/// </summary>
	public static void ParseAssemblyForCallbackInterfaceImplementations(ModLoader.ModDescription assembly)
	{
		foreach (Type type in assembly.LoadedAssemblyTypes)
		{
			if (!(type == null))
			{
				try
				{
					// Skips anything that cannot be created with Activator.CreateInstance, such as
					// abstract types, interfaces, structs and open generics, and any type that
					// does not implement the consumer interface.
					if (type.IsAbstract || type.IsInterface || type.IsValueType || type.ContainsGenericParameters || type.GetInterface("IModCallbackConsumer") == null)
					{
						continue;
					}
					object consumer;
					try
					{
						// Requires a parameterless constructor. One failing type is logged and
						// skipped without affecting the others.
						consumer = Activator.CreateInstance(type);
					}
					catch (Exception exception)
					{
						Welremex.Log.WriteException("Type " + type.Name + " failed to instantiate for modcallback interfaces", exception);
						continue;
					}
					// Runs before any interface registration and receives the mod's assemblyPath,
					// which is null for the game's own entry.
					ModLoaderInterfaces.IOnAssemblyLoaded onAssemblyLoaded = consumer as ModLoaderInterfaces.IOnAssemblyLoaded;
					if (onAssemblyLoaded != null)
					{
						onAssemblyLoaded.OnAssemblyLoaded(assembly.assemblyPath);
					}
					// The instance is kept even if none of its interfaces maps to a handler, so
					// TryGetCallbackImplementationInstance can still find it.
					ModLoader.CallbackInstances.Add(consumer);
					foreach (Type interfaceType in type.GetInterfaces())
					{
						if (!(interfaceType == typeof(ModLoaderInterfaces.IOnAssemblyLoaded)))
						{
							string handlerName;
							if (ModLoader.CallbackInterfaces.TryGetValue(interfaceType, out handlerName))
							{
								try
								{
									// Uses only the first method of the interface map, so each
									// callback interface is expected to declare exactly one
									// method.
									MethodInfo methodInfo = type.GetInterfaceMap(interfaceType).TargetMethods[0];
									ModLoader.ModCallbackAttribute modCallbackAttribute;
									if (methodInfo.IsDefined(typeof(ModLoader.ModCallbackAttribute), true))
									{
										modCallbackAttribute = (ModLoader.ModCallbackAttribute)methodInfo.GetCustomAttribute(typeof(ModLoader.ModCallbackAttribute), true);
									}
									else
									{
										// Without an attribute, the identifier is the implementing
										// type's full name plus the method name, for example
										// "Foo.Bar.OnUpdate", with sort index 0.
										modCallbackAttribute = new ModLoader.ModCallbackAttribute(string.Format("{0}.{1}", type, methodInfo.Name), 0f);
									}
									IEnumerable<ModLoader.ModCallbackProvidesForAttribute> providesFor = methodInfo.GetCustomAttributes<ModLoader.ModCallbackProvidesForAttribute>();
									IEnumerable<ModLoader.ModCallbackDependsOnAttribute> dependsOn = methodInfo.GetCustomAttributes<ModLoader.ModCallbackDependsOnAttribute>();
									// Bound to the consumer instance, so the handler calls this
									// exact object. The parameter list must fit the handler's
									// Action type.
									Delegate callback = ModLoader.GetDelegate(methodInfo, consumer);
									ModLoader.ModCallbackHandlerBase handler;
									if (ModLoader.CallbackHandlers.TryGetValue(handlerName, out handler))
									{
										// The typed AddCallback overloads throw
										// InvalidCastException when the delegate does not match
										// the handler's Action type. The catch below logs this per
										// interface.
										handler.AddCallback(callback, modCallbackAttribute, providesFor, dependsOn);
									}
									else
									{
										Welremex.Log.WriteError(string.Format("Unexpected handler type {0} for interface {1} on {2}", handlerName, interfaceType, type.FullName));
									}
								}
								catch (Exception exception)
								{
									Welremex.Log.WriteException(string.Format("Error parsing interface: {0} for {1}", interfaceType, type.FullName), exception);
								}
							}
						}
					}
				}
				catch (Exception exception)
				{
					Welremex.Log.WriteException<string>("Error loading type: {0}", exception, type.FullName);
				}
			}
		}
	}

	/// <summary>
	/// Registers static methods in [ModManager] types that carry [ModCallback] attributes. The
	/// attribute's enum type selects the handler, and OnAssemblyLoaded methods are run at once
	/// instead of being stored.
	/// </summary>
	public static void ParseAssemblyForStaticCallbackImplementations(ModLoader.ModDescription assembly)
	{
		foreach (Type type in assembly.LoadedAssemblyTypes)
		{
			if (!(type == null))
			{
				try
				{
					if (type.IsDefined(typeof(ModLoader.ModManagerAttribute), true))
					{
						MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
						for (int i = 0; i < methods.Length; i++)
						{
							try
							{
								if (methods[i].IsDefined(typeof(ModLoader.ModCallbackAttribute), true))
								{
									ModLoader.ModCallbackAttribute[] callbackAttributes = (ModLoader.ModCallbackAttribute[])methods[i].GetCustomAttributes(typeof(ModLoader.ModCallbackAttribute), true);
									// One unbound delegate is built per method and reused for
									// every attribute on it, because AllowMultiple lets a single
									// method register under several callback types.
									Delegate callback = ModLoader.GetDelegate(methods[i]);
									for (int j = 0; j < callbackAttributes.Length; j++)
									{
										// The method must take exactly one string. Otherwise the
										// cast throws and the catch below logs it and skips the
										// method's remaining attributes.
										if (callbackAttributes[j].CallbackType == ModLoader.EModCallbackType.OnAssemblyLoaded)
										{
											((Action<string>)callback)(assembly.assemblyPath);
										}
										else
										{
											IEnumerable<ModLoader.ModCallbackProvidesForAttribute> providesFor = methods[i].GetCustomAttributes<ModLoader.ModCallbackProvidesForAttribute>();
											IEnumerable<ModLoader.ModCallbackDependsOnAttribute> dependsOn = methods[i].GetCustomAttributes<ModLoader.ModCallbackDependsOnAttribute>();
											ModLoader.ModCallbackHandlerBase handler;
											// Resolves the enum value by its name. An enum value
											// with no matching Callbacks field, or a value of
											// None, falls through to the warning.
											if (ModLoader.Callbacks.TryGetHandler(callbackAttributes[j].CallbackType, out handler))
											{
												handler.AddCallback(callback, callbackAttributes[j], providesFor, dependsOn);
											}
											else
											{
												Welremex.Log.WriteWarning(string.Format("Unexpected modcallback type: {0} for callback {1} @ method {2}", callbackAttributes[j].CallbackType, callbackAttributes[j].Identifier, methods[i]));
											}
										}
									}
								}
							}
							catch (Exception exception)
							{
								Welremex.Log.WriteException<string, string>("Error loading mod method: {0}.{1}", exception, methods[i].DeclaringType.FullName, methods[i].Name);
							}
						}
					}
				}
				catch (Exception exception)
				{
					Welremex.Log.WriteException<string>("Error loading type: {0}", exception, type.FullName);
				}
			}
		}
	}

	/// <summary>
	/// Builds an Action type from the parameter types, so a method (Players.Player, JObject)
	/// becomes Action&lt;Players.Player, JObject&gt;. Delegate.CreateDelegate throws
	/// ArgumentException for methods that do not return void.
	/// </summary>
	private static Delegate GetDelegate(MethodInfo info)
	{
		return Delegate.CreateDelegate(Expression.GetActionType(info.GetParameters().Select((ParameterInfo p) => p.ParameterType).ToArray<Type>()), info);
	}

	/// <summary>
	/// Same as the static overload, but bound to subject for instance methods.
	/// </summary>
	private static Delegate GetDelegate(MethodInfo info, object subject)
	{
		return Delegate.CreateDelegate(Expression.GetActionType(info.GetParameters().Select((ParameterInfo p) => p.ParameterType).ToArray<Type>()), subject, info);
	}

	private static string MOD_INFO_FILENAME = "modInfo.json";

	/// <summary>
	/// These two info files are always loaded, with ID 0, in addition to whatever the folder search
	/// finds.
	/// </summary>
	private static List<string> BUILTIN_INFOS = new List<string>
	{
		"gamedata/localization/" + ModLoader.MOD_INFO_FILENAME,
		"gamedata/baseconfig/" + ModLoader.MOD_INFO_FILENAME
	};

	/// <summary>
	/// Each folder is searched recursively for modInfo.json and tagged with ID 0. Folders that do
	/// not exist are skipped silently.
	/// </summary>
	private static string[] MOD_FOLDERS = new string[] { "gamedata/mods/", "steamapps/workshop/content/366090/", "../../workshop/content/366090/" };

	/// <summary>
	/// Created by Initialize, appended to by LoadFiles, and pruned when a mod's definitions fail to
	/// parse.
	/// </summary>
	private static List<ModLoader.ModDescription> loadedMods;

	/// <summary>
	/// Maps a JSON file type to its handler. It is read only by LoadModJSONFileCallback.
	/// </summary>
	private static Dictionary<string, Action<string, int, JObject>> JSONFilesCallbacks = new Dictionary<string, Action<string, int, JObject>>();

	/// <summary>
	/// Keyed by handler Type. For handlers created by the definition pass this equals the Callbacks
	/// field name, and it equals EModCallbackType names wherever TryGetHandler is expected to
	/// succeed.
	/// </summary>
	public static Dictionary<string, ModLoader.ModCallbackHandlerBase> CallbackHandlers { get; } = new Dictionary<string, ModLoader.ModCallbackHandlerBase>();

	/// <summary>
	/// Maps each callback interface to the handler name derived from it by dropping its leading
	/// character.
	/// </summary>
	public static Dictionary<Type, string> CallbackInterfaces { get; } = new Dictionary<Type, string>();

	/// <summary>
	/// Every instance created by the implementation pass, in creation order, including instances
	/// with no recognised callback interface.
	/// </summary>
	public static List<object> CallbackInstances { get; } = new List<object>();

	/// <summary>
	/// Built-in consumer that is found and instantiated during Initialize like any other
	/// implementation. It turns each JSON file context into a call to the handler registered for
	/// its file type.
	/// </summary>
	private class LoadModJSONFileCallback : ModLoaderInterfaces.IOnLoadModJSONFiles, ModLoaderInterfaces.IModCallbackConsumer
	{
		[ModLoader.ModCallback("welremex.jsonfilescallbacks")]
		public void OnLoadModJSONFiles(List<ModLoader.LoadModJSONFileContext> contexts)
		{
			for (int i = 0; i < contexts.Count; i++)
			{
				ModLoader.LoadModJSONFileContext context = contexts[i];
				// A context with ShouldLoad cleared by an earlier callback is silently skipped.
				if (!context.ShouldLoad)
				{
					continue;
				}
				Action<string, int, JObject> handler;
				// A null FileType, or a type with no registered handler, only produces a warning,
				// and the file is not loaded.
				if (context.FileType != null && ModLoader.JSONFilesCallbacks.TryGetValue(context.FileType, out handler))
				{
					try
					{
						// Each file's handler runs inside its own try block, so one failing file
						// does not stop the rest.
						handler(context.FilePath, context.SortIndex, context.FileDescription);
					}
					catch (Exception exception)
					{
						Welremex.Log.WriteException("Exception handling jsonfile type " + context.FileType + ":", exception);
					}
				}
				else
				{
					Welremex.Log.WriteWarning("Unexpected mod json type " + context.FileType + " for file at " + context.FilePath);
				}
			}
		}
	}

	/// <summary>
	/// Each static field is filled with a handler by the definition pass, which passes the field
	/// name as the handler Type. Callers therefore invoke events through these fields, and a field
	/// stays null if parsing this class failed.
	/// </summary>
	[ModLoader.ModManager]
	public static class Callbacks
	{
		public static ModLoader.ModCallbackHandler<List<ModLoader.ModDescription>> AfterModsLoaded;

		public static ModLoader.ModCallbackHandler<ItemTypes.ItemType> OnItemTypeRegistered;

		public static ModLoader.ModCallbackHandler OnUpdateStart;

		public static ModLoader.ModCallbackHandler OnUpdate;

		public static ModLoader.ModCallbackHandler OnUpdateEnd;

		public static ModLoader.ModCallbackHandler OnLateUpdate;

		public static ModLoader.ModCallbackHandler AfterItemTypesDefined;

		public static ModLoader.ModCallbackHandler OnQuit;

		public static ModLoader.ModCallbackHandler AfterSelectedWorld;

		public static ModLoader.ModCallbackHandler<Dictionary<string, ItemTypesServer.ItemTypeRaw>> AfterAddingBaseTypes;

		public static ModLoader.ModCallbackHandler AfterWorldLoad;

		public static ModLoader.ModCallbackHandler AfterNetworkSetup;

		public static ModLoader.ModCallbackHandler OnFixedUpdate;

		public static ModLoader.ModCallbackHandler<bool> OnApplicationFocus;

		public static ModLoader.ModCallbackHandler<bool> OnApplicationPause;

		public static ModLoader.ModCallbackHandler<Players.Player> OnPlayerConnectedEarly;

		public static ModLoader.ModCallbackHandler<Players.Player> OnPlayerDisconnected;

		public static ModLoader.ModCallbackHandler<JObject, Players.Player> OnSavingPlayer;

		public static ModLoader.ModCallbackHandler<JObject, Players.Player> OnLoadingPlayer;

		public static ModLoader.ModCallbackHandler<Chunk> OnSavedChunk;

		public static ModLoader.ModCallbackHandler<Chunk> OnLoadedChunk;

		public static ModLoader.ModCallbackHandler<Players.Player, UnityEngine.Vector3> OnPlayerMoved;

		public static ModLoader.ModCallbackHandler<Dictionary<string, Science.IResearchable>> OnModifyResearchables;

		public static ModLoader.ModCallbackHandler<ModLoader.OnTryChangeBlockData> OnChangedBlock;

		public static ModLoader.ModCallbackHandler<ModLoader.OnTryChangeBlockData> OnTryChangeBlock;

		public static ModLoader.ModCallbackHandler<Players.Player> OnPlayerConnectedLate;

		public static ModLoader.ModCallbackHandler OnAddResearchables;

		public static ModLoader.ModCallbackHandler<Players.Player, NetworkUI.ConstructTooltipUIData> OnConstructTooltipUI;

		public static ModLoader.ModCallbackHandler<Jobs.IJob, Recipes.Recipe, List<Recipes.RecipeResult>> OnNPCCraftedRecipe;

		public static ModLoader.ModCallbackHandler<Players.Player> OnPlayerDeath;

		public static ModLoader.ModCallbackHandler<Players.Player> OnPlayerRespawn;

		public static ModLoader.ModCallbackHandler<Monsters.IMonster> OnMonsterSpawned;

		public static ModLoader.ModCallbackHandler<Monsters.IMonster, ModLoader.OnHitData> OnMonsterHit;

		public static ModLoader.ModCallbackHandler<Monsters.IMonster> OnMonsterDied;

		public static ModLoader.ModCallbackHandler<NPC.NPCBase> OnNPCRecruited;

		public static ModLoader.ModCallbackHandler<NPC.NPCBase> OnNPCDied;

		public static ModLoader.ModCallbackHandler<ValueTuple<NPC.NPCBase, Jobs.IJob, Jobs.IJob>> OnNPCJobChanged;

		public static ModLoader.ModCallbackHandler<NPC.NPCBase, ModLoader.OnHitData> OnNPCHit;

		public static ModLoader.ModCallbackHandler<Players.Player, Shared.PlayerClickedData> OnPlayerClicked;

		public static ModLoader.ModCallbackHandler<Players.Player, ModLoader.OnHitData> OnPlayerHit;

		public static ModLoader.ModCallbackHandler OnAutoSaveWorld;

		public static ModLoader.ModCallbackHandler<Jobs.IJob, Welremex.Vector3Int, List<ItemTypes.ItemTypeDrops>> OnNPCGathered;

		public static ModLoader.ModCallbackHandler<ChunkUpdating.KeepChunkLoadedData> OnShouldKeepChunkLoaded;

		public static ModLoader.ModCallbackHandler<Dictionary<string, ItemTypesServer.ItemTypeRaw>> AddItemTypes;

		public static ModLoader.ModCallbackHandler<ValueTuple<Players.Player, JObject, string>> OnPlayerChangedNetworkUIStorage;

		public static ModLoader.ModCallbackHandler<NetworkUI.ButtonPressCallbackData> OnPlayerPushedNetworkUIButton;

		public static ModLoader.ModCallbackHandler<Players.Player, List<Jobs.AreaJobTracker.AreaHighlight>, List<ushort>> OnSendAreaHighlights;

		public static ModLoader.ModCallbackHandler<Players.Player, Colony, Colony> OnActiveColonyChanges;

		public static ModLoader.ModCallbackHandler<Colony, JObject> OnSavingColony;

		public static ModLoader.ModCallbackHandler<Colony, JObject> OnLoadingColony;

		public static ModLoader.ModCallbackHandler<ColonyGroup, JObject> OnSavingColonyGroup;

		public static ModLoader.ModCallbackHandler<ColonyGroup, JObject> OnLoadingColonyGroup;

		public static ModLoader.ModCallbackHandler<NetworkUI.InputfieldEditCallbackData> OnPlayerEditedNetworkInputfield;

		public static ModLoader.ModCallbackHandler<Colony> OnCreatedColony;

		public static ModLoader.ModCallbackHandler<ColonyGroup> OnCreatedColonyGroup;

		public static ModLoader.ModCallbackHandler<Players.Player, NetworkUI.NetworkMenu, Colony> OnConstructDiplomacyUI;

		public static ModLoader.ModCallbackHandler<Players.Player, NetworkUI.NetworkMenu, string> OnConstructCommandTool;

		public static ModLoader.ModCallbackHandler<Players.Player, NetworkUI.NetworkMenu> OnConstructColonyOwnerManagementUI;

		public static ModLoader.ModCallbackHandler<Players.Player, NetworkUI.NetworkMenu> OnConstructBannerPlacementUI;

		public static ModLoader.ModCallbackHandler<Players.Player, NetworkUI.NetworkMenu, NPC.NPCBase> OnConstructNPCContextMenu;

		public static ModLoader.ModCallbackHandler<Players.Player, NetworkUI.NetworkMenu, BlockEntities.Implementations.BannerTracker.Banner> OnConstructBannerClickedUI;

		public static ModLoader.ModCallbackHandler<NetworkUI.ButtonPressCallbackData, ColonyID> OnHandleColonySelected;

		public static ModLoader.ModCallbackHandler<Players.Player, ushort, JObject> OnPlayerSelectedTypePopup;

		public static ModLoader.ModCallbackHandler<Players.Player, JObject> OnPlayerSelectedTypePopupCancel;

		public static ModLoader.ModCallbackHandler<JObject> OnSaveWorldMisc;

		public static ModLoader.ModCallbackHandler<JObject> OnLoadWorldMisc;

		public static ModLoader.ModCallbackHandler<Players.Player, NetworkUI.NetworkMenu> OnConstructColonyStartSettingsUI;

		public static ModLoader.ModCallbackHandler<Players.Player, NetworkUI.NetworkMenu> OnConstructOutpostStartSettingsUI;

		public static ModLoader.ModCallbackHandler<Statistics.StatisticsManager> OnSendingStatisticsData;

		public static ModLoader.ModCallbackHandler<Colony, int, int> OnGatherStatisticsData;

		public static ModLoader.ModCallbackHandler<ColonyGroup, int, int> OnGatherGroupStatisticsData;

		public static ModLoader.ModCallbackHandler<List<ModLoader.LoadModJSONFileContext>> OnLoadModJSONFiles;

		public static ModLoader.ModCallbackHandler<Players.Player, ColonyGroup> OnPlayerRemovedFromColony;

		public static ModLoader.ModCallbackHandler<Players.Player, ColonyGroup> OnPlayerAddedToColony;

		public static ModLoader.ModCallbackHandler<Dictionary<string, string>> OnLoadingImages;

		public static ModLoader.ModCallbackHandler<Assets.ColonyPointUpgrades.UpgradesManager> OnRegisterUpgrades;

		public static ModLoader.ModCallbackHandler<Players.Player, NetworkUI.NetworkMenu> OnConstructPointUpgradesMenu;

		public static ModLoader.ModCallbackHandler<Players.Player, NetworkUI.NetworkMenu, Colony> OnConstructColonyManageJobsUI;

		public static ModLoader.ModCallbackHandler<NetworkUI.SliderIntEditCallbackData> OnPlayerEditedNetworkSliderInt;

		public static ModLoader.ModCallbackHandler<Dictionary<string, Notifications.NotificationManager.NotificationLoader>> RegisterNotificationLoaders;

		public static ModLoader.ModCallbackHandler<ColonyGroup> OnRecalculateThreatLevel;

		public static ModLoader.ModCallbackHandler<Dictionary<NPC.NPCType, Func<Saving.WorldDB.MonsterData, Monsters.IMonster>>> OnGatherMonsterParsers;

		public static ModLoader.ModCallbackHandler<ColonyGroup.PointCapacityData> OnRecalculatePointCapacity;

		public static ModLoader.ModCallbackHandler<ColonyGroup.SanctifiedPointCapacityData> OnRecalculateSanctifiedPointCapacity;

		public static ModLoader.ModCallbackHandler<Inventory.InventorySelectionContext> OnInventorySelectionChanged;

		public static ModLoader.ModCallbackHandler<Players.Player, MeshedObjects.MeshedVehicleDescription> OnPlayerAttachedToVehicle;

		public static ModLoader.ModCallbackHandler<Players.Player, MeshedObjects.MeshedVehicleDescription> OnPlayerDetachedFromVehicle;

		public static ModLoader.ModCallbackHandler<NPC.NPCNames.NamingContext> OnGenerateNPCName;

		/// <summary>
		/// Converts the enum value to its name and looks it up, so EModCallbackType.OnUpdate finds
		/// the handler registered for the field OnUpdate.
		/// </summary>
		public static bool TryGetHandler(ModLoader.EModCallbackType type, out ModLoader.ModCallbackHandlerBase handler)
		{
			return ModLoader.CallbackHandlers.TryGetValue(type.ToString(), out handler);
		}

		/// <summary>
		/// Sorts each handler's delegates. It must run after registration and before invoking,
		/// since registration only appends.
		/// </summary>
		public static void SortAll()
		{
			foreach (ModLoader.ModCallbackHandlerBase handler in ModLoader.CallbackHandlers.Values)
			{
				handler.Sort();
			}
		}

		/// <summary>
		/// Produces a readable C#-style type name for the documentation. Mapped primitives come out
		/// as their keywords, other types as namespace, declaring type and name, and generics have
		/// their arguments rendered recursively.
		/// </summary>
		private static string GetName(Type type)
		{
			string mappedName;
			if (ModLoader.Callbacks.GetNameMapping.TryGetValue(type, out mappedName))
			{
				return mappedName;
			}
			Type[] genericTypeArguments = type.GenericTypeArguments;
			if (genericTypeArguments == null || genericTypeArguments.Length == 0)
			{
				StringBuilder stringBuilder = new StringBuilder();
				if (type.Namespace != null)
				{
					stringBuilder.Append(type.Namespace);
					stringBuilder.Append('.');
				}
				if (type.DeclaringType != null)
				{
					stringBuilder.Append(type.DeclaringType.Name);
					stringBuilder.Append('.');
				}
				stringBuilder.Append(type.Name);
				return stringBuilder.ToString();
			}
			StringBuilder genericNameBuilder = new StringBuilder();
			for (int i = 0; i < genericTypeArguments.Length; i++)
			{
				if (i == 0)
				{
					if (type.Namespace != null)
					{
						genericNameBuilder.Append(type.Namespace);
						genericNameBuilder.Append('.');
					}
					if (type.DeclaringType != null)
					{
						genericNameBuilder.Append(type.DeclaringType.Name);
						genericNameBuilder.Append('.');
					}
					string name = type.Name;
					// Cuts the last two characters, the backtick and arity digit, so "List`1"
					// becomes "List". List<int> thus prints as
					// "System.Collections.Generic.List<int>".
					genericNameBuilder.Append(name, 0, name.Length - 2);
					genericNameBuilder.Append('<');
				}
				genericNameBuilder.Append(ModLoader.Callbacks.GetName(genericTypeArguments[i]));
				if (i == genericTypeArguments.Length - 1)
				{
					genericNameBuilder.Append('>');
				}
				else
				{
					genericNameBuilder.Append(", ");
				}
			}
			return genericNameBuilder.ToString();
		}

		/// <summary>
		/// Writes a Markdown summary of every registered handler to gamedata/help/mod_callbacks.md,
		/// overwriting it. The trailing double spaces force Markdown line breaks.
		/// </summary>
		public static void GenerateDocumentation()
		{
			Welremex.Helpers.IOHelper.CreateDirectoryFromFile("gamedata/help/mod_callbacks.md");
			using (StreamWriter writer = new StreamWriter("gamedata/help/mod_callbacks.md", false, Encoding.UTF8))
			{
				foreach (ModLoader.ModCallbackHandlerBase handler in ModLoader.CallbackHandlers.Values)
				{
					string type = handler.Type;
					writer.WriteLine("CallbackType: `{0}`  ", type);
					writer.WriteLine("=======  ");
					// The element type of the Delegates array is the handler's Action type. For
					// example, a ModCallbackHandler<bool> prints "System.Action<bool>".
					writer.WriteLine("Method type: " + ModLoader.Callbacks.GetName(handler.Delegates.GetType().GetElementType()) + "  ");
					ModLoader.EModCallbackType callbackType;
					ModLoader.ModDocumentationAttribute documentation;
					// Enum documentation is added only when the handler Type parses as an
					// EModCallbackType name and that member carries ModDocumentation.
					if (Enum.TryParse<ModLoader.EModCallbackType>(type, out callbackType) && Welremex.Extensions.TryGetAttributeOfType<ModLoader.ModDocumentationAttribute>(callbackType, out documentation))
					{
						foreach (string line in documentation.Documentation)
						{
							writer.WriteLine(line + "  ");
						}
					}
					ModLoader.ModCallbackDescription[] descriptions = handler.CallbackDescriptions;
					Delegate[] delegates = handler.Delegates;
					if (descriptions != null && descriptions.Length != 0)
					{
						writer.WriteLine(string.Format("Registered callbacks: {0}  ", descriptions.Length));
						for (int i = 0; i < descriptions.Length; i++)
						{
							ModLoader.ModCallbackDescription description = descriptions[i];
							// The numbering follows the current array order, which is the
							// invocation order once SortAll has run. A sort index is printed only
							// when it is not 0.
							writer.WriteLine(string.Format("{0}.\t'{1}' -> '{2}.{3}' {4}  ", new object[]
							{
								i,
								description.Name,
								delegates[i].Method.DeclaringType.FullName,
								delegates[i].Method.Name,
								(description.CallbackSortIndex != 0f) ? ("index: " + description.CallbackSortIndex.ToString()) : ""
							}));
							if ((description.Parents?.Length ?? 0) > 0)
							{
								for (int j = 0; j < description.Parents.Length; j++)
								{
									ModLoader.ModCallbackRelationship parent = description.Parents[j];
									// FindIndex gives -1 when the named parent is not registered
									// with this handler.
									writer.WriteLine(string.Format("\t\t Parent @ {0} {1}: '{2}'  ", Array.FindIndex<ModLoader.ModCallbackDescription>(descriptions, (ModLoader.ModCallbackDescription desc) => desc.Name == parent.Target), parent.IsOptional ? "(optional)" : "", parent.Target));
								}
							}
							if ((description.Children?.Length ?? 0) > 0)
							{
								for (int k = 0; k < description.Children.Length; k++)
								{
									ModLoader.ModCallbackRelationship child = description.Children[k];
									writer.WriteLine(string.Format("\t\t Child @ {0} {1}: '{2}'  ", Array.FindIndex<ModLoader.ModCallbackDescription>(descriptions, (ModLoader.ModCallbackDescription desc) => desc.Name == child.Target), child.IsOptional ? "(optional)" : "", child.Target));
								}
							}
						}
					}
					else
					{
						writer.WriteLine("No registered uses  ");
					}
					writer.WriteLine();
					writer.WriteLine();
				}
			}
		}

		/// <summary>
		/// Keyword names for common primitives. Any other type falls back to the structural name
		/// built in GetName.
		/// </summary>
		private static readonly Dictionary<Type, string> GetNameMapping = new Dictionary<Type, string>
		{
			{
				typeof(int),
				"int"
			},
			{
				typeof(ushort),
				"ushort"
			},
			{
				typeof(short),
				"short"
			},
			{
				typeof(byte),
				"byte"
			},
			{
				typeof(sbyte),
				"sbyte"
			},
			{
				typeof(uint),
				"uint"
			},
			{
				typeof(long),
				"long"
			},
			{
				typeof(ulong),
				"ulong"
			},
			{
				typeof(string),
				"string"
			},
			{
				typeof(object),
				"object"
			},
			{
				typeof(bool),
				"bool"
			}
		};
	}

	/// <summary>
	/// Marks a method as a callback. Identifier names it for dependency references and must be
	/// unique per handler, and a lower Index runs earlier. The enum type is used only for static
	/// methods in [ModManager] types.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class ModCallbackAttribute : Attribute
	{
		public ModLoader.EModCallbackType CallbackType { get; private set; }

		public string Identifier { get; private set; }

		[ModLoader.ModDocumentation("Lower index comes first (after satisfying dependencies)")]
		public float Index { get; private set; }

		public ModCallbackAttribute(ModLoader.EModCallbackType type, string identifier) : this(type, identifier, 0f)
		{
		}

		public ModCallbackAttribute(ModLoader.EModCallbackType type, string identifier, float index)
		{
			this.CallbackType = type;
			this.Identifier = identifier;
			this.Index = index;
		}

		/// <summary>
		/// Leaves CallbackType as None. This form fits interface implementations, where the
		/// interface decides the handler. On a static method it finds no handler and only logs a
		/// warning.
		/// </summary>
		public ModCallbackAttribute(string identifier, float index)
		{
			this.CallbackType = ModLoader.EModCallbackType.None;
			this.Identifier = identifier;
			this.Index = index;
		}

		public ModCallbackAttribute(string identifier) : this(identifier, 0f)
		{
		}
	}

	/// <summary>
	/// Declares that this callback must run before the callback with the given identifier. Handler
	/// registration turns it into a child relationship.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class ModCallbackProvidesForAttribute : Attribute
	{
		public string CallbackName { get; private set; }

		public bool IsOptional { get; private set; }

		public ModCallbackProvidesForAttribute(string name) : this(name, false)
		{
		}

		public ModCallbackProvidesForAttribute(string name, bool isOptional)
		{
			this.CallbackName = name;
			this.IsOptional = isOptional;
		}
	}

	/// <summary>
	/// Declares that this callback must run after the callback with the given identifier.
	/// Registration turns it into a parent relationship. Optional targets that are missing are
	/// ignored without a warning.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class ModCallbackDependsOnAttribute : Attribute
	{
		public string CallbackName { get; private set; }

		public bool IsOptional { get; private set; }

		public ModCallbackDependsOnAttribute(string name) : this(name, false)
		{
		}

		public ModCallbackDependsOnAttribute(string name, bool isOptional)
		{
			this.CallbackName = name;
			this.IsOptional = isOptional;
		}
	}

	/// <summary>
	/// Opts a type into both reflection passes: its static handler fields are created, and its
	/// static [ModCallback] methods are registered.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false)]
	public class ModManagerAttribute : Attribute
	{
	}

	/// <summary>
	/// Carries documentation lines that GenerateDocumentation copies from EModCallbackType members.
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	public class ModDocumentationAttribute : Attribute
	{
		public List<string> Documentation { get; private set; }

		public ModDocumentationAttribute(string str)
		{
			this.Documentation = new List<string>
			{
				str
			};
		}

		public ModDocumentationAttribute(params string[] str)
		{
			this.Documentation = new List<string>(str);
		}

		public ModDocumentationAttribute(List<string> str)
		{
			this.Documentation = str;
		}
	}

	/// <summary>
	/// One declared JSON file of one mod. Callbacks may edit these fields or clear ShouldLoad
	/// before the built-in dispatcher reads them.
	/// </summary>
	public class LoadModJSONFileContext
	{
		public bool ShouldLoad;

		public string FilePath;

		public string FileType;

		public int SortIndex;

		public JObject FileDescription;

		public ModLoader.ModInfoJSONContent.ModDescription Mod;
	}

	/// <summary>
	/// Runtime record of one loaded mod. Entry 0 stands for the game itself, and every other entry
	/// comes from a modInfo description that passed filtering.
	/// </summary>
	public class ModDescription
	{
		public Assembly LoadedAssembly { get; private set; }

		public bool HasAssembly
		{
			get
			{
				return this.LoadedAssembly != null;
			}
		}

		/// <summary>
		/// Cached after the first call. It requires LoadedAssembly to be set, which callers check
		/// through HasAssembly, and Assembly.GetTypes can throw ReflectionTypeLoadException, which
		/// the parse methods catch.
		/// </summary>
		public Type[] LoadedAssemblyTypes
		{
			get
			{
				if (this.types == null)
				{
					this.types = this.LoadedAssembly.GetTypes();
				}
				return this.types;
			}
		}

		/// <summary>
		/// Needs assemblyPath to be set. Loading is by path, so the assembly is read from the mod's
		/// folder.
		/// </summary>
		public void LoadAssembly()
		{
			this.SetAssembly(Assembly.LoadFrom(this.assemblyPath));
		}

		public void SetAssembly(Assembly assembly)
		{
			this.LoadedAssembly = assembly;
		}

		private Type[] types;

		public string name;

		public string assemblyPath;

		public VersionTracker.Version version;

		public JObject customJSON;

		public bool loadedSuccesfully;

		public bool marksGameModded;
	}

	/// <summary>
	/// Event data for block change attempts. Callbacks report their decision through CallbackState
	/// and the related result fields, and instances come from ObjectPool for reuse.
	/// </summary>
	public class OnTryChangeBlockData
	{
		public static Welremex.ObjectPool<ModLoader.OnTryChangeBlockData> ObjectPool = new Welremex.ObjectPool<ModLoader.OnTryChangeBlockData>(null, 10, null, null);

		public BlockChangeRequestOrigin RequestOrigin;

		public Welremex.Vector3Int Position;

		public ItemTypes.ItemType TypeOld;

		public ItemTypes.ItemType TypeNew;

		public ModLoader.OnTryChangeBlockData.ECallbackState CallbackState;

		public ModLoader.OnTryChangeBlockData.ECallbackOrigin CallbackOrigin;

		public List<InventoryItem> InventoryItemResults;

		public EServerChangeBlockResult CallbackConsumedResult;

		public PlayerClickedData PlayerClickedData;

		public enum ECallbackOrigin : byte
		{
			ClientPlayerManual,
			ClientScript,
			Server
		}

		public enum ECallbackState : byte
		{
			Default,
			CallbackConsumed,
			Cancelled
		}

		public OnTryChangeBlockData()
		{
			this.InventoryItemResults = new List<InventoryItem>();
		}

		/// <summary>
		/// Reuses a pooled instance for a client request. The reads must follow the sender's field
		/// order: a byte origin flag, the position, the old and new type ids as ushorts, then the
		/// clicked data.
		/// </summary>
		public void ResetToClient(ByteReader data, Players.Player requestedBy)
		{
			// The previous PlayerClickedData is returned to its pool before being replaced, so a
			// reused instance does not hold on to stale pooled data.
			if (this.PlayerClickedData != null)
			{
				PlayerClickedData.PoolReturn(this.PlayerClickedData);
				this.PlayerClickedData = null;
			}
			this.InventoryItemResults.Clear();
			// A flag value of 1 marks the request as script-driven. Any other value counts as a
			// manual player action.
			if (data.ReadU8() == 1)
			{
				this.CallbackOrigin = ModLoader.OnTryChangeBlockData.ECallbackOrigin.ClientScript;
			}
			else
			{
				this.CallbackOrigin = ModLoader.OnTryChangeBlockData.ECallbackOrigin.ClientPlayerManual;
			}
			this.RequestOrigin = new BlockChangeRequestOrigin(requestedBy, null);
			this.Position = data.ReadVector3Int();
			this.TypeOld = ItemTypes.GetType(data.ReadU16());
			this.TypeNew = ItemTypes.GetType(data.ReadU16());
			this.PlayerClickedData = PlayerClickedData.PoolGet(data);
			// Resets the decision state so a previous use's Cancelled or consumed result does not
			// carry over.
			this.CallbackState = ModLoader.OnTryChangeBlockData.ECallbackState.Default;
			this.CallbackConsumedResult = EServerChangeBlockResult.None;
		}
	}

	/// <summary>
	/// Pooled hit event data. HitDamage is the incoming amount and ResultDamage is a separate field
	/// for the value after callbacks.
	/// </summary>
	public class OnHitData
	{
		public static Welremex.ThreadedObjectPool<ModLoader.OnHitData> ObjectPool = new Welremex.ThreadedObjectPool<ModLoader.OnHitData>(null, 10, null, null);

		public object HitSourceObject;

		public ModLoader.OnHitData.EHitSourceType HitSourceType;

		public float HitDamage;

		public float ResultDamage;

		public UnityEngine.Vector3? HitForce;

		public enum EHitSourceType : byte
		{
			None,
			Misc,
			PlayerProjectile,
			PlayerClick,
			NPC,
			Monster,
			FallDamage,
			Trap,
			DamageTick,
			Failsafe
		}
	}

	/// <summary>
	/// Collects patches of type TPatch, added directly or produced on background tasks, and hands
	/// them over in Index order (or the custom Sorter's order) when consumed. Consuming waits for
	/// the outstanding tasks.
	/// </summary>
	public class AsyncPatchLoader<TPatch> where TPatch : ModLoader.IPatch
	{
		public AsyncPatchLoader()
		{
		}

		public AsyncPatchLoader(Func<IEnumerable<TPatch>, IOrderedEnumerable<TPatch>> sorter)
		{
			this.Sorter = sorter;
		}

		/// <summary>
		/// Counts added entries, not patches: adding one list of 3 patches plus one single patch
		/// gives 2.
		/// </summary>
		public int PatchCount
		{
			get
			{
				return this.Patches.Count + this.AsyncPatches.Count;
			}
		}

		public void AddPatchAsync(Func<IEnumerable<TPatch>> func)
		{
			this.AsyncPatches.Add(Task.Run<IEnumerable<TPatch>>(func));
		}

		/// <summary>
		/// A single async patch whose Index is int.MaxValue yields nothing, so it never reaches
		/// consumers.
		/// </summary>
		public void AddPatchAsync(Func<TPatch> func)
		{
			this.AsyncPatches.Add(Task.Run<IEnumerable<TPatch>>(delegate
			{
				TPatch patch = func();
				if (patch.Index != 2147483647)
				{
					return Enumerable.Repeat<TPatch>(patch, 1);
				}
				return Enumerable.Empty<TPatch>();
			}));
		}

		public void AddPatch(TPatch patch)
		{
			this.Patches.Add(Enumerable.Repeat<TPatch>(patch, 1));
		}

		public void AddPatch(IEnumerable<TPatch> patch)
		{
			this.Patches.Add(patch);
		}

		/// <summary>
		/// Runs action per patch in sorted order. Patches with Index int.MaxValue are skipped, and
		/// an exception from one patch is logged without stopping the rest.
		/// </summary>
		public void Consume(Action<TPatch> action)
		{
			foreach (TPatch patch in this.PrepareConsume())
			{
				try
				{
					if (patch.Index != 2147483647)
					{
						action(patch);
					}
				}
				catch (Exception exception)
				{
					Welremex.Log.WriteException("Exception consuming a patch of type " + typeof(TPatch).Name + "!", exception);
				}
			}
		}

		/// <summary>
		/// Hands the whole ordered sequence to action. It is lazy, so async tasks are only awaited
		/// while action enumerates it.
		/// </summary>
		public void Consume(Action<IOrderedEnumerable<TPatch>> action)
		{
			action(this.PrepareConsume());
		}

		/// <summary>
		/// Joins direct patches with the results of async ones and sorts them. ConcurrentBag keeps
		/// no insertion order, so the order among patches with equal sort keys is not fixed.
		/// </summary>
		private IOrderedEnumerable<TPatch> PrepareConsume()
		{
			IOrderedEnumerable<TPatch> result;
			try
			{
				Task<IEnumerable<TPatch>>[] asyncPatchArray = this.AsyncPatches.ToArray();
				IEnumerable<TPatch> patches = this.Patches.SelectMany((IEnumerable<TPatch> patchlist) => patchlist).Concat(asyncPatchArray.SelectMany(delegate(Task<IEnumerable<TPatch>> task)
				{
					if (task == null)
					{
						return Enumerable.Empty<TPatch>();
					}
					try
					{
						// Blocks while polling every 100 ms and logs a waiting line on each
						// timeout, so a slow task leaves a visible trace in the log.
						while (!task.Wait(100))
						{
							Welremex.Log.Write("Waiting for patches of type " + typeof(TPatch).Name + " to load...");
						}
						// A failed or null task result yields no patches and does not abort the
						// other tasks.
						return task.Result ?? Enumerable.Empty<TPatch>();
					}
					catch (Exception exception)
					{
						Welremex.Log.WriteException("Exception getting the result of an async patch of type " + typeof(TPatch).Name + "!", exception);
					}
					return Enumerable.Empty<TPatch>();
				}));
				// The default order is ascending Index. A Sorter given to the constructor replaces
				// this completely.
				result = ((this.Sorter != null) ? this.Sorter(patches) : patches.OrderBy((TPatch patch) => patch.Index));
			}
			catch (Exception exception)
			{
				Welremex.Log.WriteException("Exception gathering patches of type " + typeof(TPatch).Name + "!", exception);
				// On failure an empty ordered sequence is returned, so consumers see no patches
				// instead of an exception.
				result = Enumerable.Empty<TPatch>().OrderBy((TPatch patch) => patch);
			}
			return result;
		}

		private Func<IEnumerable<TPatch>, IOrderedEnumerable<TPatch>> Sorter;

		private ConcurrentBag<Task<IEnumerable<TPatch>>> AsyncPatches = new ConcurrentBag<Task<IEnumerable<TPatch>>>();

		private ConcurrentBag<IEnumerable<TPatch>> Patches = new ConcurrentBag<IEnumerable<TPatch>>();
	}

	/// <summary>
	/// Shape of one modInfo.json file. The file is a JSON array of mod descriptions, stored in
	/// Root.
	/// </summary>
	public struct ModInfoJSONContent
	{
		public class ModDescription
		{
			public struct Dependency
			{
				public string name;

				public string minversion;
			}

			/// <summary>
			/// One entry of a description's jsonFiles. fileType selects the registered handler, and
			/// relativePath is preferred over absolutePath when both are set.
			/// </summary>
			public struct JSONFile
			{
				public string fileType;

				[global::System.ComponentModel.DefaultValue(0)]
				public int index;

				public string relativePath;

				public string absolutePath;
			}

			public string[] compatibleversions;

			public string name;

			public string description;

			public JObject[] jsonFiles;

			public JObject custom;

			public string dllpath;

			public ModInfoJSONContent.ModDescription.Dependency[] dependencies;

			/// <summary>
			/// Read by LoadFiles: optional mods need an enabled world config entry to load, while
			/// non-optional mods skip that check.
			/// </summary>
			[global::System.ComponentModel.DefaultValue(true)]
			public bool isoptional;

			[global::System.ComponentModel.DefaultValue(true)]
			public bool marksgamemodded;

			[global::System.ComponentModel.DefaultValue("0.0.0.0")]
			public string version;
		}

		public ModInfoJSONContent.ModDescription[] Root;
	}

	/// <summary>
	/// Result of GetModSettings: the de-duplicated info files plus the world config that LoadFiles
	/// uses to decide which optional mods to load.
	/// </summary>
	public class ModLoadingState
	{
		/// <summary>
		/// Flattens every file's Root into (file, description) pairs in file order. It is lazy, so
		/// it reflects ModInfoFiles as it is when enumerated.
		/// </summary>
		public IEnumerable<ValueTuple<ModLoader.ModLoadingState.ModInfoFile, ModLoader.ModInfoJSONContent.ModDescription>> ModDescriptions
		{
			get
			{
				return from file in this.ModInfoFiles
				from mod in file.Content.Root
				select new ValueTuple<ModLoader.ModLoadingState.ModInfoFile, ModLoader.ModInfoJSONContent.ModDescription>(file, mod);
			}
		}

		public class ModInfoFile
		{
			/// <summary>
			/// The ID attached to the folder the file was found in. It is 0 for the fixed folders
			/// and built-in files.
			/// </summary>
			public PublishedFileId_t ModID;
			public string Path;
			public ModInfoJSONContent Content;
		}

		/// <summary>
		/// Returns the first description whose name matches exactly, in ModDescriptions order.
		/// </summary>
		public bool TryGetModByName(string name, out ValueTuple<ModLoader.ModLoadingState.ModInfoFile, ModLoader.ModInfoJSONContent.ModDescription> foundMod)
		{
			foreach (ValueTuple<ModLoader.ModLoadingState.ModInfoFile, ModLoader.ModInfoJSONContent.ModDescription> modEntry in this.ModDescriptions)
			{
				if (modEntry.Item2.name == name)
				{
					foundMod = modEntry;
					return true;
				}
			}
			foundMod = default(ValueTuple<ModLoader.ModLoadingState.ModInfoFile, ModLoader.ModInfoJSONContent.ModDescription>);
			return false;
		}

		/// <summary>
		/// Writes the world config through StartAsyncQuitToComplete, so the save is not awaited
		/// here. The flag is passed through to WorldConfigFile.Serialize.
		/// </summary>
		public void StartSerialize(string worldPath, bool updateLastKnownVersions)
		{
			Welremex.Application.StartAsyncQuitToComplete(delegate()
			{
				this.WorldConfigFile.Serialize(this, worldPath, updateLastKnownVersions);
			});
		}

		public List<ModLoader.ModLoadingState.ModInfoFile> ModInfoFiles;

		public WorldConfigFile WorldConfigFile;
	}

	/// <summary>
	/// Shared scratch state for the parallel search. Both lists are filled from several threads and
	/// are guarded by locking on the lists themselves.
	/// </summary>
	private sealed class ModInfoSearch
	{
		public List<ValueTuple<ulong, string>> modInfos;

		public List<ModLoader.ModLoadingState.ModInfoFile> results;

		/// <summary>
		/// Collects every modInfo.json under one folder, tagging each path with the folder's ID. A
		/// missing folder adds nothing, and a search failure is logged.
		/// </summary>
		internal void SearchModFolder(ValueTuple<ulong, string> tuple)
		{
			ulong workshopID = tuple.Item1;
			string folder = tuple.Item2;
			if (!Directory.Exists(folder))
			{
				return;
			}
			try
			{
				string[] files = Directory.GetFiles(folder, ModLoader.MOD_INFO_FILENAME, SearchOption.AllDirectories);
				if (((files != null) ? files.Length : 0) > 0)
				{
					lock (this.modInfos)
					{
						this.modInfos.AddRange(files.Select((string file) => new ValueTuple<ulong, string>(workshopID, file)));
					}
				}
			}
			catch (Exception exception)
			{
				Welremex.Log.WriteException("Exception searching modinfos at " + folder + ":", exception);
			}
		}

		/// <summary>
		/// Parses one info file as an array of descriptions. Files that parse to null or throw are
		/// left out, and a failure is logged with the file path.
		/// </summary>
		internal void LoadModInfo(ValueTuple<ulong, string> tuple)
		{
			try
			{
				ModLoader.ModInfoJSONContent content = default(ModLoader.ModInfoJSONContent);
				content.Root = JSONHelper.Deserialize<ModLoader.ModInfoJSONContent.ModDescription[]>(tuple.Item2);
				if (content.Root != null)
				{
					ModLoader.ModLoadingState.ModInfoFile modInfoFile = new ModLoader.ModLoadingState.ModInfoFile
					{
						Content = content,
						Path = tuple.Item2,
						ModID = new PublishedFileId_t(tuple.Item1)
					};
					lock (this.results)
					{
						this.results.Add(modInfoFile);
					}
				}
			}
			catch (Exception exception)
			{
				Welremex.Log.WriteException("Exception loading modinfo json " + tuple.Item2 + ":", exception);
			}
		}

		/// <summary>
		/// Keeps only the newest version of each mod name across all files. Superseded descriptions
		/// are removed from their file, and files left empty are dropped. For example, "x" 1.0 in
		/// file A and 1.2 in file B leaves only B's entry.
		/// </summary>
		internal void RemoveOutdatedDuplicates()
		{
			Dictionary<string, ValueTuple<ModLoader.ModInfoJSONContent.ModDescription, VersionTracker.Version>> newest = new Dictionary<string, ValueTuple<ModLoader.ModInfoJSONContent.ModDescription, VersionTracker.Version>>();
			List<ModLoader.ModInfoJSONContent.ModDescription> outdated = new List<ModLoader.ModInfoJSONContent.ModDescription>();
			foreach (ModLoader.ModInfoJSONContent.ModDescription description in this.results.SelectMany((ModLoader.ModLoadingState.ModInfoFile file) => file.Content.Root))
			{
				VersionTracker.Version version;
				// Descriptions with an unparsable version are logged and skipped here, so they are
				// never treated as duplicates and stay in results.
				if (!VersionTracker.Version.TryParse(description.version, out version))
				{
					Welremex.Log.WriteError("Could not parse [" + description.version + "] as a version for mod named " + description.name);
					continue;
				}
				ValueTuple<ModLoader.ModInfoJSONContent.ModDescription, VersionTracker.Version> known;
				if (newest.TryGetValue(description.name, out known))
				{
					// When the new version is not newer, the entry met later in the sorted order
					// is the one dropped, so ties go to the earlier file.
					if (version.IsNewerThan(known.Item2))
					{
						outdated.Add(known.Item1);
						newest[description.name] = new ValueTuple<ModLoader.ModInfoJSONContent.ModDescription, VersionTracker.Version>(description, version);
					}
					else
					{
						outdated.Add(description);
					}
				}
				else
				{
					newest[description.name] = new ValueTuple<ModLoader.ModInfoJSONContent.ModDescription, VersionTracker.Version>(description, version);
				}
			}
			for (int i = 0; i < outdated.Count; i++)
			{
				ModLoader.ModInfoJSONContent.ModDescription toRemove = outdated[i];
				bool removed = false;
				// Scans files from the end so RemoveAt(j) does not shift files that have not been
				// checked yet. The first match ends the search for this description.
				for (int j = this.results.Count - 1; j >= 0; j--)
				{
					ModLoader.ModLoadingState.ModInfoFile file = this.results[j];
					for (int k = file.Content.Root.Length - 1; k >= 0; k--)
					{
						// Compares by reference, so only the exact description object recorded as
						// outdated is removed, even if another entry has equal contents.
						if (file.Content.Root[k] == toRemove)
						{
							removed = true;
							file.Content.Root = Welremex.Extensions.RemoveAt<ModLoader.ModInfoJSONContent.ModDescription>(file.Content.Root, k);
							break;
						}
					}
					if (removed)
					{
						// A file whose descriptions were all removed is dropped, so
						// ModDescriptions never sees an empty file.
						if (file.Content.Root.Length == 0)
						{
							this.results.RemoveAt(j);
						}
						break;
					}
				}
				if (!removed)
				{
					Welremex.Log.WriteError("Somehow couldn't find mod " + toRemove.name + " v " + toRemove.version + " to remove it from loading");
				}
			}
		}
	}

	/// <summary>
	/// Names of callback types. A value's name must equal a Callbacks field name for TryGetHandler
	/// to find it. Values without a matching field, such as OnNPCLoaded, only produce a warning
	/// when used on static methods.
	/// </summary>
	public enum EModCallbackType
	{
		/// <summary>
		/// Used by the identifier-only ModCallbackAttribute constructors and has no handler.
		/// </summary>
		None = 0,
		[ModLoader.ModDocumentation(new string[] { "The string arg is the path of the assembly containing the callback's method", "Called directly upon discovering a method with this attribute, during assembly parsing." })]
		OnAssemblyLoaded = 1,
		[ModLoader.ModDocumentation("Called after parsing all modinfo files")]
		AfterModsLoaded = 2,
		[ModLoader.ModDocumentation("Called once for each type that is being registered to ItemTypes")]
		OnItemTypeRegistered = 3,
		[ModLoader.ModDocumentation("Called inside unity's LateUpdate method")]
		OnLateUpdate = 4,
		[ModLoader.ModDocumentation("Called early on in unity's Update method")]
		OnUpdateStart = 5,
		[ModLoader.ModDocumentation("Called in the quit method queue")]
		OnQuit = 6,
		[ModLoader.ModDocumentation("First callback after the world to load has been determined")]
		AfterSelectedWorld = 102,
		[ModLoader.ModDocumentation("Callback after AddItemTypes but before parsing those types; intended usecase is to allow changing the raw json")]
		AfterAddingBaseTypes = 103,
		[ModLoader.ModDocumentation("First callback after all item types should be defined, so you can resolve types etc here")]
		AfterItemTypesDefined = 104,
		[ModLoader.ModDocumentation("Most things should be initialized by now, does not have to include chunks and pathing data though (those may be ongoing on other threads)")]
		AfterWorldLoad = 105,
		[ModLoader.ModDocumentation("After the networkwrapper clas is ready to send data. Can take a few seconds for steam servers to connect.")]
		AfterNetworkSetup = 106,
		[ModLoader.ModDocumentation("In the middle of unity's Update method.")]
		OnUpdate = 108,
		[ModLoader.ModDocumentation("At the end of unity's Update method.")]
		OnUpdateEnd = 109,
		[ModLoader.ModDocumentation("Unity's OnFixedUpdate method. See unity documentation.")]
		OnFixedUpdate = 111,
		[ModLoader.ModDocumentation("Unity's OnApplicationFocus method. See unity documentation.")]
		OnApplicationFocus = 113,
		[ModLoader.ModDocumentation("Unity's OnApplicationPause method. See unity documentation.")]
		OnApplicationPause = 114,
		[ModLoader.ModDocumentation("Early on in the player connection process - the player is probably not ready to receive messages yet")]
		OnPlayerConnectedEarly = 115,
		OnPlayerDisconnected = 116,
		[ModLoader.ModDocumentation("Allows saving custom data into the player save file")]
		OnSavingPlayer = 117,
		[ModLoader.ModDocumentation("Allows loading custom data saved with OnSavingPlayer")]
		OnLoadingPlayer = 118,
		OnSavedChunk = 122,
		OnLoadedChunk = 123,
		[ModLoader.ModDocumentation("Probably called about 6/second/player. New data is on the player already.")]
		OnPlayerMoved = 124,
		[ModLoader.ModDocumentation("Called inside of OnAddResearchables - allows modifying researches added through jsonFiles before they're registered")]
		OnModifyResearchables = 125,
		[ModLoader.ModDocumentation("Called after OnTryChangeBlock, if the block was actually succesfully changed.")]
		OnChangedBlock = 126,
		[ModLoader.ModDocumentation(new string[] { "Callback triggered upon a call to ServerManager.TryChangeBlock - used by various code and the client to edit blocks", "Nothing changed yet when this callback happens and the change can be blocked.", "You can block is by setting CallbackState to Cancelled" })]
		OnTryChangeBlock = 128,
		[ModLoader.ModDocumentation("Messages send here will work unlike with OnPlayerConnectedEarly. May be delayed till after the client is done loading.")]
		OnPlayerConnectedLate = 129,
		[ModLoader.ModDocumentation("The place to add researchables to Server.Science.ScienceManager")]
		OnAddResearchables = 130,
		OnConstructTooltipUI = 131,
		[ModLoader.ModDocumentation(new string[] { "Triggered every time a recipe limit is changed.", "Don't store the Box<>, it's re-used.", "This callback is also called upon loading the settings from json - but only for non-default values (defaults aren't stored)" })]
		OnPlayerRecipeSettingChanged = 132,
		[ModLoader.ModDocumentation(new string[] { "The results list is re-used, don't store it.", "Results can be edited. After the callback they'll be added to the npc/block's inventory", "If the results are not empty, the npc will show a npc indicator with a weighted random type from the non-optional results" })]
		OnNPCCraftedRecipe = 133,
		OnPlayerDeath = 134,
		OnPlayerRespawn = 135,
		OnMonsterSpawned = 136,
		OnMonsterHit = 137,
		OnMonsterDied = 138,
		OnNPCRecruited = 139,
		OnNPCLoaded = 140,
		OnNPCDied = 141,
		OnNPCSaved = 142,
		OnNPCJobChanged = 143,
		OnNPCHit = 144,
		OnPlayerClicked = 145,
		OnPlayerHit = 146,
		[ModLoader.ModDocumentation("Triggers an autosave every x minutes, to begin autosaving non-block data (jobs, npc's, players)")]
		OnAutoSaveWorld = 147,
		[ModLoader.ModDocumentation(new string[] { "Can edit the results; don't store them - the list is re-used.", "After the callback, results will be added to the npc's inventory.", "The location does not have to be the job/npc's position - see the construction jobs." })]
		OnNPCGathered = 148,
		[ModLoader.ModDocumentation(new string[] { "!!! Will be called from multiple threads, simultaneously !!!", "Periodically triggered for every chunk loaded. Use it to keep chunks loaded - and to indicate how long you expect them to stay loaded.", "{data.CheckedChunk} -> the chunk", "{data.MillisecondsTillNextCheck} -> the minimum time until another callback will be fired. Defaults to random between 24000 and 64000", "{data.Result} -> bool indicating whether or not to keep this chunk. Defaults to false (set to true to keep it)", "{data.ChunkLoadedSource} -> source for this callback. If loadedstorage / loadedgenerator, the chunk is already locked for writing. if Updater, it is not locked." })]
		OnShouldKeepChunkLoaded = 149,
		AddItemTypes = 150,
		[ModLoader.ModDocumentation("Called when a player closes a networkmenu while some of its state was changed")]
		OnPlayerChangedNetworkUIStorage = 151,
		OnPlayerPushedNetworkUIButton = 152,
		[ModLoader.ModDocumentation(new string[] { "Edit the highlights list, adding desired area highlights to be sent to the player.", "Edit the showWhileHoldingTypes to add/remove types that will show <all> areas when selected in the inventory", "You can manually trigger this callback through AreaJobTracker.SendData(player)" })]
		OnSendAreaHighlights = 153,
		OnActiveColonyChanges = 155,
		OnPlayerEditedNetworkInputfield = 159,
		[ModLoader.ModDocumentation("Called when a colony is created, does not trigger on loading colonies (!)")]
		OnCreatedColony = 160,
		OnConstructColonyOwnerManagementUI = 161,
		LEGACY_OnConstructInventoryManageColonyUI = 162,
		LEGACY_OnConstructColonyRecruitmentUI = 163,
		OnConstructBannerPlacementUI = 164,
		OnConstructBannerClickedUI = 165,
		[ModLoader.ModDocumentation("Result of the colony selection menu")]
		OnHandleColonySelected = 167,
		[ModLoader.ModDocumentation("Result of the item selection menu")]
		OnPlayerSelectedTypePopup = 168,
		[ModLoader.ModDocumentation("called on autosave/quit, node is the json that'll be saved to {world}/world.json")]
		OnSaveWorldMisc = 169,
		[ModLoader.ModDocumentation("called in AfterItemTypesDefined, node is the json that was saved aerlier ({world}/world.json)")]
		OnLoadWorldMisc = 170,
		OnConstructColonyStartSettingsUI = 171,
		OnConstructDiplomacyUI = 174,
		[ModLoader.ModDocumentation(new string[] { "Called every time the client requests statistics data;", "include your type definitions every time, so the player can select them", "if the requested key matches your given key, include your desired data that corresponds with the requested time period" })]
		OnSendingStatisticsData = 175,
		[ModLoader.ModDocumentation(new string[] { "Called with the colony and stats timeperiod index every time those stats were gathered", "First integer is the period index; 0, 1 or 2 by default", "Second integer is the time between updates for this periods (10, 40 or 240 seconds by default)" })]
		OnGatherStatisticsData = 176
	}

	/// <summary>
	/// Handler for parameterless callbacks. Actions and Descriptions are parallel arrays, kept
	/// index-aligned by AddCallback and by the sorter.
	/// </summary>
	public class ModCallbackHandler : ModLoader.ModCallbackHandlerBase
	{
		/// <summary>
		/// The enum form names the handler after the enum member, giving the same key that
		/// TryGetHandler looks up.
		/// </summary>
		public ModCallbackHandler(ModLoader.EModCallbackType type)
		{
			this.Type = type.ToString();
			this.Sampler = CustomSampler.Create(string.Format("ModCallback:{0}", type), false);
			this.Actions = new Action[0];
			this.Descriptions = new ModLoader.ModCallbackDescription[0];
		}

		/// <summary>
		/// Constructor used by the definition pass, which passes the Callbacks field name.
		/// </summary>
		public ModCallbackHandler(string type)
		{
			this.Type = type;
			this.Sampler = CustomSampler.Create("ModCallback:" + type, false);
			this.Actions = new Action[0];
			this.Descriptions = new ModLoader.ModCallbackDescription[0];
		}

		public override string Type { get; }

		public override Delegate[] Delegates
		{
			get
			{
				return this.Actions;
			}
		}

		public override ModLoader.ModCallbackDescription[] CallbackDescriptions
		{
			get
			{
				return this.Descriptions;
			}
		}

		/// <summary>
		/// Reorders Actions and Descriptions in place together, so each description stays at the
		/// same index as its delegate.
		/// </summary>
		public override void Sort()
		{
			ModLoader.ModCallbackSorter.Sort<Action>(this.Type, this.Actions, this.Descriptions);
		}

		/// <summary>
		/// Calls every callback in the current order. Each call has its own try block, so one
		/// throwing callback is logged with its method and type and the rest still run.
		/// </summary>
		public void Invoke()
		{
			foreach (Action action in this.Actions)
			{
				try
				{
					action();
				}
				catch (Exception exception)
				{
					Welremex.Log.WriteException(string.Concat(new string[]
					{
						"Exception in callback of type: ",
						this.Type,
						", (method ",
						action.Method.Name,
						" from ",
						action.Method.DeclaringType.AssemblyQualifiedName,
						")"
					}), exception);
				}
			}
		}

		/// <summary>
		/// Appends to both arrays together. Registration only ever appends, so a later Sort call is
		/// needed to apply ordering rules.
		/// </summary>
		public void AddCallback(Action action, ModLoader.ModCallbackDescription description)
		{
			this.Actions = this.Actions.Append(action);
			this.Descriptions = this.Descriptions.Append(description);
		}

		/// <summary>
		/// Accepts only an exact Action delegate. Anything else throws InvalidCastException, which
		/// the reflection passes catch and log.
		/// </summary>
		public override void AddCallback(Delegate del, ModLoader.ModCallbackDescription description)
		{
			if (del is Action)
			{
				this.AddCallback((Action)del, description);
				return;
			}
			throw new InvalidCastException(string.Format("Delegate {0} must be castable to {1} to register to {2}", description.Name, typeof(Action), this.Type));
		}

		private Action[] Actions;

		private ModLoader.ModCallbackDescription[] Descriptions;

		private CustomSampler Sampler;
	}

	/// <summary>
	/// One-argument variant with the same contract as the parameterless handler: parallel arrays,
	/// in-place sort and per-callback exception isolation.
	/// </summary>
	public class ModCallbackHandler<T1> : ModLoader.ModCallbackHandlerBase
	{
		public ModCallbackHandler(ModLoader.EModCallbackType type)
		{
			this.Type = type.ToString();
			this.Sampler = CustomSampler.Create(string.Format("ModCallback:{0}", type), false);
			this.Actions = new Action<T1>[0];
			this.Descriptions = new ModLoader.ModCallbackDescription[0];
		}

		public ModCallbackHandler(string type)
		{
			this.Type = type;
			this.Sampler = CustomSampler.Create("ModCallback:" + type, false);
			this.Actions = new Action<T1>[0];
			this.Descriptions = new ModLoader.ModCallbackDescription[0];
		}

		public override string Type { get; }

		public override Delegate[] Delegates
		{
			get
			{
				return this.Actions;
			}
		}

		public override ModLoader.ModCallbackDescription[] CallbackDescriptions
		{
			get
			{
				return this.Descriptions;
			}
		}

		public override void Sort()
		{
			ModLoader.ModCallbackSorter.Sort<Action<T1>>(this.Type, this.Actions, this.Descriptions);
		}

		public void Invoke(T1 arg0)
		{
			foreach (Action<T1> action in this.Actions)
			{
				try
				{
					action(arg0);
				}
				catch (Exception exception)
				{
					Welremex.Log.WriteException(string.Concat(new string[]
					{
						"Exception in callback of type: ",
						this.Type,
						", (method ",
						action.Method.Name,
						" from ",
						action.Method.DeclaringType.AssemblyQualifiedName,
						")"
					}), exception);
				}
			}
		}

		/// <summary>
		/// Runs the same loop as Invoke over the same callbacks.
		/// </summary>
		public void InvokeNoProfiler(T1 arg0)
		{
			foreach (Action<T1> action in this.Actions)
			{
				try
				{
					action(arg0);
				}
				catch (Exception exception)
				{
					Welremex.Log.WriteException(string.Concat(new string[]
					{
						"Exception in callback of type: ",
						this.Type,
						", (method ",
						action.Method.Name,
						" from ",
						action.Method.DeclaringType.AssemblyQualifiedName,
						")"
					}), exception);
				}
			}
		}

		public void AddCallback(Action<T1> action, ModLoader.ModCallbackDescription description)
		{
			this.Actions = this.Actions.Append(action);
			this.Descriptions = this.Descriptions.Append(description);
		}

		/// <summary>
		/// The delegate must be an Action&lt;T1&gt;. A method whose parameter types differ from T1
		/// is rejected with InvalidCastException.
		/// </summary>
		public override void AddCallback(Delegate del, ModLoader.ModCallbackDescription description)
		{
			if (del is Action<T1>)
			{
				this.AddCallback((Action<T1>)del, description);
				return;
			}
			throw new InvalidCastException(string.Format("Delegate {0} must be castable to ${1} to register to {2}", description.Name, typeof(Action<T1>), this.Type));
		}

		private Action<T1>[] Actions;

		private ModLoader.ModCallbackDescription[] Descriptions;

		private CustomSampler Sampler;
	}

	/// <summary>
	/// Two-argument variant with the same contract as the other handlers.
	/// </summary>
	public class ModCallbackHandler<T1, T2> : ModLoader.ModCallbackHandlerBase
	{
		public ModCallbackHandler(ModLoader.EModCallbackType type)
		{
			this.Type = type.ToString();
			this.Sampler = CustomSampler.Create(string.Format("ModCallback:{0}", type), false);
			this.Actions = new Action<T1, T2>[0];
			this.Descriptions = new ModLoader.ModCallbackDescription[0];
		}

		public ModCallbackHandler(string type)
		{
			this.Type = type;
			this.Sampler = CustomSampler.Create("ModCallback:" + type, false);
			this.Actions = new Action<T1, T2>[0];
			this.Descriptions = new ModLoader.ModCallbackDescription[0];
		}

		public override string Type { get; }

		public override Delegate[] Delegates
		{
			get
			{
				return this.Actions;
			}
		}

		public override ModLoader.ModCallbackDescription[] CallbackDescriptions
		{
			get
			{
				return this.Descriptions;
			}
		}

		public override void Sort()
		{
			ModLoader.ModCallbackSorter.Sort<Action<T1, T2>>(this.Type, this.Actions, this.Descriptions);
		}

		public void Invoke(T1 arg0, T2 arg1)
		{
			foreach (Action<T1, T2> action in this.Actions)
			{
				try
				{
					action(arg0, arg1);
				}
				catch (Exception exception)
				{
					Welremex.Log.WriteException(string.Concat(new string[]
					{
						"Exception in callback of type: ",
						this.Type,
						", (method ",
						action.Method.Name,
						" from ",
						action.Method.DeclaringType.AssemblyQualifiedName,
						")"
					}), exception);
				}
			}
		}

		public void AddCallback(Action<T1, T2> action, ModLoader.ModCallbackDescription description)
		{
			this.Actions = this.Actions.Append(action);
			this.Descriptions = this.Descriptions.Append(description);
		}

		public override void AddCallback(Delegate del, ModLoader.ModCallbackDescription description)
		{
			if (del is Action<T1, T2>)
			{
				this.AddCallback((Action<T1, T2>)del, description);
				return;
			}
			throw new InvalidCastException(string.Format("Delegate {0} must be castable to ${1} to register to {2}", description.Name, typeof(Action<T1, T2>), this.Type));
		}

		private Action<T1, T2>[] Actions;

		private ModLoader.ModCallbackDescription[] Descriptions;

		private CustomSampler Sampler;
	}

	/// <summary>
	/// Three-argument variant with the same contract as the other handlers.
	/// </summary>
	public class ModCallbackHandler<T1, T2, T3> : ModLoader.ModCallbackHandlerBase
	{
		public ModCallbackHandler(ModLoader.EModCallbackType type)
		{
			this.Type = type.ToString();
			this.Sampler = CustomSampler.Create(string.Format("ModCallback:{0}", type), false);
			this.Actions = new Action<T1, T2, T3>[0];
			this.Descriptions = new ModLoader.ModCallbackDescription[0];
		}

		public ModCallbackHandler(string type)
		{
			this.Type = type;
			this.Sampler = CustomSampler.Create("ModCallback:" + type, false);
			this.Actions = new Action<T1, T2, T3>[0];
			this.Descriptions = new ModLoader.ModCallbackDescription[0];
		}

		public override string Type { get; }

		public override Delegate[] Delegates
		{
			get
			{
				return this.Actions;
			}
		}

		public override ModLoader.ModCallbackDescription[] CallbackDescriptions
		{
			get
			{
				return this.Descriptions;
			}
		}

		public override void Sort()
		{
			ModLoader.ModCallbackSorter.Sort<Action<T1, T2, T3>>(this.Type, this.Actions, this.Descriptions);
		}

		public void Invoke(T1 arg0, T2 arg1, T3 arg2)
		{
			foreach (Action<T1, T2, T3> action in this.Actions)
			{
				try
				{
					action(arg0, arg1, arg2);
				}
				catch (Exception exception)
				{
					Welremex.Log.WriteException(string.Concat(new string[]
					{
						"Exception in callback of type: ",
						this.Type,
						", (method ",
						action.Method.Name,
						" from ",
						action.Method.DeclaringType.AssemblyQualifiedName,
						")"
					}), exception);
				}
			}
		}

		public void AddCallback(Action<T1, T2, T3> action, ModLoader.ModCallbackDescription description)
		{
			this.Actions = this.Actions.Append(action);
			this.Descriptions = this.Descriptions.Append(description);
		}

		public override void AddCallback(Delegate del, ModLoader.ModCallbackDescription description)
		{
			if (del is Action<T1, T2, T3>)
			{
				this.AddCallback((Action<T1, T2, T3>)del, description);
				return;
			}
			throw new InvalidCastException(string.Format("Delegate {0} must be castable to ${1} to register to {2}", description.Name, typeof(Action<T1, T2, T3>), this.Type));
		}

		private Action<T1, T2, T3>[] Actions;

		private ModLoader.ModCallbackDescription[] Descriptions;

		private CustomSampler Sampler;
	}

	/// <summary>
	/// Index orders patches in AsyncPatchLoader, and int.MaxValue makes a patch be skipped.
	/// </summary>
	public interface IPatch
	{
		int Index { get; }
	}

	/// <summary>
	/// Common surface through which the reflection passes register delegates and through which
	/// sorting and documentation read them, without knowing the argument types.
	/// </summary>
	public abstract class ModCallbackHandlerBase
	{
		public abstract string Type { get; }

		public abstract void AddCallback(Delegate del, ModLoader.ModCallbackDescription description);

		public abstract void Sort();

		public abstract Delegate[] Delegates { get; }

		public abstract ModLoader.ModCallbackDescription[] CallbackDescriptions { get; }

		/// <summary>
		/// Translates the attributes into a description: each ProvidesFor target becomes a child
		/// (this callback runs before it) and each DependsOn target becomes a parent (this callback
		/// runs after it).
		/// </summary>
		public void AddCallback(Delegate del, ModLoader.ModCallbackAttribute callback, IEnumerable<ModLoader.ModCallbackProvidesForAttribute> providesFor, IEnumerable<ModLoader.ModCallbackDependsOnAttribute> dependsOn)
		{
			this.AddCallback(del, new ModLoader.ModCallbackDescription
			{
				Children = (from attr in providesFor
				select new ModLoader.ModCallbackRelationship
				{
					Target = attr.CallbackName,
					IsOptional = attr.IsOptional
				}).ToArray<ModLoader.ModCallbackRelationship>(),
				Parents = (from attr in dependsOn
				select new ModLoader.ModCallbackRelationship
				{
					Target = attr.CallbackName,
					IsOptional = attr.IsOptional
				}).ToArray<ModLoader.ModCallbackRelationship>(),
				Name = callback.Identifier,
				CallbackSortIndex = callback.Index
			});
		}
	}

	/// <summary>
	/// Ordering metadata for one registered callback. Parents and Children are null with the first
	/// two constructors, and the sorter and the documentation writer check for that.
	/// </summary>
	public struct ModCallbackDescription
	{
		public ModCallbackDescription(string name)
		{
			this = default(ModLoader.ModCallbackDescription);
			this.Name = name;
		}

		public ModCallbackDescription(string name, float callbackSortIndex)
		{
			this = default(ModLoader.ModCallbackDescription);
			this.Name = name;
			this.CallbackSortIndex = callbackSortIndex;
		}

		/// <summary>
		/// Assigns every field, so this constructor needs no default initialisation first.
		/// </summary>
		public ModCallbackDescription(string name, ModLoader.ModCallbackRelationship[] parents, ModLoader.ModCallbackRelationship[] children, float callbackSortIndex)
		{
			this.Name = name;
			this.Parents = parents;
			this.Children = children;
			this.CallbackSortIndex = callbackSortIndex;
		}

		public string Name;

		public ModLoader.ModCallbackRelationship[] Parents;

		public ModLoader.ModCallbackRelationship[] Children;

		public float CallbackSortIndex;
	}

	/// <summary>
	/// One named ordering relation. IsOptional decides whether a missing target produces a warning.
	/// </summary>
	public struct ModCallbackRelationship
	{
		public ModCallbackRelationship(string target, bool isOptional)
		{
			this.Target = target;
			this.IsOptional = isOptional;
		}

		public string Target;

		public bool IsOptional;
	}

	/// <summary>
	/// Topological sort of a handler's callbacks that uses sort index and then name as the
	/// tie-breaker, and falls back to forced insertion when relations form a loop.
	/// </summary>
	private static class ModCallbackSorter
	{
		/// <summary>
		/// Reorders array and descriptions in place, keeping them aligned. Parents always come
		/// before their dependents where possible, and ties are broken by lower CallbackSortIndex,
		/// then by Name.
		/// </summary>
		public static void Sort<T>(string type, T[] array, ModLoader.ModCallbackDescription[] descriptions)
		{
			// With fewer than two callbacks there is nothing to order.
			if (array.Length < 2)
			{
				return;
			}
			Dictionary<string, ModLoader.ModCallbackSorter.Node> nodesLookup = new Dictionary<string, ModLoader.ModCallbackSorter.Node>(array.Length);
			List<ModLoader.ModCallbackSorter.Node> nodes = new List<ModLoader.ModCallbackSorter.Node>(array.Length);
			for (int i = 0; i < array.Length; i++)
			{
				ModLoader.ModCallbackDescription description = descriptions[i];
				ModLoader.ModCallbackSorter.Node node = new ModLoader.ModCallbackSorter.Node
				{
					ArrayIndex = i
				};
				// Relations are resolved by Name. If two callbacks share a name, the later one
				// replaces the earlier one in this lookup.
				nodesLookup[description.Name] = node;
				nodes.Add(node);
			}
			// This base order decides among callbacks that are free to go. For example, indices 0,
			// 0 and 1 with names "b", "a" and "c" give a, b, c when no relations apply.
			nodes.Sort(delegate(ModLoader.ModCallbackSorter.Node a, ModLoader.ModCallbackSorter.Node b)
			{
				ModLoader.ModCallbackDescription descriptionA = descriptions[a.ArrayIndex];
				ModLoader.ModCallbackDescription descriptionB = descriptions[b.ArrayIndex];
				int comparison = descriptionA.CallbackSortIndex.CompareTo(descriptionB.CallbackSortIndex);
				if (comparison != 0)
				{
					return comparison;
				}
				return descriptionA.Name.CompareTo(descriptionB.Name);
			});
			for (int i = 0; i < nodes.Count; i++)
			{
				ModLoader.ModCallbackSorter.Node node = nodes[i];
				ModLoader.ModCallbackDescription description = descriptions[node.ArrayIndex];
				if (description.Parents != null)
				{
					for (int j = 0; j < description.Parents.Length; j++)
					{
						ModLoader.ModCallbackRelationship parent = description.Parents[j];
						ModLoader.ModCallbackSorter.Node parentNode;
						if (nodesLookup.TryGetValue(parent.Target, out parentNode))
						{
							// A DependsOn target becomes a parent of this node, so it must be
							// emitted before it.
							node.AddParent(parentNode, parent.IsOptional);
						}
						else if (!parent.IsOptional)
						{
							Welremex.Log.WriteWarning(string.Concat(new string[]
							{
								"Could not find parent ",
								parent.Target,
								" for callback ",
								description.Name,
								" of type ",
								type,
								", ignoring the reference."
							}));
						}
					}
				}
				if (description.Children != null)
				{
					for (int k = 0; k < description.Children.Length; k++)
					{
						ModLoader.ModCallbackRelationship child = description.Children[k];
						ModLoader.ModCallbackSorter.Node childNode;
						if (nodesLookup.TryGetValue(child.Target, out childNode))
						{
							// A ProvidesFor target gets this node as its parent, which is the same
							// edge as if the target had declared DependsOn.
							childNode.AddParent(node, child.IsOptional);
						}
						else if (!child.IsOptional)
						{
							Welremex.Log.WriteWarning(string.Concat(new string[]
							{
								"Could not find child ",
								child.Target,
								" for callback ",
								description.Name,
								" of type ",
								type,
								", ignoring the reference."
							}));
						}
					}
				}
			}
			int sorted = 0;
			HashSet<ModLoader.ModCallbackSorter.Node> uniqueParentNodes = new HashSet<ModLoader.ModCallbackSorter.Node>();
			// Each round emits one node into slot sorted. Nodes keep the base order while emitted
			// ones are removed, so ties stay resolved by index and name.
			while (nodes.Count > 0)
			{
				ModLoader.ModCallbackSorter.Node nextNode;
				// No parentless candidate exists only when the remaining relations form a loop.
				// The first remaining node is then forced out, which breaks the loop for the next
				// rounds.
				if (!ModLoader.ModCallbackSorter.FindUnsortedParentlessElement(nodes, descriptions, uniqueParentNodes, out nextNode))
				{
					Welremex.Log.WriteWarning(string.Concat(new string[]
					{
						"Could not sort callback for type ",
						type,
						" properly, likely a loop in them. One of them: ",
						descriptions[nodes[0].ArrayIndex].Name,
						". Inserting that one anyway."
					}));
					nextNode = nodes[0];
				}
				// Swaps the chosen item into the next output slot. The item that was there moves
				// to the chosen item's old slot.
				int index = nextNode.ArrayIndex;
				T swappedItem = array[sorted];
				ModLoader.ModCallbackDescription swappedDescription = descriptions[sorted];
				array[sorted] = array[index];
				descriptions[sorted] = descriptions[index];
				array[index] = swappedItem;
				descriptions[index] = swappedDescription;
				// Both moved items have their nodes updated. For example, if the node at index 2
				// is emitted into slot 0, it now points to 0 and the node formerly at 0 points to
				// 2.
				foreach (ModLoader.ModCallbackSorter.Node lookupNode in nodesLookup.Values)
				{
					if (lookupNode.ArrayIndex == sorted)
					{
						lookupNode.ArrayIndex = index;
					}
					else if (lookupNode.ArrayIndex == index)
					{
						lookupNode.ArrayIndex = sorted;
					}
				}
				sorted++;
				// Detaches the emitted node from every remaining node's parents, so its dependents
				// can become parentless.
				ModLoader.ModCallbackSorter.RemoveNode(nodes, nextNode);
				nodes.Remove(nextNode);
			}
		}

		/// <summary>
		/// Walks the nodes in base order. The first node without parents is returned as is. If a
		/// node has parents, its ancestors are collected and the parentless one with the lowest
		/// sort index is returned. For example, A (index 0) depending on B (index 5) gives B first,
		/// then A.
		/// </summary>
		private static bool FindUnsortedParentlessElement(List<ModLoader.ModCallbackSorter.Node> nodes, ModLoader.ModCallbackDescription[] descriptions, HashSet<ModLoader.ModCallbackSorter.Node> uniqueParentNodes, out ModLoader.ModCallbackSorter.Node found)
		{
			for (int i = 0; i < nodes.Count; i++)
			{
				ModLoader.ModCallbackSorter.Node node = nodes[i];
				if (node.Parents == null || node.Parents.Count == 0)
				{
					found = node;
					return true;
				}
				uniqueParentNodes.Clear();
				ModLoader.ModCallbackSorter.FindAllUniqueParents(node, uniqueParentNodes);
				// Only ancestors without parents of their own can be emitted, since each of them
				// has no unmet dependency.
				found = uniqueParentNodes.OrderBy((ModLoader.ModCallbackSorter.Node parent) => descriptions[parent.ArrayIndex].CallbackSortIndex).ThenBy((ModLoader.ModCallbackSorter.Node parent) => descriptions[parent.ArrayIndex].CallbackSortIndex).Where((ModLoader.ModCallbackSorter.Node parent) => parent.Parents == null || parent.Parents.Count == 0).FirstOrDefault<ModLoader.ModCallbackSorter.Node>();
				if (found != null)
				{
					return true;
				}
			}
			found = null;
			return false;
		}

		/// <summary>
		/// Collects every transitive parent of node. The HashSet stops the recursion on nodes
		/// already seen, so loops in the relations do not recurse forever.
		/// </summary>
		private static void FindAllUniqueParents(ModLoader.ModCallbackSorter.Node node, HashSet<ModLoader.ModCallbackSorter.Node> uniqueParentNodes)
		{
			if (node.Parents == null || node.Parents.Count == 0)
			{
				return;
			}
			for (int i = 0; i < node.Parents.Count; i++)
			{
				ModLoader.ModCallbackSorter.Node target = node.Parents[i].Target;
				if (target != null && uniqueParentNodes.Add(target))
				{
					ModLoader.ModCallbackSorter.FindAllUniqueParents(target, uniqueParentNodes);
				}
			}
		}

		/// <summary>
		/// Removes every parent pointer that targets node from the remaining nodes, including
		/// duplicates coming from both DependsOn and ProvidesFor.
		/// </summary>
		private static void RemoveNode(List<ModLoader.ModCallbackSorter.Node> nodes, ModLoader.ModCallbackSorter.Node node)
		{
			for (int i = 0; i < nodes.Count; i++)
			{
				ModLoader.ModCallbackSorter.Node otherNode = nodes[i];
				if (otherNode.Parents != null)
				{
					for (int j = otherNode.Parents.Count - 1; j >= 0; j--)
					{
						if (otherNode.Parents[j].Target == node)
						{
							otherNode.Parents.RemoveAt(j);
						}
					}
				}
			}
		}

		/// <summary>
		/// Sorter vertex. ArrayIndex tracks where its callback currently sits in the arrays being
		/// sorted, and Parents lists the nodes that must be emitted first.
		/// </summary>
		private class Node
		{
			public void AddParent(ModLoader.ModCallbackSorter.Node target, bool isOptional)
			{
				if (this.Parents == null)
				{
					this.Parents = new List<ModLoader.ModCallbackSorter.NodePointer>();
				}
				this.Parents.Add(new ModLoader.ModCallbackSorter.NodePointer
				{
					IsOptional = isOptional,
					Target = target
				});
			}

			public int ArrayIndex;

			public List<ModLoader.ModCallbackSorter.NodePointer> Parents;
		}

		/// <summary>
		/// Edge to a parent node, with the optional flag carried over from the relationship.
		/// </summary>
		private struct NodePointer
		{
			public ModLoader.ModCallbackSorter.Node Target;

			public bool IsOptional;
		}
	}
}
