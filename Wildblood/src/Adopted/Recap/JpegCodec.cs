using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Recap;

/// <summary>
/// Compresses recap frames to JPEG and back, through the stb image ports. Pixels are RGB24 in
/// Unity's order, bottom row first; a JPEG holds its rows top first.
/// </summary>
internal static class JpegCodec
{
  private const int Quality = 75;

  /// <summary>
  /// Safe on the encoder's worker thread: it touches nothing of Unity's.
  /// </summary>
  public static byte[] Encode(byte[] rgb, int width, int height)
  {
    if (width <= 0 || height <= 0 || rgb.Length < width * height * 3)
      throw new ArgumentException("The picture does not fit its size.");
    byte[] rows = Flip(rgb, width, height);
    using MemoryStream jpeg = new();
    new ImageWriter().WriteJpg(rows, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, jpeg, Quality);
    return jpeg.ToArray();
  }

  /// <summary>
  /// Fills the texture with the picture at its own size; false when the bytes are no picture.
  /// </summary>
  public static bool Decode(Texture2D texture, byte[] jpeg)
  {
    if (texture == null || jpeg == null || jpeg.Length == 0)
      return false;
    ImageResult image;
    try { image = ImageResult.FromMemory(jpeg, StbImageSharp.ColorComponents.RedGreenBlue); }
    catch (Exception) { return false; }
    byte[] rgb = Flip(image.Data, image.Width, image.Height);
    Color[] colours = new Color[image.Width * image.Height];
    for (int i = 0; i < colours.Length; i++)
      colours[i] = new Color(rgb[i * 3] / 255f, rgb[i * 3 + 1] / 255f, rgb[i * 3 + 2] / 255f, 1f);
    if (texture.width != image.Width || texture.height != image.Height)
      texture.Reinitialize(image.Width, image.Height);
    texture.SetPixels(colours);
    texture.Apply();
    return true;
  }

  /// <summary>
  /// The rows in the other order: bottom first becomes top first and back.
  /// </summary>
  private static byte[] Flip(byte[] rgb, int width, int height)
  {
    int stride = width * 3;
    byte[] flipped = new byte[stride * height];
    for (int row = 0; row < height; row++)
      Buffer.BlockCopy(rgb, row * stride, flipped, (height - 1 - row) * stride, stride);
    return flipped;
  }
}
