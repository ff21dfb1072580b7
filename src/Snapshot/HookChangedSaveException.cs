/*
 * Message-only exception, thrown by PreparedSave.FoldBack when the save it published was swapped
 * or edited.
 */
using System;

namespace AsyncSave.Snapshot;

/// <summary>Thrown when the prepared save data was replaced or altered before the fold-back.</summary>
internal sealed class HookChangedSaveException : Exception
{
    public HookChangedSaveException(string message) : base(message)
    {
    }
}
