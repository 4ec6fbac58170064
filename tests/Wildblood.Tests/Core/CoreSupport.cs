using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalraRia.Wildblood;
using ZalraRia.Wildblood.Transfers;

namespace Wildblood.Tests.Core;

/// <summary>Dice that hand out the given draws in order and fail on any draw beyond them.</summary>
sealed class FixedDice : IDice
{
    readonly Queue<float> draws;
    public FixedDice(params float[] values) => draws = new Queue<float>(values);
    public int Left => draws.Count;
    public float Value() => draws.Count > 0 ? draws.Dequeue() : throw new InvalidOperationException("Unexpected draw.");
}

/// <summary>A scratch folder removed on dispose.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "wb-core-" + Guid.NewGuid().ToString("N"));
    public TempDir() => Directory.CreateDirectory(Path);
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>Inventories held as byte images per source.</summary>
class MemoryStore : IInventoryImageStore, IInventoryRecoveryDiagnostics
{
    public readonly Dictionary<string, byte[]> Images = new();
    public readonly List<string> Saved = new(), Codes = new();
    public bool IsBound(string source) => Images.ContainsKey(source);
    public byte[] Capture(string source) => Images[source].ToArray();
    public virtual void Apply(string source, byte[] image) => Images[source] = image.ToArray();
    public void Save(string source) => Saved.Add(source);
    public void RecoveryRequired(string code) => Codes.Add(code);
}

/// <summary>A store whose receipts are confirmed for the listed sources.</summary>
sealed class CheckpointStore : MemoryStore, IInventoryCheckpointStore
{
    public readonly HashSet<string> Confirmed = new();
    public bool ReceiptConfirmed(string source) => Confirmed.Contains(source);
}

static class Bytes
{
    public static byte[] Of(params byte[] values) => values;
}
