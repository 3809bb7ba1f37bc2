/*
 * Holds the settings a world is created with. A blank seed becomes "1234", and a seed that parses
 * as an int is used as it is, so "42" gives 42; ResolvedSeed hashes any other seed text.
 */
using Welremex;
using Shared.Options;

public class WorldSettings
{
  public long Time;
  public Vector3Int? SpawnPosition;
  public Vector3Int? SpawnRotation;
  public int? SeedExact;
  public string Seed;
  public string DifficultyKey;
  public bool DifficultyIsLocked;

  public WorldSettings()
  {
  }

  public WorldSettings(NewWorldOptions options)
  {
    this.DifficultyKey = options.DifficultyKey;
    this.DifficultyIsLocked = options.DifficultyIsLocked;
    this.Seed = options.Seed;
    if (string.IsNullOrWhiteSpace(this.Seed))
      this.Seed = "1234";
    int result;
    if (!int.TryParse(this.Seed, out result))
      return;
    this.SeedExact = new int?(result);
  }

  public int ResolvedSeed
  {
    get
    {
      int? seedExact = this.SeedExact;
      return seedExact ?? Hashing.HashToSeed(this.Seed);
    }
  }
}
