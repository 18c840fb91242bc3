using Nfc.Core;

namespace Nfc.Batch;

/// <summary>Signals that a specific tag was physically removed mid-attempt.</summary>
public sealed class TagSkippedException(string message) : NfcException(message);

/// <summary>A record of a single tag during batching. Available from the <c>onTagDone</c> callback</summary>
public sealed record TagResult(DateTime Time, int Index, string? Uid, TagResultKind Kind, string? Message);

/// <summary>Represents the state of a batch. Available from the <c>onProgress</c> callback</summary>
public sealed record BatchProgress(BatchState State, int? Target, int Succeeded, int Failed, int Skipped) {
	/// <summary>Gets the number of tags remaining to process</summary>
	public int? Remaining => Target == null ? null : Math.Max(0, Target.Value - Succeeded);
}

/// <summary>The outcome of one tag</summary>
public enum TagResultKind { Succeeded, Failed, Skipped }

/// <summary>What a batch is doing</summary>
public enum BatchState { Idle, WaitingForTag, Writing, WaitingForRemoval, Done, Stopped }
