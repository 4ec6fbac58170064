using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Recap.Window;

/// <summary>
/// The replay window, which the recap host WildbloodRecap builds and owns.
/// </summary>
internal static class RecapWindow
{
  public static bool IsOpen => WildbloodRecap.IsOpen;

  public static void Close() => WildbloodRecap.Close();

  public static void Toggle()
  {
    if (IsOpen)
      Close();
    else
      WildbloodRecap.Open();
  }
}
