using System.Collections;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;
using Unity.Collections;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Recap;

/// <summary>
/// Takes what the screen shows at the end of a frame, at the recap's frame rate and height, and
/// hands it to the encoder. Added while deaths are recorded, destroyed when they are not.
/// </summary>
internal sealed class FrameGrabber : MonoBehaviour
{
  private float _next;
  private byte[] _picture = [];

  private void Start() => StartCoroutine(Capture());

  private IEnumerator Capture()
  {
    WaitForEndOfFrame end = new();
    while (true)
    {
      yield return end;
      if (!enabled || !WildbloodRecap.Recording || Time.unscaledTime < _next)
        continue;
      _next = Time.unscaledTime + 1f / Plugin.Settings.Get(WildbloodSettings.Recap.VideoFramesPerSecond);
      Guard.Run("death recap frame", Grab);
    }
  }

  private void Grab()
  {
    Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
    if (shot == null)
      return;
    try
    {
      if (shot.width <= 0 || shot.height <= 0)
        return;
      // Scaled down to the recap height, keeping the screen's shape; never scaled up.
      int height = Mathf.Min(Plugin.Settings.Get(WildbloodSettings.Recap.VideoHeight), shot.height);
      int width = Mathf.Max(1, Mathf.RoundToInt(shot.width * (float)height / shot.height));
      long epoch = FrameEncoder.Epoch;
      NativeArray<byte> pixels = FrameEncoder.Rent(width * height * 3);
      if (!pixels.IsCreated)
        return;
      if (_picture.Length != pixels.Length)
        _picture = new byte[pixels.Length];
      Color[] screen = shot.GetPixels();
      // Nearest pixel of the screen for each one of the frame, rows bottom first as Unity keeps them.
      for (int y = 0; y < height; y++)
      {
        int row = y * shot.height / height * shot.width;
        for (int x = 0; x < width; x++)
        {
          Color colour = screen[row + x * shot.width / width];
          int at = (y * width + x) * 3;
          _picture[at] = (byte)(Mathf.Clamp01(colour.r) * 255f);
          _picture[at + 1] = (byte)(Mathf.Clamp01(colour.g) * 255f);
          _picture[at + 2] = (byte)(Mathf.Clamp01(colour.b) * 255f);
        }
      }
      pixels.CopyFrom(_picture);
      // The ring keeps a second more than a recap takes.
      FrameEncoder.Submit(pixels, width, height, Time.time, Plugin.Settings.Get(WildbloodSettings.Recap.SecondsBeforeDeath) + 1f, epoch);
    }
    finally
    {
      Destroy(shot);
    }
  }
}
