using System;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Display;

/// <summary>
/// Boss bars laid out together on screen, each known by its boss's id.
/// </summary>
internal static class PhantomBars
{
    internal sealed class Bar
    {
        public ZDOID Id;
        public GameObject Gui;
    }

    /// <summary>
    /// By user id, then object id, so the order is the same on every frame and every peer.
    /// </summary>
    public static readonly Comparison<Bar> ById = (a, b) =>
        a.Id.UserID != b.Id.UserID ? a.Id.UserID.CompareTo(b.Id.UserID) : a.Id.ID.CompareTo(b.Id.ID);
}
