namespace ZalraRia.Wildblood.Adopted.Raids;

/// <summary>
/// How a raid ended. The value is the end reason its terminal stake receipt keeps, so it starts at 1.
/// </summary>
public enum RaidEnd : byte { Won = 1, Expired, Stopped }
