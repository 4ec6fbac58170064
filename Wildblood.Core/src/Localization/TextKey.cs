using ZalraRia.Wildblood;

namespace ZalraRia.Wildblood.Localization;

/// <summary>
/// A translation key and how many {0}/{1} arguments its English line takes.
/// </summary>
public readonly struct TextKey
{
    /// <summary>
    /// Arguments is the count of placeholders the English line must contain. It is not checked
    /// against the text.
    /// </summary>
    public TextKey(string key, int arguments)
    {
        Key = key;
        Arguments = arguments;
    }

    public string Key { get; }
    public int Arguments { get; }
    public override string ToString() => Key;
}
