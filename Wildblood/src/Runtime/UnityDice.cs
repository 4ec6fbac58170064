#nullable disable
using System;

namespace ZalraRia.Wildblood.Runtime;
/// <summary>Unity's inclusive [0,1] range clamped into the engine's
/// [0,0.99999994]. Created once.</summary>
public sealed class UnityDice : IDice {
  public static readonly UnityDice Instance = new UnityDice();
  UnityDice() { }
  public float Value() {
    float v = UnityEngine.Random.value;
    // Random.value can return exactly 1; it is mapped to the largest float below 1.
    return v < 1f ? v : 0.99999994f;
  }
}
