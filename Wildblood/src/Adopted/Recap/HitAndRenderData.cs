/*
 * Holds the data for one recorded hit and helpers that create textures and decode stored JPEG
 * frames into them for recap display.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Recap;

public sealed class HitRecord
{
  public float Time;
  public float Damage;
  public string Attacker = "";
  public string Source = "";
  public float Health;
  public float MaxHealth;
  public List<KeyValuePair<string, float>> Parts = [];
}

internal static class RecapPictures
{
  public static Texture2D NewTexture(string name)
  {
    Texture2D texture = new(2, 2, TextureFormat.RGB24, mipChain: false) { name = name };
    texture.wrapMode = TextureWrapMode.Clamp;
    texture.filterMode = FilterMode.Bilinear;
    return texture;
  }

  public static Texture2D Thumbnail(DeathRecap recap)
  {
    if (!recap.HasVideo)
      return null;
    Texture2D texture = NewTexture("ecr_recap_thumbnail");
    // Shows the frame at the death time; Mathf.Max turns a negative index from FrameAt into the
    // first frame.
    if (Show(texture, recap.Frames[Mathf.Max(0, recap.FrameAt(recap.DeathAt))]))
      return texture;
    // On a failed decode the texture is destroyed so no unused texture object remains.
    UnityEngine.Object.Destroy(texture);
    return null;
  }

  public static bool Show(Texture2D texture, Frame frame) => JpegCodec.Decode(texture, frame.Jpeg);
}
